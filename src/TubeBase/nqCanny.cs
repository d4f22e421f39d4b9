/*
 * Holds the Canny settings for one image size and builds the normalised 1-D Gaussian smoothing
 * mask once, in the constructor. Everything else is only stored as given; nothing here runs edge
 * detection.
 */
using System;

namespace TubeBase
{
    /// <summary>
    /// Canny edge detector set up for one image size: hysteresis thresholds, Gaussian smoothing mask and edge dilation.
    /// </summary>
    public class nqCanny
    {
        public nqCanny(int aWidth, int aHeight, float aMaxHysteresisThreshold, float aMinHysteresisThreshold, int aGaussianMaskSize, float aSigma, bool aPerformEdgeDilationTwice)
        {
            this.Width = aWidth;
            this.Height = aHeight;
            this.MaxHysteresisThreshold = aMaxHysteresisThreshold;
            this.MinHysteresisThreshold = aMinHysteresisThreshold;
            this.PerformEdgeDilationTwice = aPerformEdgeDilationTwice;
            this.GaussianKernel = CreateGaussianKernel(aGaussianMaskSize, aSigma);
        }

        public int Width { get; }
        public int Height { get; }
        public float MaxHysteresisThreshold { get; }
        public float MinHysteresisThreshold { get; }
        public bool PerformEdgeDilationTwice { get; }

        /// <summary>
        /// The normalised 1-D Gaussian smoothing mask (odd size, at least 1).
        /// </summary>
        public float[] GaussianKernel { get; }

        private static float[] CreateGaussianKernel(int aSize, float aSigma)
        {
            // OR with 1 sets the lowest bit, so an even size grows to the next odd one (4 becomes
            // 5, 5 stays 5), and Math.Max lifts 0 or a negative result to 1.
            int size = Math.Max(1, aSize | 1);
            float[] kernel = new float[size];
            int half = size / 2;
            double sum = 0;
            for (int i = 0; i < size; i++)
            {
                double x = i - half;
                // With sigma 0 or below, the mask is a single 1 at the centre and 0 elsewhere.
                double value = aSigma > 0 ? Math.Exp(-x * x / (2.0 * aSigma * aSigma)) : (x == 0 ? 1 : 0);
                kernel[i] = (float)value;
                sum += value;
            }
            for (int i = 0; i < size; i++)
            {
                // Dividing by the sum makes the weights add up to 1: size 3 with sigma 1 gives
                // 0.607, 1, 0.607, sum 2.213, so about 0.274, 0.452, 0.274.
                kernel[i] = (float)(kernel[i] / sum);
            }
            return kernel;
        }
    }
}
