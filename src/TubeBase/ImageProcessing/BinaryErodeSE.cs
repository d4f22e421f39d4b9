using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary erode image processing task with a structuring element
    /// </summary>
    public class BinaryErodeSE: BinaryDilate
    {
        #region Protected members

        /// <summary>
        /// The structuring element to use in the erosion / dilatation
        /// </summary>
        protected Kernel structuringElement;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryErodeSE(Kernel structuringElement)
        {
            // No kernel size is given here, so the kernel comes from the base default constructor.
            this.structuringElement = structuringElement;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryErodeSE(Kernel structuringElement, int kernelSize)
            : base(kernelSize)
        {
            this.structuringElement = structuringElement;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryErodeSE(Kernel structuringElement, Kernel kernel)
            : base(kernel)
        {
            this.structuringElement = structuringElement;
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
            // This override replaces the inherited dilation entirely. BACKGROUND then FOREGROUND
            // is the reverse of BinaryDilateSE.
            ErodeDilate(sourceImagePointer, targetImagePointer, stride, width, height, kernel, structuringElement, BACKGROUND, FOREGROUND);
        }


        #endregion
    }
}
