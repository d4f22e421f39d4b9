/*
 * Sort the kernel's array in place and return its last element (maximum) or first element
 * (minimum), giving max and min filters.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class MaximumProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] data = kernel.Data;
            // Sorting reorders the kernel itself; KernelProcessing refills it before every call.
            Array.Sort(data);
            return data[data.Length - 1];
        }
    }

    public class MinimumProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] data = kernel.Data;
            Array.Sort(data);
            return data[0];
        }
    }
}
