using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary closing image processing task
    /// </summary>
    public class BinaryClosing : BinaryDilate
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryClosing()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryClosing(int kernelSize)
            : base(kernelSize)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryClosing(TubeBase.ImageProcessing.Kernel kernel)
            : base(kernel)
        {
        }

        /// <summary>
        /// Gets if the task processes the source image directly and will change data
        /// If so, the work image must be reinitialized after execution
        /// </summary>
        public override bool ChangesSourceImage
        {
            // The dilation result is copied into the source image, so callers must reinitialise
            // it.
            get { return true; }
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
            // Dilation runs first and writes into the target.
            base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            // The dilated image becomes the source of the erosion. Without this copy the erosion
            // would read the unchanged input.
            CopyImageData(targetImagePointer, sourceImagePointer, stride * height);
            // Only the kernel size is passed on, so the erosion builds its own kernel from that
            // size.
            BinaryErode erode = new BinaryErode(kernel.Size);
            // Both steps use the same ROI, so they work on the same region.
            erode.Roi = Roi;   // use parameters I have been given
            erode.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
        #endregion


    }
}
