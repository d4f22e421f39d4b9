/*
 * Finds the shift between a live image and a template by normalized cross-correlation of a 64x64
 * window, searched within ±4 pixels in x and y. SetupTemplateImage and SetupLiveImage must both
 * run first. Each converts a 72x72 BGRA32 patch around the window origin to 16-bit luminance. The
 * template then gets its window sum and sum of squares, and the live patch gets summed-area tables
 * for sum and sum of squares. Registration walks a precomputed offset list, reads each live
 * window's sums from the tables with four lookups, adds a directly computed correlation sum, and
 * keeps the offset with the highest NCC. The validation and profiling methods compare these fast
 * sums against the nqNccInt32 and nqNccBgra32 routines and time them.
 */
using System;
using TubeBase.Native;
using TubeSpeedBaseAlgorithms;

namespace TubeBase
{
    public class nqFastNcc64x64
    {
        #region Fields
        /// <summary>
        /// 72x72 luminance copy of the live patch. The window's top-left sits at (mXRange,
        /// mYRange), so offset (0,0) covers pixels 4..67 in both axes.
        /// </summary>
        protected ExclusiveNativeBuffer mLumaLiveImage16;
        protected ExclusiveNativeBuffer mLumaTemplateImage16;
        /// <summary>
        /// Summed-area tables built from mLumaLiveImage16 by a horizontal then a vertical running
        /// sum, so each entry holds the total up to and including its row and column.
        /// </summary>
        protected ExclusiveNativeBuffer mLumaLiveImageSumTable32;
        protected ExclusiveNativeBuffer mLumaLiveImageSumSqTable32;
        protected const int mXWindow = 64;
        protected const int mYWindow = 64;
        /// <summary>
        /// Search half-range: offsets run from -4 to 4, so the patch is padded by 4 on each side,
        /// 64 + 2*4 = 72.
        /// </summary>
        protected const int mXRange = 4;
        protected const int mYRange = 4;
        /// <summary>
        /// Template window totals set by SetupTemplateImage and read by every later NCC
        /// calculation.
        /// </summary>
        protected long mFastTemplateSum;
        protected long mFastTemplateSumSq;
        #endregion


        #region NCC Methods
        /// <summary>
        /// (4,4) gives 9*9 = 81 offsets, (4,0) and (0,4) give 9 each, and (0,0) gives only the zero
        /// offset.
        /// </summary>
        private int[,] mNCCoffsetsXY = FillOffsets(mXRange, mYRange);
        private int[,] mNCCoffsetsXonly = FillOffsets(mXRange, 0);
        private int[,] mNCCoffsetsYonly = FillOffsets(0, mYRange);
        private int[,] mNCCoffsetsZero = FillOffsets(0, 0);

        public nqFastNcc64x64()
        {
            // Width is given as (64 + 8) / 2 = 36 while RowsInUse is 72; the sum tables below get
            // Width * 2 columns at the same height.
            mLumaLiveImage16 = new ExclusiveNativeBuffer(-1, (mXWindow + 2 * mXRange) / 2, mYWindow + 2 * mYRange, false);
            mLumaLiveImage16.ColumnsInUse = (mXWindow + 2 * mXRange) / 2;
            mLumaLiveImage16.RowsInUse = mYWindow + 2 * mYRange;
            mLumaTemplateImage16 = new ExclusiveNativeBuffer(-1, (mXWindow + 2 * mXRange) / 2, mYWindow + 2 * mYRange, false);
            mLumaTemplateImage16.ColumnsInUse = (mXWindow + 2 * mXRange) / 2;
            mLumaTemplateImage16.RowsInUse = mYWindow + 2 * mYRange;
            mLumaLiveImageSumTable32 = new ExclusiveNativeBuffer(-1, mLumaLiveImage16.Width * 2, mLumaLiveImage16.Height, false);
            mLumaLiveImageSumSqTable32 = new ExclusiveNativeBuffer(-1, mLumaLiveImage16.Width * 2, mLumaLiveImage16.Height, false);
        }

        /// <summary>
        /// NCC from raw sums with n = xWindow*yWindow: (n·ΣIT − ΣI·ΣT) / sqrt((n·ΣI² − (ΣI)²)(n·ΣT²
        /// − (ΣT)²)), which lies in -1..1. A window of constant luminance makes both the numerator
        /// and a variance zero, so the result is 0/0, i.e. NaN.
        /// </summary>
        protected double CalculateNCC(int xWindow, int yWindow, long SumI, long SumSqI, long SumT, long SumSqT, long SumIT)
        {
            long xy = xWindow * yWindow;
            double VarI = (double)xy * SumSqI - (double)SumI * SumI;
            double VarT = (double)xy * SumSqT - (double)SumT * SumT;
            double VarIVarT = VarI * VarT;
            // Unlike the variances, the numerator is computed in long arithmetic and converted to
            // double afterwards.
            double Zaehler = xy * SumIT - SumI * SumT;
            double NCC = Zaehler / Math.Sqrt(VarIVarT);
            return NCC;
        }

