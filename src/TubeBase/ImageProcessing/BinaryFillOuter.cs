using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Implements a filling algorithm starting from background pixels on the image border
    /// </summary>
    public class BinaryFillOuter : BinaryImageTask
    {
        #region Private members

        /// <summary>
        /// Must hold at least stride times height bytes. It is overwritten on every call.
        /// </summary>
        private IntPtr temporaryBuffer;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryFillOuter(IntPtr temporaryBuffer)
        {
            this.temporaryBuffer = temporaryBuffer;
        }

        #endregion

        #region ImageTask overrides

        /// <summary>
        /// Executes the task based on raw pointer data
        /// </summary>
        /// <param name="sourceImagePointer">Pointer to start of the underlying source image</param>
        /// <param name="targetImagePointer">Pointer to start of the underlying target image</param>
        /// <param name="stride">Stride of the underlying image</param>
        /// <param name="width">Width of the underlying image</param>
        /// <param name="height">Height of the underlying image</param>
        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            Point? seed = FindBackgroundPixelOnBorder(sourceImagePointer, stride, width, height);
            // With no background pixel on the border, the target is left untouched and is not even
            // reset.
            if (seed == null) return;

            // Suppressing the reset lets each later fill add to the target instead of clearing
            // earlier regions.
            BinaryFill fillTask = new BinaryFill(seed.Value) { SuppressFillTargetWithBackground = true };
            FillImageData(targetImagePointer, 255, (stride * height));
            // The temporary buffer starts as a copy of the source and collects the fill results
            // used by the border search.
            CopyImageData(sourceImagePointer, temporaryBuffer, stride * height);
            fillTask.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            while (seed != null)
            {
                // Writes the fill from the current seed into the temporary buffer, so the next
                // border search sees the regions filled so far.
                fillTask.Execute(sourceImagePointer, temporaryBuffer, stride, width, height);
                seed = FindBackgroundPixelOnBorder(temporaryBuffer, stride, width, height);
                if (seed == null) break;
                fillTask.Seed = seed.Value;
                // Fills the next region into the target, reading the temporary buffer as the
                // source. The target keeps the earlier regions.
                fillTask.Execute(temporaryBuffer, targetImagePointer, stride, width, height);
            }
        }
        #endregion
    }
}
