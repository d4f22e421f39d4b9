/*
 * Picks a byte from the kernel by rank, choosing the rank from an entropy of the gaps between
 * sorted values. Evenly spread values select the minimum, and values split by one large gap select
 * the maximum.
 */
using System;
using System.Linq;

namespace TubeBase.ImageProcessing
{
    public class AdaptiveRankOrderLogProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            // ReSharper disable once PossibleNullReferenceException
            var data = kernel.Data;
            // Sorts kernel.Data in place, so the kernel's own array ends up reordered.
            Array.Sort(data);

            var min = data[0];
            var max = data[data.Length - 1];
            var absMax = (max - min);

            double sum = 0;
            var dataLength = (double)data.Length;
            var loopCount = dataLength - 1;

            // to prevent division by zero
            if (absMax < 1)
            {
                return data[0];
            }

            for (var i = 0; i < loopCount; i++)
            {
                var div = (double)(data[i + 1] - data[i]) / (double)absMax;
                var log = div == 0 ? 0 : Math.Log(div, 2);
                sum += (div * log);
            }

            // The gaps divided by the range sum to 1, so r lies between 0 and 1. With 9 values in
            // 8 equal gaps, sum = -3 and r = 0, giving index 0. With one gap holding the whole
            // range, sum = 0 and r = 1, giving index 8.
            var r = 1.0 + (sum / Math.Log(loopCount, 2));
            var index = Math.Max(0, (int)Math.Round(r * data.Length) - 1);
            return data[index];
        }
    }
}
