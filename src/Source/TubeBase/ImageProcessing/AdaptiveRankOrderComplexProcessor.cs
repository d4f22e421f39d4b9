/*
 * Picks one value from a square kernel of bytes by rank. It sorts a copy of the kernel and
 * measures how rough the neighbourhood is from the spread of horizontal and vertical neighbour
 * differences. That roughness, scaled by the value range, becomes the index into the sorted
 * values, and a flat kernel falls back to the median.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class AdaptiveRankOrderComplexProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] pixels = kernel.Data;
            // Sorting a clone leaves kernel.Data in row-major order, which the difference loops
            // below still read by position.
            byte[] data = (byte[])pixels.Clone();
            int n = data.Length; // number of points in the data set
            Array.Sort(data);

            byte min = data[0];
            int diff = data[data.Length - 1] - min;

            // to prevent division by zero
            if (diff == 0)
            {
                // All values are equal, so any index gives the same byte; with n = 9 this returns
                // data[4].
                return data[n / 2]; //median of data
            }

            // The kernel is taken as a k by k square. For 9 pixels k = 3 and N = 6, which is both
            // the count of horizontal pairs (k rows of k - 1) and of vertical pairs (k - 1 row
            // gaps of k), so one buffer serves both passes.
            int k = (int)Math.Sqrt(n);
            int N = k * (k - 1);

            double[] differences = new double[N];
            double total = 0;
            int differenceCount = 0;

            for (int i = 0; i < k; i++) 
            {
                for (int j = 0; j < k - 1; j++) 
                {
                    int position = i * k + j;   //horizontal
                    int difference = pixels[position + 1] - pixels[position];
                    total += difference;
                    differences[differenceCount++] = difference;
                }
            }

            //calculate the average difference
            double average = total / N;    //compute mean of the differences

            //standard deviation of the differences
            double horizontalStdDev = 0;

            for (int i = 0; i < N; i++)
            {
                horizontalStdDev += Math.Pow((differences[i] - average), 2);
            }
            // Population standard deviation: the sum of squares is divided by N, not N - 1.
            horizontalStdDev /= N;
            horizontalStdDev = Math.Sqrt(horizontalStdDev);


            // Reset so the vertical pass refills the same buffer from index 0 and sums from zero.
            total = 0;
            differenceCount = 0;

            for (int i = 1; i < k; i++) 
            {
                for (int j = 0; j < k; j++) 
                {
                    int position = i * k + j;       //veritical
                    int difference = pixels[position] - pixels[position - k];
                    total += difference;
                    differences[differenceCount++] = difference;
                }
            }

            //compute average of the differences
            average = total / N;

            //standard deviation of the differences
            double verticalStdDev = 0;

            for (int i = 0; i < N; i++)
            {
                verticalStdDev += Math.Pow((differences[i] - average), 2);
            }
            verticalStdDev /= N;
            verticalStdDev = Math.Sqrt(verticalStdDev);
             
            // Truncated toward zero; deviations of 20 and 10 with a range of 50 give 0.6, so index
            // 0, the smallest value.
            var r = (int)((horizontalStdDev + verticalStdDev) / (diff));
            return data[r];
        }
    }
}
