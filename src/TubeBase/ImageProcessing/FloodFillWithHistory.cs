/*
 * Runs the inherited flood fill, optionally reshapes the result with an expand-or-shrink and
 * hole-filling task, and turns the final 8-bit mask into ResultRegion. When post-processing is
 * active, the fill writes to PostProcessingBuffer and the task writes from there into the target.
 * Otherwise the fill writes the target directly.
 */
namespace TubeBase.ImageProcessing
{
    using System;
    using System.Drawing;

    public class FloodFillWithHistory : FloodFill
    {
        /// <summary>
        /// An 8-bit buffer with the target's gray stride and height, used only when
        /// DoPostProcessing is true.
        /// </summary>
        public IntPtr PostProcessingBuffer { get; set; }
        public Region ResultRegion { get; protected set; }
        public int LeftMin { get; set; }
        public int RightMax { get; set; }=int.MaxValue;
        public int ExpansionSize
        {
            get { return postProcessingTask.ExpansionSize; }
            set { postProcessingTask.ExpansionSize = value; }
        }
        public int FillingHoleSize
        {
            get { return postProcessingTask.FillingHoleSize; }
            set { postProcessingTask.FillingHoleSize = value; }
        }

        /// <summary>
        /// Any nonzero ExpansionSize, or a positive FillingHoleSize, turns post-processing on.
        /// </summary>
        public bool DoPostProcessing => ExpansionSize != 0 || FillingHoleSize > 0;

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            bool doPostProcessing = DoPostProcessing;
            int targetStride = GetStrideGrayFromWidth(width);

            var floodTargetPointer = doPostProcessing ? PostProcessingBuffer : targetImagePointer;

            base.Execute(sourceImagePointer, floodTargetPointer, stride, width, height);
            WriteDebugImageAction?.Invoke("FloodFillWithHistory_floodFillBuffer_filled", floodTargetPointer, targetStride, width, height);

            if (doPostProcessing)
            {
                ((ImageTask)postProcessingTask).Execute(PostProcessingBuffer, targetImagePointer, targetStride, width, height);
                WriteDebugImageAction?.Invoke("FloodFillWithHistory_targetImage_morph", targetImagePointer, targetStride, width, height);
            }

            // Built from the target's pixels with value 0, which are the ones the fill marked, and
            // bounded by LeftMin and RightMax.
            ResultRegion = new Region(targetImagePointer, targetStride, width, height, 0, LeftMin, RightMax);
        }

        protected BinaryCombinedExpandOrShrinkAndFillingHolesTask postProcessingTask = new BinaryCombinedExpandOrShrinkAndFillingHolesTask();
    }
}
