// Stand-in for the maker's TubeSpeedBaseAlgorithms assembly: nqBaseAlgorithms, the speed-inspection kernels (stripe copies with and without white balance, histograms, SAD, partial line averages, registration) in managed code.
using System;
using System.Runtime.InteropServices;
using Native;

namespace TubeSpeedBaseAlgorithms
{
    /// <summary>
    /// Pixels are 32-bit cells B | G &lt;&lt; 8 | R &lt;&lt; 16 (| A &lt;&lt; 24). A pixel's brightness here is B + G + R.
    /// White-balance LUT cells hold one gain a channel in the same byte order, in 1/64 steps (64 = 1.0).
    /// </summary>
    public static class nqBaseAlgorithms
    {
        public const int WhiteBalanceGainOne = 64;

        /// <summary>
        /// Copies the camera stripes side by side into a circular buffer. Cameras are laid out from the left in the order of
        /// aCameraIDSequence (1-based IDs); of camera i = ID - 1, aUsedPixels[i] pixels from column aLeftPaddings[i] of rows
        /// aLinesToSkipFromTop[i] .. + aStripeHeight of its image (aStripeWidthPerCamera pixels a row) go to rows
        /// (aTopLines[i] + y) &amp; aCircularRowsMask of the output, whose row is the sum of the used pixels of all cameras.
        /// </summary>
        public static void CopyStripe(IntPtr aOut, int[] aTopLines, int aCircularRowsMask, IntPtr[] aInputs, int aStripeHeight, int aStripeWidthPerCamera,
            int[] aCameraIDSequence, int[] aLeftPaddings, int[] aUsedPixels, int[] aLinesToSkipFromTop)
        {
            CopyStripes(aOut, aTopLines, aCircularRowsMask, aInputs, aStripeHeight, aStripeWidthPerCamera, aCameraIDSequence, aLeftPaddings, aUsedPixels, aLinesToSkipFromTop,
                null, 0, false, 0, null);
        }

        /// <summary>
        /// As <see cref="CopyStripe"/>, each pixel multiplied channel by channel by the white-balance LUT of its camera
        /// (aWhiteBalanceLUTs[i]: aStripeWidthPerCamera x aCameraSensorHeight cells in image orientation). A stripe row y is sensor row
        /// start + y, start = (aCameraSensorHeight - aStripeHeight) / 2 + aGlobalStripeOffset + aStripeOffsets[i]; with aMirrorUpDown the
        /// stripe is counted from the bottom of the sensor. Results saturate at 255.
        /// </summary>
        public static void CopyStripeWithWhiteBalance(IntPtr aOut, int[] aTopLines, int aCircularRowsMask, IntPtr[] aInputs, int aStripeHeight, int aStripeWidthPerCamera,
            int[] aCameraIDSequence, int[] aLeftPaddings, int[] aUsedPixels, int[] aLinesToSkipFromTop,
            IntPtr[] aWhiteBalanceLUTs, int aCameraSensorHeight, bool aMirrorUpDown, int aGlobalStripeOffset, int[] aStripeOffsets)
        {
            CopyStripes(aOut, aTopLines, aCircularRowsMask, aInputs, aStripeHeight, aStripeWidthPerCamera, aCameraIDSequence, aLeftPaddings, aUsedPixels, aLinesToSkipFromTop,
                aWhiteBalanceLUTs, aCameraSensorHeight, aMirrorUpDown, aGlobalStripeOffset, aStripeOffsets);
        }

