/*
 * Averages all kernel values; the byte cast truncates, so values 1 and 2 give 1.
 */
namespace TubeBase.ImageProcessing
{
    public class MeanProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] data = kernel.Data;
            double sum = 0.0;
            foreach (byte t in data)
            {
                sum += t;
            }
            return (byte)((sum / data.Length));
        }
    }
}
