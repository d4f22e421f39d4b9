using System;
using System.Diagnostics;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Base class for all tasks that need to group image pixels into connected components
    /// </summary>
    public abstract class BinaryComponentTask : BinaryImageTask
    {
        #region Protected members

        /// <summary>
        /// The CCL pixel label image
        /// </summary>
        protected IntPtr labelImagePointer;

        /// <summary>
        /// Manages CCL logic
        /// </summary>
        protected ConnectedComponentLabeling ccl;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryComponentTask(IntPtr labelImage32bpp)
        {
            // Regions are generated during labelling so Execute can use them.
            ccl = new ConnectedComponentLabeling(new StandardCclImplementation()) { GenerateRegions = true };
            // The label buffer needs 4 bytes per pixel for width by height pixels, with no stride
            // padding.
            labelImagePointer = labelImage32bpp;
        }

        #endregion

        #region ImageTask overrides

        /// <summary>
        /// Runs this task implementation
        /// </summary>
        public override ImageTaskResult Run(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Setting every byte to 255 makes each 32-bit label -1. For 640 by 480 this clears
            // 1228800 bytes.
            FillImageData(labelImagePointer, 255, 4L * width * height);   // the labelling needs -1 in every unlabelled pixel
            ImageTaskResult ccl_result = ccl.Run(sourceImagePointer, labelImagePointer, stride, width, height);

            // The base class handles the result here.  The processing time is the sum of run and execution times
            Stopwatch sw = new Stopwatch();
            // Only the target reset and Execute are timed here. That time is added to the
            // labelling result.
            sw.Start();
            FillImageData(targetImagePointer, 255, (stride * height));   // VERY IMPORTANT, else results are garbage!
            Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            sw.Stop();
            ccl_result.AddProcessingTime(sw.Elapsed);
            return ccl_result;
        }
        #endregion
    }
}