        /// <summary>
        /// Reads the source from (xStart - 4, yStart - 4), so the window origin must be at least 4
        /// pixels from the top-left edges and leave 68 pixels to the right and bottom. The template
        /// sums cover only the central 64x64 window, not the padding.
        /// </summary>
        public void SetupTemplateImage(ExclusiveNativeBuffer templateImage, int xStart, int yStart)
        {
            nqBaseAlgorithms.fastConvertBgra32ToGray16ByLuminocity(templateImage, xStart - mXRange, yStart - mYRange, mLumaTemplateImage16, mXWindow + 2 * mXRange, mYWindow + 2 * mYRange);
            mFastTemplateSum = nqBaseAlgorithms.fastCalculateSumI16(mLumaTemplateImage16, mXRange, mYRange, mXWindow, mYWindow);
            mFastTemplateSumSq = nqBaseAlgorithms.fastCalculateSumSqI16(mLumaTemplateImage16, mXRange, mYRange, mXWindow, mYWindow);
        }

        /// <summary>
        /// Same conversion as the template, then running sums horizontally into the two 32-bit
        /// tables and vertically in place. It must be called again whenever the live image or the
        /// start position changes.
        /// </summary>
        public void SetupLiveImage(ExclusiveNativeBuffer liveImage, int xStart, int yStart)
        {
            nqBaseAlgorithms.fastConvertBgra32ToGray16ByLuminocity(liveImage, xStart - mXRange, yStart - mYRange, mLumaLiveImage16, mXWindow + 2 * mXRange, mYWindow + 2 * mYRange);
            nqBaseAlgorithms.fastCalculateRunningHSumSumSqFromI16ToI32(mLumaLiveImage16, mLumaLiveImageSumTable32, mLumaLiveImageSumSqTable32);
            nqBaseAlgorithms.fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumTable32);
            nqBaseAlgorithms.fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumSqTable32);
        }
        /// <summary>
        /// Identical pipeline for an ExclusiveNativeSnapshootBuffer source.
        /// </summary>
        public void SetupLiveImage(ExclusiveNativeSnapshootBuffer liveImage, int xStart, int yStart)
        {
            nqBaseAlgorithms.fastConvertBgra32ToGray16ByLuminocity(liveImage, xStart - mXRange, yStart - mYRange, mLumaLiveImage16, mXWindow + 2 * mXRange, mYWindow + 2 * mYRange);
            nqBaseAlgorithms.fastCalculateRunningHSumSumSqFromI16ToI32(mLumaLiveImage16, mLumaLiveImageSumTable32, mLumaLiveImageSumSqTable32);
            nqBaseAlgorithms.fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumTable32);
            nqBaseAlgorithms.fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumSqTable32);
        }
        /// <summary>
        /// Window total from four table corners: sum = BR − BL − TR + TL; for offset (0,0) those
        /// corners lie at index 67 and 3 in each axis. xOff and yOff must lie within -4..4. At -4
        /// the index 4 + (-4) - 1 = -1 falls before the table, so the guards below leave those
        /// corner terms at zero.
        /// </summary>
        public void CalculateLiveCorrelationSums(int xOff, int yOff, out int sum, out int sumSq, out int sumCorr)
        {
            int SumBottomRight = mLumaLiveImageSumTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff + mYWindow - 1];
            int SumSqBottomRight = mLumaLiveImageSumSqTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff + mYWindow - 1];

            int SumTopLeft = 0, SumSqTopLeft = 0;
            if (xOff > -mXRange && yOff > -mYRange)
            {
                SumTopLeft = mLumaLiveImageSumTable32.Int32[mXRange + xOff - 1, mYRange + yOff - 1];
                SumSqTopLeft = mLumaLiveImageSumSqTable32.Int32[mXRange + xOff - 1, mYRange + yOff - 1];
            }

            int SumBottomLeft = 0, SumSqBottomLeft = 0;
            if (xOff > -mXRange)
            {
                SumBottomLeft = mLumaLiveImageSumTable32.Int32[mXRange + xOff - 1, mYRange + yOff + mYWindow - 1];
                SumSqBottomLeft = mLumaLiveImageSumSqTable32.Int32[mXRange + xOff - 1, mYRange + yOff + mYWindow - 1];
            }

            int SumTopRight = 0, SumSqTopRight = 0;
            if (yOff > -mYRange)
            {
                SumTopRight = mLumaLiveImageSumTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff - 1];
                SumSqTopRight = mLumaLiveImageSumSqTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff - 1];
            }

            sum = SumBottomRight - SumBottomLeft - SumTopRight + SumTopLeft;
            sumSq = SumSqBottomRight - SumSqBottomLeft - SumSqTopRight + SumSqTopLeft;

            // ΣIT cannot come from a table, so it is summed directly over the 64x64 live window
            // against the template window at (4,4).
            sumCorr = nqBaseAlgorithms.fastCalculateSumCorrI16(mLumaLiveImage16, mXRange + xOff, mYRange + yOff, mLumaTemplateImage16, mXRange, mYRange, mXWindow, mYWindow);
        }
        /// <summary>
        /// Builds a 2 x N table, with row 0 holding x and row 1 holding y, filled y-outer and
        /// x-inner. FillOffsets(1, 0) gives x = -1, 0, 1, each with y = 0.
        /// </summary>
        static int[,] FillOffsets(int xDistance, int yDistance)
        {
            int[,] offsets = new int[2, (xDistance * 2 + 1) * (yDistance * 2 + 1)];
            int index = 0;
            for (int j = -yDistance; j <= yDistance; j++)
            {
                for (int i = -xDistance; i <= xDistance; i++)
                {
                    offsets[0, index] = i;
                    offsets[1, index] = j;
                    index++;
                }
            }
            return offsets;
        }
        /// <summary>
        /// The two flags choose the offset list. aShiftX is added to every x offset before the sums
        /// are read, so each list offset plus aShiftX must stay within -4..4. aRelX and aRelY
        /// return the winning list entry without aShiftX, and the return value is its NCC.
        /// </summary>
        public double Registration(bool aDisableXSynchronisation, bool aDisableYSynchronisation, int aShiftX, out int aRelX, out int aRelY)
        {
            int[,] aOffsetList;
            if ((aDisableXSynchronisation == false) && (aDisableYSynchronisation == false))
                aOffsetList = mNCCoffsetsXY;
            else if ((aDisableXSynchronisation == false) && (aDisableYSynchronisation == true))
                aOffsetList = mNCCoffsetsXonly;
            else if ((aDisableXSynchronisation == true) && (aDisableYSynchronisation == false))
                aOffsetList = mNCCoffsetsYonly;
            else if ((aDisableXSynchronisation == true) && (aDisableYSynchronisation == true))
                aOffsetList = mNCCoffsetsZero;
            else
                aOffsetList = mNCCoffsetsXY;

            int index = -1;
            // Starts below the NCC minimum of -1, so any finite result replaces it. Because the
            // test is strict, the earliest offset in list order wins a tie, and NaN never wins.
            double maxValue = -2.0;
            int max = aOffsetList.GetUpperBound(1);
            for (int i = 0; i <= max; i++)
            {
                int sum, sumSq, sumCorr;
                CalculateLiveCorrelationSums(aOffsetList[0, i] + aShiftX, aOffsetList[1, i], out sum, out sumSq, out sumCorr);
                double nccValue = CalculateNCC(mXWindow, mYWindow, sum, sumSq, mFastTemplateSum, mFastTemplateSumSq, sumCorr);
                if (nccValue > maxValue)
                {
                    maxValue = nccValue;
                    index = i;
                }
            }

            // Index stays -1 only when no offset beat -2.0, e.g. all gave NaN; the shift is then
            // reported as (0,0) and -2.0 is returned.
            if (index < 0)
            {
                aRelX = 0;
                aRelY = 0;
            }
            else
            {
                aRelX = aOffsetList[0, index];
                aRelY = aOffsetList[1, index];
            }

            return maxValue;
        }

        /// <summary>
        /// Runs the InternalValidate checks and discards the sums; a mismatch surfaces as an
        /// exception.
        /// </summary>
        public void Validate(int xOff, int yOff, int xTemplateOff, int yTemplateOff)
        {
            int fastSumTable32, fastSumSqTable32, fastSumCorrI16;
            InternalValidate(xOff, yOff, xTemplateOff, yTemplateOff, out fastSumTable32, out fastSumSqTable32, out fastSumCorrI16);
        }

        /// <summary>
        /// Compares reference sums from nqNccInt32 with nqBaseAlgorithms' direct sums and with the
        /// table values from CalculateLiveCorrelationSums, throwing on the first disagreement. Both
        /// setup methods must have run first.
        /// </summary>
        public void InternalValidate(int xOff, int yOff, int xTemplateOff, int yTemplateOff, out int fastLiveSumTable32, out int fastLiveSumSqTable32, out int fastSumCorrI16)
        {
            long sumI16 = nqNccInt32.I16Sum(mLumaLiveImage16, mXRange + xOff, mYRange + yOff, mXWindow, mYWindow);
            long sumSqI16 = nqNccInt32.I16SumSq(mLumaLiveImage16, mXRange + xOff, mYRange + yOff, mXWindow, mYWindow);
            long sumCorrI16 = nqNccInt32.fastCalculateSumCorrI16(mLumaLiveImage16, mXRange + xOff, mYRange + yOff, mLumaTemplateImage16, mXRange + xTemplateOff, mYRange + yTemplateOff, mXWindow, mYWindow);

            long fastSumI16 = nqBaseAlgorithms.fastCalculateSumI16(mLumaLiveImage16, mXRange + xOff, mYRange + yOff, mXWindow, mYWindow);
            long fastSumSqI16 = nqBaseAlgorithms.fastCalculateSumSqI16(mLumaLiveImage16, mXRange + xOff, mYRange + yOff, mXWindow, mYWindow);

            if (sumI16 != fastSumI16)
                throw new Exception("sumI16 <> fastSumI16");
            if (sumSqI16 != fastSumSqI16)
                throw new Exception("sumSqI16 <> fastSumSqI16");

            CalculateLiveCorrelationSums(xOff, yOff, out fastLiveSumTable32, out fastLiveSumSqTable32, out fastSumCorrI16);

            if (sumI16 != fastLiveSumTable32)
                throw new Exception("sumI16! <> fastSumTable32");
            if (sumSqI16 != fastLiveSumSqTable32)
                throw new Exception("sumSqI16 <> fastSumSqTable32");
            if (sumCorrI16 != fastSumCorrI16)
                throw new Exception("sumCorrI16 <> fastSumCorrI16");
        }

        /// <summary>
        /// Sets up both images at (xStart, yStart), runs InternalValidate with template offset 0,
        /// then checks the live, template and correlation sums and the final NCC against the BGRA32
        /// routines on the original images. The NCC check demands exact double equality.
        /// </summary>
        public void FullValidate(ExclusiveNativeBuffer imageLive, int xStart, int yStart, ExclusiveNativeBuffer imageTemplate, int xOff, int yOff)
        {
            SetupTemplateImage(imageTemplate, xStart, yStart);
            SetupLiveImage(imageLive, xStart, yStart);

            int fastLiveSumTable32, fastLiveSumSqTable32, fastSumCorrI16;
            InternalValidate(xOff, yOff, 0, 0, out fastLiveSumTable32, out fastLiveSumSqTable32, out fastSumCorrI16);

            long sumBgra32 = nqNccBgra32.BGRA32Sum(imageLive, xStart + xOff, yStart + yOff, mXWindow, mYWindow);
            long sumSqBgra32 = nqNccBgra32.BGRA32SumSq(imageLive, xStart + xOff, yStart + yOff, mXWindow, mYWindow);
            
            long templateSumBgra32 = nqNccBgra32.BGRA32Sum(imageTemplate, xStart, yStart, mXWindow, mYWindow);
            long templateSumSqBgra32 = nqNccBgra32.BGRA32SumSq(imageTemplate, xStart, yStart, mXWindow, mYWindow);
            
            long sumCorrBgra32 = nqNccBgra32.BGRA32SumCorr(imageLive, xStart + xOff, yStart + yOff, imageTemplate, xStart, yStart, mXWindow, mYWindow);
            
            if (sumBgra32 != fastLiveSumTable32)
                throw new Exception("liveSumBgra32 <> fastLiveSumTable32");
            if (sumSqBgra32 != fastLiveSumSqTable32)
                throw new Exception("liveSumSqBgra32 <> fastLiveSumSqTable32");
            if (sumCorrBgra32 != fastSumCorrI16)
                throw new Exception("sumCorrBgra32 <> fastSumCorrI16");

            if (templateSumBgra32 != mFastTemplateSum)
                throw new Exception("templateSumBgra32 <> mFastTemplateSum");
            if (templateSumSqBgra32 != mFastTemplateSumSq)
                throw new Exception("templateSumSqBgra32 <> mFastTemplateSumSq");

            double fastNCC = CalculateNCC(mXWindow, mYWindow, fastLiveSumTable32, fastLiveSumSqTable32, mFastTemplateSum, mFastTemplateSumSq, fastSumCorrI16);
            double Bgra32NCC = nqNccBgra32.NCC(imageLive, xStart + xOff, yStart + yOff, imageTemplate, xStart, yStart, mXWindow, mYWindow);
            if (fastNCC != Bgra32NCC)
                throw new Exception("fastNCC <> Bgra32NCC");
        }

        /// <summary>
        /// Sums Stopwatch ticks for 81 BGRA32 NCC computations, then for SetupLiveImage plus 81
        /// table-based computations. Both totals are converted to milliseconds as
        /// ticks*1000/Frequency.
        /// </summary>
        public void FullValidateProfile(ExclusiveNativeBuffer imageLive, int xStart, int yStart, ExclusiveNativeBuffer imageTemplate, int xOff, int yOff)
        {
            SetupTemplateImage(imageTemplate, xStart, yStart);

            int fastLiveSumTable32, fastLiveSumSqTable32, fastSumCorrI16;
            double fastNCC, Bgra32NCC;

            double p = System.Diagnostics.Stopwatch.Frequency;
            long sumBgra32 = 0;
            long sumInt32 = 0;

            for (xOff = -mXRange; xOff <= mXRange; xOff++)
            {
                for (yOff = -mYRange; yOff <= mYRange; yOff++)
                {
                    long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                    Bgra32NCC = nqNccBgra32.NCC(imageLive, xStart + xOff, yStart + yOff, imageTemplate, xStart, yStart, mXWindow, mYWindow);
                    long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
                    sumBgra32 += (t2 - t1);
                }
            }

            long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
            SetupLiveImage(imageLive, xStart, yStart);
            long t4 = System.Diagnostics.Stopwatch.GetTimestamp();
            sumInt32 += (t4 - t3);

            for (xOff = -mXRange; xOff <= mXRange; xOff++)
            {
                for (yOff = -mYRange; yOff <= mYRange; yOff++)
                {
                    long t5 = System.Diagnostics.Stopwatch.GetTimestamp();
                    CalculateLiveCorrelationSums(xOff, yOff, out fastLiveSumTable32, out fastLiveSumSqTable32, out fastSumCorrI16);
                    fastNCC = CalculateNCC(mXWindow, mYWindow, fastLiveSumTable32, fastLiveSumSqTable32, mFastTemplateSum, mFastTemplateSumSq, fastSumCorrI16);
                    long t6 = System.Diagnostics.Stopwatch.GetTimestamp();
                    sumInt32 += (t6 - t5);
                }
            }


            double profiling1 = sumBgra32 * 1000 / p;
            double profiling2 = sumInt32 * 1000 / p;
        }

        /// <summary>
        /// Like FullValidateProfile, but computes both NCC values at each of the 81 offsets in turn
        /// and throws as soon as they differ.
        /// </summary>
        public void FullValidateProfile2(ExclusiveNativeBuffer imageLive, int xStart, int yStart, ExclusiveNativeBuffer imageTemplate, int xOff, int yOff)
        {
            SetupTemplateImage(imageTemplate, xStart, yStart);

            int fastLiveSumTable32, fastLiveSumSqTable32, fastSumCorrI16;
            double fastNCC, Bgra32NCC;

            double p = System.Diagnostics.Stopwatch.Frequency;
            long sumBgra32 = 0;
            long sumInt32 = 0;

            long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
            SetupLiveImage(imageLive, xStart, yStart);
            long t4 = System.Diagnostics.Stopwatch.GetTimestamp();
            sumInt32 += (t4 - t3);

            for (xOff = -mXRange; xOff <= mXRange; xOff++)
            {
                for (yOff = -mYRange; yOff <= mYRange; yOff++)
                {
                    long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
                    Bgra32NCC = nqNccBgra32.NCC(imageLive, xStart + xOff, yStart + yOff, imageTemplate, xStart, yStart, mXWindow, mYWindow);
                    long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
                    sumBgra32 += (t2 - t1);

                    long t5 = System.Diagnostics.Stopwatch.GetTimestamp();
                    CalculateLiveCorrelationSums(xOff, yOff, out fastLiveSumTable32, out fastLiveSumSqTable32, out fastSumCorrI16);
                    fastNCC = CalculateNCC(mXWindow, mYWindow, fastLiveSumTable32, fastLiveSumSqTable32, mFastTemplateSum, mFastTemplateSumSq, fastSumCorrI16);
                    long t6 = System.Diagnostics.Stopwatch.GetTimestamp();
                    sumInt32 += (t6 - t5);

                    if (fastNCC != Bgra32NCC)
                        throw new Exception("fastNCC <> Bgra32NCC");

                }
            }


            double profiling1 = sumBgra32 * 1000 / p;
            double profiling2 = sumInt32 * 1000 / p;
        }
        #endregion
    }
}
