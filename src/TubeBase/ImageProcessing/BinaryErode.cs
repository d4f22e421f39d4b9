using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary erode image processing task
    /// </summary>
    public class BinaryErode: BinaryKernelTask
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryErode()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryErode(int kernelSize)
            : base(kernelSize)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryErode(Kernel kernel)
            : base(kernel)
        {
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
            // Passing BACKGROUND selects erosion in ErodeDilate. BinaryDilate passes FOREGROUND
            // with the same kernel.
            ErodeDilate(sourceImagePointer, targetImagePointer, stride, width, height, kernel, BACKGROUND);
        }


        #endregion


    }
}
