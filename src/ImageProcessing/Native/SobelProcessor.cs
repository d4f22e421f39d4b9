/*
 * Computes a clamped Sobel gradient magnitude from the nine bytes of a 3x3 kernel, read row by
 * row.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class SobelProcessor : IKernelProcessor
    {
        protected int[] sobelKernelVer = { -1, 0, 1, -2, 0, 2, -1, 0, 1 };
        protected int[] sobelKernelHor = { -1, -2, -1, 0, 0, 0, 1, 2, 1 };

        public byte Process(Kernel kernel)
        {
            int[] kernelVer = sobelKernelVer;
            int[] kernelHor = sobelKernelHor;
            byte[] data = kernel.Data;
            int sumHor = 0, sumVer = 0;
            for (int i = 0; i < 9; i++)
            {
                sumVer = sumVer + kernelVer[i] * data[i];
                sumHor = sumHor + kernelHor[i] * data[i];
            }
            // Both squared sums are scaled by 2.5 before the root; a vertical step from 0 to 255
            // gives sumVer 1020 and a magnitude near 1613, which clamps to 255.
            return (byte)Math.Max(0, Math.Min(255, Math.Sqrt(sumVer * sumVer * 2.5 + sumHor * sumHor * 2.5)));
        }
    }
}
