namespace TubeBase.ImageProcessing
{
    public abstract class ImageKernelTaskxxx : ImageTask
    {
        #region Constructor

        public ImageKernelTaskxxx()
        {
            this.kernel = new Kernel(3);
        }

        public ImageKernelTaskxxx(int kernelSize)
        {
            this.kernel = new Kernel(kernelSize);
        }

        public ImageKernelTaskxxx(Kernel kernel)
        {
            this.kernel = kernel;
        }

        #endregion

        #region Objects

        protected Kernel kernel;

        #endregion

        #region Methods

        public void SetNewKernel(int newKernelSize)
        {
            kernel = new Kernel(newKernelSize);
        }

        #endregion
    }
}
