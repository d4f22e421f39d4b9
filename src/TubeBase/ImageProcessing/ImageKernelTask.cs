/*
 * Base for image tasks that hold a Kernel: size 3 by default, a given size, or a given instance,
 * replaceable later by size.
 */
namespace TubeBase.ImageProcessing
{
	public abstract class ImageKernelTask : ImageTask
	{
		public ImageKernelTask()
		{
			kernel = new Kernel(3);
		}

		public ImageKernelTask(int kernelSize)
		{
			kernel = new Kernel(kernelSize);
		}

		public ImageKernelTask(Kernel kernel)
		{
			this.kernel = kernel;
		}

		public void SetNewKernel(int newKernelSize)
		{
			kernel = new Kernel(newKernelSize);
		}

		protected Kernel kernel;
	}
}