        private static unsafe void CopyStripes(IntPtr aOut, int[] aTopLines, int aCircularRowsMask, IntPtr[] aInputs, int aStripeHeight, int aStripeWidthPerCamera,
            int[] aCameraIDSequence, int[] aLeftPaddings, int[] aUsedPixels, int[] aLinesToSkipFromTop,
            IntPtr[] aWhiteBalanceLUTs, int aCameraSensorHeight, bool aMirrorUpDown, int aGlobalStripeOffset, int[] aStripeOffsets)
        {
            long outWidth = 0;
            foreach (int id in aCameraIDSequence)
            {
                outWidth += aUsedPixels[id - 1];
            }

            uint* output = (uint*)aOut;
            long outX = 0;
            foreach (int id in aCameraIDSequence)
            {
                int i = id - 1;
                uint* input = (uint*)aInputs[i];
                uint* lut = aWhiteBalanceLUTs == null ? null : (uint*)aWhiteBalanceLUTs[i];
                int lutTop = 0;
                if (lut != null)
                {
                    int start = (aCameraSensorHeight - aStripeHeight) / 2 + aGlobalStripeOffset + aStripeOffsets[i];
                    lutTop = aMirrorUpDown ? aCameraSensorHeight - start - aStripeHeight : start;
                }
                for (int y = 0; y < aStripeHeight; y++)
                {
                    uint* src = input + (long)(y + aLinesToSkipFromTop[i]) * aStripeWidthPerCamera + aLeftPaddings[i];
                    uint* dst = output + ((aTopLines[i] + y) & aCircularRowsMask) * outWidth + outX;
                    if (lut == null)
                    {
                        Buffer.MemoryCopy(src, dst, aUsedPixels[i] * 4L, aUsedPixels[i] * 4L);
                        continue;
                    }
                    int lutRow = Math.Min(Math.Max(lutTop + y, 0), aCameraSensorHeight - 1);
                    uint* gains = lut + (long)lutRow * aStripeWidthPerCamera + aLeftPaddings[i];
                    for (int x = 0; x < aUsedPixels[i]; x++)
                    {
                        dst[x] = ApplyGains(src[x], gains[x]);
                    }
                }
                outX += aUsedPixels[i];
            }
        }

        private static uint ApplyGains(uint aPixel, uint aGains)
        {
            uint result = aPixel & 0xFF000000u;
            for (int shift = 0; shift < 24; shift += 8)
            {
                uint value = ((aPixel >> shift) & 0xFF) * ((aGains >> shift) & 0xFF) / WhiteBalanceGainOne;
                result |= Math.Min(value, 255u) << shift;
            }
            return result;
        }

        private static int Brightness(uint aPixel)
        {
            return (int)((aPixel & 0xFF) + ((aPixel >> 8) & 0xFF) + ((aPixel >> 16) & 0xFF));
        }

        private static unsafe uint Pixel(ExclusiveNativeBuffer aBuffer, long aRow, long aColumn)
        {
            long row = (aRow + aBuffer.TopLine) & aBuffer.CircularRowsMask;
            return ((uint*)aBuffer.MemoryPtr)[row * aBuffer.Width + aColumn];
        }

        /// <summary>
        /// Column brightness sums over aRows rows from row aGridSizeY of the image (counted from its top line) for the columns
        /// aHistogramX - aWebMovementXMax .. aHistogramX + aHistogramW + aWebMovementXMax - 1: aOut[k] is column aHistogramX - aWebMovementXMax + k.
        /// </summary>
        public static void fastCalculateXHistogram(ExclusiveNativeBuffer aBuffer, int aHistogramX, int aHistogramW, int aWebMovementXMax, int aGridSizeY, int aRows, int[] aOut)
        {
            aBuffer.Lock();
            try
            {
                int first = aHistogramX - aWebMovementXMax;
                for (int k = 0; k < aHistogramW + 2 * aWebMovementXMax; k++)
                {
                    int sum = 0;
                    for (int row = 0; row < aRows; row++)
                    {
                        sum += Brightness(Pixel(aBuffer, row + aGridSizeY, first + k));
                    }
                    aOut[k] = sum;
                }
            }
            finally
            {
                aBuffer.Unlock();
            }
        }

        /// <summary>
        /// Row brightness sums of aRows rows from row aGridSizeY of the image over the columns aHistogramX + aRegistrationX .. + aHistogramW - 1.
        /// </summary>
        public static void fastCalculateYHistogram(ExclusiveNativeBuffer aBuffer, int aHistogramX, int aHistogramW, int aRegistrationX, int aGridSizeY, int aRows, int[] aOut)
        {
            aBuffer.Lock();
            try
            {
                int first = aHistogramX + aRegistrationX;
                for (int row = 0; row < aRows; row++)
                {
                    int sum = 0;
                    for (int col = 0; col < aHistogramW; col++)
                    {
                        sum += Brightness(Pixel(aBuffer, row + aGridSizeY, first + col));
                    }
                    aOut[row] = sum;
                }
            }
            finally
            {
                aBuffer.Unlock();
            }
        }

