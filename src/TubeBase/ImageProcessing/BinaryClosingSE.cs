using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary closing image processing task with a structuring element
    /// </summary>
    public class BinaryClosingSE : BinaryDilateSE
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryClosingSE(TubeBase.ImageProcessing.Kernel structuringElement)
            : base(structuringElement)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryClosingSE(TubeBase.ImageProcessing.Kernel structuringElement, int kernelSize)
            : base(structuringElement, kernelSize)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryClosingSE(TubeBase.ImageProcessing.Kernel structuringElement, TubeBase.ImageProcessing.Kernel kernel)
            : base(structuringElement, kernel)
        {
        }
        /// <summary>
        /// Gets if the task processes the source image directly and will change data
        /// If so, the work image must be reinitialized after execution
        /// </summary>
        public override bool ChangesSourceImage
        {
            // The source image receives the dilation result before the erosion runs, so it no
            // longer holds the input afterwards.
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
            // Dilation with the structuring element, written into the target.
            base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            // Copies the dilated image into the source so the erosion reads it instead of the
            // original input.
            CopyImageData(targetImagePointer, sourceImagePointer, stride * height);
            // The erosion uses the same structuring element and kernel size. The kernel object
            // itself is not passed on.
            BinaryErodeSE erodeSe = new BinaryErodeSE(structuringElement, kernel.Size);
            // Copies the ROI so the erosion covers the same region as the dilation.
            erodeSe.Roi = Roi;   // use parameters I have been given
            erodeSe.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
        #endregion


    }
}
