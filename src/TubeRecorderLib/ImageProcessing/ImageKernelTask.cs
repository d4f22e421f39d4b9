/*
 * Base for tasks that work with a square Kernel: the kernel size defaults to 3 and can be set
 * through the constructors or replaced later with SetNewKernel.
 */
namespace TubeBase.ImageProcessing
{
    public abstract class ImageKernelTask : ImageTask
    {
        #region Constructor

        public ImageKernelTask()
        {
            this.kernel = new Kernel(3);
        }

        public ImageKernelTask(int kernelSize)
        {
            this.kernel = new Kernel(kernelSize);
        }

        public ImageKernelTask(Kernel kernel)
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