        /// <summary>aOut[s] = sum over i &lt; aWidth of |aReference[i] - aActual[s + i]|, for the shifts s = 0 .. aCount - 1.</summary>
        public static void fastCalculateSumOfAbsDiffFromI32ToI64(int[] aReference, int[] aActual, int aCount, int aWidth, long[] aOut)
        {
            for (int s = 0; s < aCount; s++)
            {
                long sad = 0;
                for (int i = 0; i < aWidth; i++)
                {
                    sad += Math.Abs((long)aReference[i] - aActual[s + i]);
                }
                aOut[s] = sad;
            }
        }

        /// <summary>Allocates an unmanaged array of aLength zeroed Int32.</summary>
        public static IntPtr CreateUnmanagedInt32Array(int aLength)
        {
            IntPtr array = Marshal.AllocHGlobal(Math.Max(1, aLength) * sizeof(int));
            Marshal.Copy(new int[Math.Max(1, aLength)], 0, array, Math.Max(1, aLength));
            return array;
        }

        /// <summary>Frees an array made by <see cref="CreateUnmanagedInt32Array"/> and sets the pointer to zero.</summary>
        public static void SafeDeleteUnmanagedArray(ref IntPtr aArray)
        {
            IntPtr array = aArray;
            aArray = IntPtr.Zero;
            if (array != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(array);
            }
        }

        /// <summary>
        /// aOut[y] = mean brightness of the columns aFirstColumn .. + aNumberOfColumns - 1 of image row aPaddingTop + y, for y &lt; aHeight
        /// (the image is aImageWidth pixels a row).
        /// </summary>
        public static unsafe void ComputePartialLineAverages(IntPtr aImage, IntPtr aOut, int aImageWidth, int aPaddingTop, int aHeight, int aFirstColumn, int aNumberOfColumns)
        {
            uint* image = (uint*)aImage;
            int* output = (int*)aOut;
            for (int y = 0; y < aHeight; y++)
            {
                uint* row = image + (long)(aPaddingTop + y) * aImageWidth + aFirstColumn;
                long sum = 0;
                for (int x = 0; x < aNumberOfColumns; x++)
                {
                    sum += Brightness(row[x]);
                }
                output[y] = aNumberOfColumns > 0 ? (int)(sum / aNumberOfColumns) : 0;
            }
        }

        /// <summary>
        /// Finds where the aReferenceHeight reference line averages fit best in the aLiveHeight live line averages: the registration is
        /// the shift d (live line aPaddingTop + d + i matches reference line i) with the highest normalized correlation, which is the quality
        /// (1 = same profile; 0 for a flat profile).
        /// </summary>
        public static unsafe void ComputeRegistration(IntPtr aReference, IntPtr aLive, int aLiveHeight, int aPaddingTop, int aReferenceHeight, out int aRegistrationY, out double aQuality)
        {
            int* reference = (int*)aReference;
            int* live = (int*)aLive;
            aRegistrationY = 0;
            aQuality = 0.0;
            double bestCorrelation = double.NegativeInfinity;
            for (int d = -aPaddingTop; aPaddingTop + d + aReferenceHeight <= aLiveHeight; d++)
            {
                double correlation = Correlation(reference, live + aPaddingTop + d, aReferenceHeight);
                if (correlation > bestCorrelation)
                {
                    bestCorrelation = correlation;
                    aRegistrationY = d;
                }
            }
            aQuality = Math.Max(0.0, bestCorrelation);
        }

        private static unsafe double Correlation(int* a, int* b, int n)
        {
            double meanA = 0, meanB = 0;
            for (int i = 0; i < n; i++)
            {
                meanA += a[i];
                meanB += b[i];
            }
            meanA /= n;
            meanB /= n;
            double ab = 0, aa = 0, bb = 0;
            for (int i = 0; i < n; i++)
            {
                double da = a[i] - meanA, db = b[i] - meanB;
                ab += da * db;
                aa += da * da;
                bb += db * db;
            }
            return aa > 0 && bb > 0 ? ab / Math.Sqrt(aa * bb) : 0.0;
        }
    }
}
