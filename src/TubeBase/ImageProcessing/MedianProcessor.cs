/*
 * Sorts the kernel in place and returns index Length/2, which is the upper middle value for even
 * lengths.
 */
using System;


namespace TubeBase.ImageProcessing
{
    public class MedianProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] data = kernel.Data;
            Array.Sort(data);
            return data[data.Length / 2];
        }
    }
}
