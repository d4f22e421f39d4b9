/*
 * Counts 8-bit gray values into 256 bins, one per byte value, and reports the most frequent value
 * and the span of occupied values. Calculate adds to the existing counts, so Reset must run
 * between images.
 */
using System.Collections.Generic;

using System;

namespace TubeBase.ImageProcessing
{
    public class Histogram
    {
        private const int NumberOfElements = 256;
        private List<int> elements;

        public Histogram()
        {
            elements = new List<int>(new int[NumberOfElements]);
        }

        public void Reset()
        {
            for (int i = 0; i < elements.Count; i++)
            {
                elements[i] = 0;
            }
        }

        public unsafe void Calculate(IntPtr startPointer, int imageStride, int width, int height)
        {
            byte* posStream = (byte*)startPointer;

            for (int y = 0; y < height; y++)
            {
                byte* pStream = posStream;
                for (int x = 0; x < width; x++)
                {
                    elements[*pStream]++;
                    pStream++;
                }
                posStream += imageStride;
            }
        }

        /// <summary>
        /// The strict comparison keeps the lowest value on ties, and an empty histogram returns -1.
        /// For the samples 10, 10 and 40, the peak is 10.
        /// </summary>
        public int GetPeak()
        {
            int peak = -1;
            int peakValue = 0;

            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i] > peakValue)
                {
                    peakValue = elements[i];
                    peak = i;
                }
            }
            return peak;
        }

        /// <summary>
        /// Returns the lowest and highest occupied bins, which are 10 and 40 for that sample. When
        /// every bin is empty, both are -1 and the result is false.
        /// </summary>
        public bool GetRange(out int left, out int right)
        {
            left = right = -1;

            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i] > 0)
                {
                    left = i;
                    break;
                }
            }

            for (int i = elements.Count-1; i >= 0; i--)
            {
                if (elements[i] > 0)
                {
                    right = i;
                    break;
                }
            }

            return left != -1;
        }
    }
}
