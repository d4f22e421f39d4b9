/*
 * Base for binary tasks that own one Kernel, 3x3 unless the constructor is given a size or a
 * kernel.
 */
namespace TubeBase.ImageProcessing
 {
   public abstract class BinaryKernelTask: BinaryImageTask
    {
      protected Kernel kernel;

      public BinaryKernelTask()
          : base()
        {
          kernel = new Kernel(3);
        }

      public BinaryKernelTask(int kernelSize)
          : base()
        {
          kernel = new Kernel(kernelSize);
        }

      public BinaryKernelTask(Kernel kernel)
          : base()
        {
          this.kernel = kernel;
        }

      public int KernelSize
        {
          get { return kernel.Size; }
          // Assigning KernelSize replaces the kernel with a new one of that size, discarding any
          // kernel passed to the constructor.
          set { SetNewKernel(value); }
        }

      public void SetNewKernel(int newKernelSize)
        {
          kernel = new Kernel(newKernelSize);
        }
    }
}
