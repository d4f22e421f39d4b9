/*
 * Computes grid-cell color statistics for speed inspection of tube images held in native buffers
 * whose int pixels pack one channel per byte. Live images are reduced to per-cell channel sums, a
 * reference image to lower and upper tolerance bands, and the live frame is registered against
 * reference histograms by the smallest sum of absolute differences. The defect map compares live
 * sums with the bands inside lanes taken from a zone map, and takes its extent from the RowsInUse
 * and ColumnsInUse that the live-average and min/max methods write. Several methods check
 * IsLocked, Lock their buffers, work through MemoryPtr and Unlock at the end. Shared values such
 * as DynRepeatHeight, DynBestMatchX and the inspection mode come from GD.
 */
namespace TubeBase
{
    using Native;
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using TubeContracts.Enums;
    using TubeSpeedBaseAlgorithms;

    /// <summary>
    /// Stateless static helpers: every result goes into caller-supplied buffers or arrays, or is
    /// returned, and the only outside state is read from or pushed to GD.
    /// </summary>
    public static class nqCalc
    {
        #region CalculateLiveAverageChannels - 2.6ms
        /// <summary>
        /// Splits the RGB tuple into its three channel buffers and forwards to the overload below,
        /// which does all the work.
        /// </summary>
        public static void CalculateLiveAverageChannels(int aRegX, int aRegY,
            ExclusiveNativeBuffer aInBuffer,
            ExclusiveNativeBufferRGBTuple aOutLiveAverageBuffer,
            int aGridSizeX, int aGridSizeY)
        {
            CalculateLiveAverageChannels(aRegX, aRegY, aInBuffer,
                aOutLiveAverageBuffer.R, aOutLiveAverageBuffer.G, aOutLiveAverageBuffer.B,
                aGridSizeX, aGridSizeY);
        }

        /// <summary>
        /// Sums each aGridSizeX by aGridSizeY block of the live image, one channel at a time, into
        /// one cell of each output buffer, so a cell holds a sum, not a mean. With 8 by 8 cells a
        /// cell can reach 255 * 64 = 16320. Columns are shifted by aRegX, and rows are read through
        /// the input's circular row mask starting at TopLine.
        /// </summary>
        public static void CalculateLiveAverageChannels(int aRegX, int aRegY,
            ExclusiveNativeBuffer aInBuffer,
            ExclusiveNativeBuffer aOutLiveAverageRedBuffer,
            ExclusiveNativeBuffer aOutLiveAverageGreenBuffer,
            ExclusiveNativeBuffer aOutLiveAverageBlueBuffer,
            int aGridSizeX, int aGridSizeY)
        {
            aRegY = 0;

            // All four buffers are checked before any is locked, so a throw here leaves none of
            // them locked by this call.
            if (aInBuffer.IsLocked)
                throw new Exception("aBuffer is locked in CalculateLiveAverage()");

            if (aOutLiveAverageRedBuffer.IsLocked)
                throw new Exception("LiveAverageRedBuffer is locked in CalculateLiveAverage()");

            if (aOutLiveAverageGreenBuffer.IsLocked)
                throw new Exception("LiveAverageGreenBuffer is locked in CalculateLiveAverage()");

            if (aOutLiveAverageBlueBuffer.IsLocked)
                throw new Exception("LiveAverageBlueBuffer is locked in CalculateLiveAverage()");

            aInBuffer.Lock();
            aOutLiveAverageRedBuffer.Lock();
            aOutLiveAverageGreenBuffer.Lock();
            aOutLiveAverageBlueBuffer.Lock();

            // Width is used as the row stride of the input, and RowsInUse limits how many rows are
            // averaged.
            int actColCnt = aInBuffer.Width;
            int actRowCnt = aInBuffer.RowsInUse;
            // The output Width serves as the stride of all three outputs, so the three channel
            // buffers must have the same width.
            int liveAvgCols = aOutLiveAverageRedBuffer.Width;

            int iRow;
            int outCol = 0;
            int outRow = 0;

            IntPtr pLiveImage = aInBuffer.MemoryPtr;
            IntPtr pRAvgResults = aOutLiveAverageRedBuffer.MemoryPtr;
            IntPtr pGAvgResults = aOutLiveAverageGreenBuffer.MemoryPtr;
            IntPtr pBAvgResults = aOutLiveAverageBlueBuffer.MemoryPtr;

            unsafe
            {
                int* pPixels = (int*)pLiveImage.ToPointer();
                int* RavgResults = (int*)pRAvgResults.ToPointer();
                int* GavgResults = (int*)pGAvgResults.ToPointer();
                int* BavgResults = (int*)pBAvgResults.ToPointer();

                // Rows are read as (row + TopLine) & mask. This wraps like a modulo only when the
                // buffer's row count is a power of two and the mask is that count minus one.
                int mask = (int)aInBuffer.CircularRowsMask;
                int topLine = aInBuffer.TopLine;

                outRow = 0;
                // The strict bound leaves out the last block even when it would fit exactly. With
                // 1024 columns and a grid of 8, iCol runs 0, 8, ..., 1008, giving 127 cells, and
                // rows are counted the same way from RowsInUse.
                for (iRow = 0; iRow < actRowCnt - aGridSizeY; iRow += aGridSizeY)
                {
                    outCol = 0;

                    for (int iCol = 0; iCol < actColCnt - aGridSizeX; iCol += aGridSizeX)
                    {
                        // Shifting by aRegX lines the live image up with the reference
                        // horizontally, while the output cell index stays unshifted.
                        int col = iCol + aRegX;

                        int actPixel;

                        int totalR = 0;
                        int totalG = 0;
                        int totalB = 0;

                        // A block whose shifted column falls outside 0 to Width - grid is not
                        // read, and its cell is written with all three sums at zero.
                        if ((col >= 0) && (col < actColCnt - aGridSizeX))
                        {
                            for (int gridY = 0; gridY < aGridSizeY; gridY++)
                                for (int gridX = 0; gridX < aGridSizeX; gridX++)
                                {
                                    actPixel = pPixels[((iRow + gridY + topLine) & mask) * actColCnt + col + gridX];

                                    // Byte 0 is masked as red, byte 1 as green and byte 2 as blue;
                                    // byte 3 is ignored.
                                    totalR += ((actPixel) & 255);
                                    totalG += ((actPixel >> 8) & 255);
                                    totalB += ((actPixel >> 16) & 255);
                                }
                        }

                        RavgResults[outRow * liveAvgCols + outCol] = totalB;
                        GavgResults[outRow * liveAvgCols + outCol] = totalG;
                        BavgResults[outRow * liveAvgCols + outCol] = totalR;

                        outCol++;
                    }

                    outRow++;
                }
            }

            // outCol holds the cell count of the last row processed. When the input has too few
            // rows for one block, both counts stay 0.
            aOutLiveAverageRedBuffer.ColumnsInUse = outCol;
            aOutLiveAverageRedBuffer.RowsInUse = outRow;
            aOutLiveAverageGreenBuffer.ColumnsInUse = outCol;
            aOutLiveAverageGreenBuffer.RowsInUse = outRow;
            aOutLiveAverageBlueBuffer.ColumnsInUse = outCol;
            aOutLiveAverageBlueBuffer.RowsInUse = outRow;

            aInBuffer.Unlock();
            aOutLiveAverageRedBuffer.Unlock();
            aOutLiveAverageGreenBuffer.Unlock();
            aOutLiveAverageBlueBuffer.Unlock();
        }
        #endregion

        #region CalculateHistogram - 9ms
        /// <summary>
        /// Builds the reference histograms used for registration. Each X entry is the sum over all
        /// three masked channels down one column across two repeat heights. Each Y entry is the
        /// same sum along one row across RepeatsInReferenceImage repeat heights. aHistogramRefXData
        /// needs aHistogramW entries, and aHistogramRefYData needs RepeatsInReferenceImage *
        /// aCameraRepeatHeight entries.
        /// </summary>
        public static unsafe void CalculateHistogramOnReference(
            ExclusiveNativeBuffer aBuffer,
            int aHistogramX,
            int aHistogramW,
            int aCameraRepeatHeight,
            int aHistogramColorMask,
            int[] aHistogramRefXData,
            int[] aHistogramRefYData,
            int aGridSizeY)
        {
            if (aBuffer.IsLocked)
                throw new Exception("aBuffer is locked in CalculateHistogramOnReference()");

            aBuffer.Lock();

            int* pPixels = (int*)aBuffer.MemoryPtr.ToPointer();

            for (int col = 0; col < aHistogramW; col++)
            {
                int columnSum = 0;

                for (int row = 0; row < 2 * aCameraRepeatHeight; row++)
                {
                    // Rows start aGridSizeY lines down and columns start at aHistogramX. Rows are
                    // addressed directly from the top of the buffer with no circular mask, so the
                    // buffer must hold 2 * aCameraRepeatHeight + aGridSizeY rows.
                    int actPixel = pPixels[(row + aGridSizeY) * aBuffer.Width + col + aHistogramX];

                    // The mask is applied after each shift, so with 255 every term is a full
                    // channel byte, and a smaller mask keeps only its set bits of each channel.
                    int red = actPixel & aHistogramColorMask;
                    int green = (actPixel >> 8) & aHistogramColorMask;
                    int blue = (actPixel >> 16) & aHistogramColorMask;

                    columnSum = columnSum + blue + green + red;
                }

                aHistogramRefXData[col] = columnSum;
            }

            // This loop reads more rows than the X loop whenever RepeatsInReferenceImage exceeds
            // 2, so the buffer must be tall enough for the Y range.
            for (int row = 0; row < GD.SystemSettings.RepeatsInReferenceImage * aCameraRepeatHeight; row++)
            {
                int rowSum = 0;

                for (int col = 0; col < aHistogramW; col++)
                {
                    int actPixel = pPixels[(row + aGridSizeY) * aBuffer.Width + col + aHistogramX];

                    int red = actPixel & aHistogramColorMask;
                    int green = (actPixel >> 8) & aHistogramColorMask;
                    int blue = (actPixel >> 16) & aHistogramColorMask;

                    rowSum = rowSum + blue + green + red;
                }

                aHistogramRefYData[row] = rowSum;
            }

            aBuffer.Unlock();
        }

        /// <summary>
        /// Returns the index of the smallest value in [from, to) and gives that value through
        /// YMinimumSAD_Peak. Ties keep the first index. For values {9, 4, 4, 7} over 0 to 4 it
        /// returns 1 with 4. An empty range returns 0 and long.MaxValue.
        /// </summary>
        public static int FindPeakY(long[] aEnergyDensityYSAD, int from, int to, out long YMinimumSAD_Peak)
        {
            YMinimumSAD_Peak = long.MaxValue;
            int YSAD_Pos = 0;

            for (int i = from; i < to; i++)
            {
                if (YMinimumSAD_Peak > aEnergyDensityYSAD[i])
                {
                    YMinimumSAD_Peak = aEnergyDensityYSAD[i];
                    YSAD_Pos = i;
                }
            }

            return YSAD_Pos;
        }

        /// <summary>
        /// Registers the live snapshot against the reference histograms. First it takes the
        /// horizontal shift with the lowest X SAD, then it builds a Y histogram at that shift and
        /// takes the lowest Y SAD within a search window. The window is narrow and centred near
        /// zero once a good registration exists, and wider, with MayBeWrong set, before that. A Y
        /// offset close to a full repeat is folded back by one repeat.
        /// </summary>
        public static sRegistration CalculateHistogramForSnapshootLong4(
            bool aFirstGoodRegistrationFound,
            ExclusiveNativeSnapshootBuffer aBuffer,
            int aHistogramX,
            int aHistogramW,
            int aCameraRepeatHeight,
            int aHistogramColorMask,
            int aWebMovementXMax,
            double aHeightTolerance,
            int[] aHistogramActXData,
            int[] aHistogramRefXData,
            int[] aHistogramActYData,
            int[] aHistogramRefYData,
            long[] aEnergyDensityXSAD,
            long[] aEnergyDensityYSAD,
            int aGridSizeY)
        {
            bool MayBeWrong = false;
            // The measured average repeat height is rounded half away from zero, so 200.5 becomes
            // 201. All Y window sizes below are derived from it rather than from
            // aCameraRepeatHeight.
            int useRepeatHeight = (int)(Math.Round(GD.Production.DynRepeatHeight.AverageValue, MidpointRounding.AwayFromZero));

            if (aBuffer.IsLocked)
                throw new Exception("aBuffer is locked in CalculateHistogram()");

            // The live X histogram spans two repeat heights, like the reference one, and
            // aWebMovementXMax gives the horizontal search room.
            nqBaseAlgorithms.fastCalculateXHistogram(aBuffer, aHistogramX, aHistogramW, aWebMovementXMax, aGridSizeY, 2 * aCameraRepeatHeight, aHistogramActXData);

            int minSADXindex = 0;
            long minSADX = long.MaxValue;
            // There are 2 * aWebMovementXMax candidate shifts, and index aWebMovementXMax means no
            // shift. With a maximum of 20 there are indices 0 to 39, and a best index of 23 gives
            // RegX = 3 further down.
            int reverseStartIndexX = aWebMovementXMax * 2;

            nqBaseAlgorithms.fastCalculateSumOfAbsDiffFromI32ToI64(aHistogramRefXData, aHistogramActXData, reverseStartIndexX, aHistogramW, aEnergyDensityXSAD);

            for (int index = 0; index < reverseStartIndexX; ++index)
            {
                if (minSADX > aEnergyDensityXSAD[index])
                {
                    minSADX = aEnergyDensityXSAD[index];
                    minSADXindex = index;
                }
            }

            // When DynBestMatchX does not accept the new index and its SAD, the last accepted
            // index is used instead, so one bad frame keeps the previous X shift.
            if (!GD.Production.DynBestMatchX.Push(minSADXindex, minSADX))
            {
                minSADXindex = GD.Production.DynBestMatchX.LastAcceptedValue;
            }

            #region vertical registration

            int verticalRegistrationX = minSADXindex - aWebMovementXMax;
            int shiftedBackInSpeedYYMinus = 0;

            // With a repeat height of 200, histMultiplied = ceil(250) = 250,
            // useRepeatHeightMultiplied = ceil(500) = 500, and indexMultiplierY = 250 *
            // RepeatsInReferenceImage rows go into the live Y histogram.
            double HistMultiplicator = 1.25;
            int histMultiplied = (int)Math.Ceiling(useRepeatHeight * HistMultiplicator);
            double historyMultiplier = HistMultiplicator * 2;
            int useRepeatHeightMultiplied = (int)Math.Ceiling(useRepeatHeight * historyMultiplier);
            int indexMultiplierY = histMultiplied * GD.SystemSettings.RepeatsInReferenceImage;

            #region SHIFTUP
            {
                if (!aFirstGoodRegistrationFound)
                {
                    nqBaseAlgorithms.fastCalculateYHistogram(aBuffer, aHistogramX, aHistogramW, verticalRegistrationX, aGridSizeY, indexMultiplierY, aHistogramActYData);
                }
                else
                {
                    // After a good registration the buffer is shifted back by a quarter repeat (50
                    // for 200) before the histogram is built, so offsets on both sides of zero
                    // fall inside the search window. The Shift with the opposite sign further down
                    // undoes this.
                    shiftedBackInSpeedYYMinus = (int)Math.Round(useRepeatHeight * 0.25);
                    aBuffer.Shift(-shiftedBackInSpeedYYMinus);
                    nqBaseAlgorithms.fastCalculateYHistogram(aBuffer, aHistogramX, aHistogramW, verticalRegistrationX, aGridSizeY, indexMultiplierY, aHistogramActYData);
                }
            }
            #endregion

            long YSAD_Peak;
            int registrationY;

            try
            {
                // The argument order matches the X call above: the number of candidate offsets
                // (500 for a repeat of 200), then the window length (250).
                nqBaseAlgorithms.fastCalculateSumOfAbsDiffFromI32ToI64(aHistogramRefYData, aHistogramActYData, useRepeatHeightMultiplied, histMultiplied, aEnergyDensityYSAD);
            }

            catch (IndexOutOfRangeException ex)
            {
                nqLog.LogException(ex);
                // The out-of-range error is rethrown with the array lengths and the repeat height
                // added, so a mismatch in sizes can be read from the log.
                throw new Exception(ex.Message + String.Format("\r\naHistogramRefYData {0}\r\naHistogramActYData{1}\r\n,useRepeatHeight {2}\r\n,useRepeatHeight * 4 {3}\r\n,aEnergyDensityYSAD {4}", aHistogramRefYData.Length, aHistogramActYData.Length, useRepeatHeight, useRepeatHeight * 4, aEnergyDensityYSAD.Length), ex);
            }

            if (aFirstGoodRegistrationFound)
            {
                // This restores the buffer position changed by the quarter-repeat Shift above.
                aBuffer.Shift(shiftedBackInSpeedYYMinus);

                // Only the first half repeat is searched. For a repeat of 200 that is indices 0 to
                // 99, and subtracting the shift of 50 gives registrationY in -50 to 49.
                int peakSearchEnd = (int)Math.Round(useRepeatHeight * 0.5);
                registrationY = FindPeakY(aEnergyDensityYSAD, 0, peakSearchEnd, out YSAD_Peak);

                registrationY -= shiftedBackInSpeedYYMinus;
            }

            else
            {
                // Without an earlier good registration, a full 1.1 repeats (0 to 219 for 200) are
                // searched and the result is marked as possibly wrong.
                MayBeWrong = true;

                int peakSearchEnd = (int)(Math.Round(useRepeatHeight * 1.1));
                registrationY = FindPeakY(aEnergyDensityYSAD, 0, peakSearchEnd, out YSAD_Peak);
            }

            int position = Math.Abs(registrationY);
            // Offsets of at least 0.9 repeats are treated as the next repeat. With a repeat of
            // 200, 190 becomes 190 - 200 = -10 with the sign kept, so the match moves to the
            // nearer repeat.
            if (Math.Abs(registrationY) >= useRepeatHeight * 0.9)
            {
                int signDiff = Math.Sign(registrationY);
                position -= useRepeatHeight;
                registrationY = signDiff * position;
            }
            #endregion

            return new sRegistration
            {
                RegX = verticalRegistrationX,
                RegY = registrationY,
                MayBeWrong = MayBeWrong,
            };
        }
        #endregion

        #region CalculateMinMaxOnCurrentBuffer - 9.9ms
        /// <summary>
        /// Builds per-cell lower and upper tolerance bands from the reference buffer with the same
        /// cell grid as the live average. Each band is the cell's channel sum scaled by (1 minus or
        /// plus a color tolerance), then lowered or raised by a light offset. The offset is
        /// tolerance * 255, times the cell area when aUniformLightToleranceScale is set, otherwise
        /// times 1.
        /// </summary>
        public static unsafe void CalculateMinMaxOnCurrentBufferChannels(
            ExclusiveNativeBuffer aBuffer,
            ExclusiveNativeBufferGrRGBTuple aMinReferenceBuffer,
            ExclusiveNativeBufferGrRGBTuple aMaxReferenceBuffer,
            int aGridSizeX,
            int aGridSizeY,
            double aLightToleranceRed,
            double aLightToleranceGreen,
            double aLightToleranceBlue,
            bool aUniformLightToleranceScale,
            double aColorToleranceRed,
            double aColorToleranceGreen,
            double aColorToleranceBlue)
        {
            if (aBuffer.IsLocked)
                throw new Exception("aBuffer is locked in CalculateMinMaxOnCurrentBuffer()");

            if (aMinReferenceBuffer.IsLocked)
                throw new Exception("aMinReferenceBuffer is locked in CalculateMinMaxOnCurrentBuffer()");

            if (aMaxReferenceBuffer.IsLocked)
                throw new Exception("aMaxReferenceBuffer is locked in CalculateMinMaxOnCurrentBuffer()");

            aBuffer.Lock();
            aMinReferenceBuffer.Lock();
            aMaxReferenceBuffer.Lock();

            // With a light tolerance of 0.1 and 8 by 8 cells the offset is 0.1 * 255 * 64 = 1632
            // under uniform scaling, otherwise 25. A cell sum of 10000 with a color tolerance of
            // 0.05 then gets bands 9500 - 1632 = 7868 and 10500 + 1632 = 12132.
            double lightScale = aUniformLightToleranceScale ? aGridSizeX * aGridSizeY : 1.0;
            int actColCnt = aBuffer.Width;
            int outColCnt = aMinReferenceBuffer.R.Width;
            int blueLightOffset = (int)((((aLightToleranceBlue) * 255) * lightScale)); //Blau
            int greenLightOffset = (int)((((aLightToleranceGreen) * 255) * lightScale)); //Grün
            int redLightOffset = (int)((((aLightToleranceRed) * 255) * lightScale)); //Rot

            int col = 0;
            int resultCol = 0;
            int resultRow = 0;

            int calcRedBaseDiff;
            int calcGreenBaseDiff;
            int calcBlueBaseDiff;
            int sumG, sumR, sumB;

            // The row limit is clamped to Height - aGridSizeY so the last block's rows stay inside
            // the buffer. Reads start at row 0 with no circular mask.
            int LightLineY = aBuffer.RowsInUse;
            if (LightLineY >= aBuffer.Height - aGridSizeY)
                LightLineY = aBuffer.Height - aGridSizeY;

            IntPtr pImageICS = aBuffer.MemoryPtr;
            IntPtr pRedMinReference = aMinReferenceBuffer.R.MemoryPtr;
            IntPtr pGreenMinReference = aMinReferenceBuffer.G.MemoryPtr;
            IntPtr pBlueMinReference = aMinReferenceBuffer.B.MemoryPtr;
            IntPtr pRedMaxReference = aMaxReferenceBuffer.R.MemoryPtr;
            IntPtr pGreenMaxReference = aMaxReferenceBuffer.G.MemoryPtr;
            IntPtr pBlueMaxReference = aMaxReferenceBuffer.B.MemoryPtr;

            int* pPixels = (int*)pImageICS.ToPointer();
            int* pRedPixelMinREF = (int*)pRedMinReference.ToPointer();
            int* pGreenPixelMinREF = (int*)pGreenMinReference.ToPointer();
            int* pBluePixelMinREF = (int*)pBlueMinReference.ToPointer();
            int* pRedPixelMaxREF = (int*)pRedMaxReference.ToPointer();
            int* pGreenPixelMaxREF = (int*)pGreenMaxReference.ToPointer();
            int* pBluePixelMaxREF = (int*)pBlueMaxReference.ToPointer();


            resultRow = 0;

            // Row blocks start below the limit and may extend past RowsInUse. For 100 rows and a
            // grid of 8 this gives 13 band rows, while the live average gives 12. The defect step
            // uses the smaller of the two counts.
            for (int row = 0; row < LightLineY; row += aGridSizeY)
            {
                col = 0;
                resultCol = 0;
                // The column bound matches the live average, so for equal widths both produce the
                // same number of cells per row.
                while (col < aBuffer.Width - aGridSizeX)
                {


                    int actPixel = 0;
                    double totalR = 0;
                    double totalG = 0;
                    double totalB = 0;

                    for (int gridY = 0; gridY < aGridSizeY; gridY++)
                        for (int gridX = 0; gridX < aGridSizeX; gridX++)
                        {
                            actPixel = (pPixels[((row + gridY) * actColCnt) + col + gridX]);
                            totalR += ((actPixel) & 255);
                            totalG += ((actPixel >> 8) & 255);
                            totalB += ((actPixel >> 16) & 255);
                        }

                    int actTotalR = (int)totalR;
                    int actTotalG = (int)totalG;
                    int actTotalB = (int)totalB;
                    calcRedBaseDiff = (int)(actTotalR * (1.0 - aColorToleranceBlue));
                    calcGreenBaseDiff = (int)(actTotalG * (1.0 - aColorToleranceGreen));
                    calcBlueBaseDiff = (int)(actTotalB * (1.0 - aColorToleranceRed));

                    pRedPixelMinREF[resultRow * outColCnt + resultCol] = calcBlueBaseDiff - redLightOffset;
                    pGreenPixelMinREF[resultRow * outColCnt + resultCol] = calcGreenBaseDiff - greenLightOffset;
                    pBluePixelMinREF[resultRow * outColCnt + resultCol] = calcRedBaseDiff - blueLightOffset;

                    sumR = (int)(actTotalR * (1.0 + aColorToleranceBlue));
                    sumG = (int)(actTotalG * (1.0 + aColorToleranceGreen));
                    sumB = (int)(actTotalB * (1.0 + aColorToleranceRed));

                    pRedPixelMaxREF[resultRow * outColCnt + resultCol] = sumB + redLightOffset;
                    pGreenPixelMaxREF[resultRow * outColCnt + resultCol] = sumG + greenLightOffset;
                    pBluePixelMaxREF[resultRow * outColCnt + resultCol] = sumR + blueLightOffset;
                    col += aGridSizeX;

                    resultCol++;

                }
                resultRow++;
            }
            // The same row and column counts are set on both the min and the max tuple.
            aMinReferenceBuffer.RowsInUse = resultRow;
            aMaxReferenceBuffer.RowsInUse = resultRow;


            aMinReferenceBuffer.ColumnsInUse = resultCol;
            aMaxReferenceBuffer.ColumnsInUse = resultCol;

            aBuffer.Unlock();
            aMinReferenceBuffer.Unlock();
            aMaxReferenceBuffer.Unlock();
        }
        #endregion

        #region CalculateSkewLUT
        /// <summary>
        /// Builds a per-row, per-column offset table for skewed rows. For each row a left and a
        /// right trim width is derived from the percentages. A positive percentage trims most at
        /// row 0 and nothing at the bottom, and a negative one trims nothing at row 0 and most at
        /// the bottom. The offset changes linearly across the row from about the left trim to about
        /// the right trim.
        /// </summary>
        public static int[,] CalculateSkewLUT(int aWidth, int aHeight, int aLeftPerc, int aRightPerc)
        {
            int[,] obj = new int[aHeight, aWidth];
            var scaleLeft = aLeftPerc / 100f;
            var sizeLeft = 0;
            var scaleRight = aRightPerc / 100f;
            var sizeRight = 0;

            for (int i = 0; i < aHeight; i++)
            {
                //Breite der Zeilenkürzung
                if (scaleLeft > 0)
                {
                    // (int) truncates toward zero, so the trim grows in whole pixels. With a
                    // height of 10 and 50 percent, row 0 trims 5 and row 9 trims 0.
                    sizeLeft = Math.Abs((int)(((aHeight) - i) * scaleLeft));
                }
                else
                {
                    sizeLeft = Math.Abs((int)(i * scaleLeft));
                }

                //Breite der Zeilenkürzung
                if (scaleRight > 0)
                {
                    // The right trim is kept negative, so later sums add it in order to shorten
                    // the line.
                    sizeRight = -Math.Abs((int)(((aHeight) - i) * scaleRight));
                }
                else
                {
                    sizeRight = -Math.Abs((int)(i * scaleRight));
                }
                //Breite der Zeilenkürzung
                var LinLenScali = (aWidth - sizeLeft + sizeRight);

                for (int j = 0; j < aWidth; j++)
                {
                    // Linear interpolation over the shortened line length. With width 100, height
                    // 10 and left 50 percent, row 0 has length 95 and j = 10 gives (5.5 / 95) * -5
                    // + 5 = 4.71, truncated to 4, while j = 99 gives 0.
                    obj[i, j] = (int)(((j - sizeLeft + 0.5f) / (LinLenScali)) * (-sizeLeft + sizeRight) + sizeLeft);

                    // An offset that would reach before column 0 or past the last column is set to
                    // 0. At j = 0 the value 5 from the example above fails the first test and
                    // becomes 0.
                    if ((j - obj[i, j]) < 0)
                    {
                        obj[i, j] = 0;
                    }

                    if ((j + obj[i, j]) > aWidth - 1)
                    {
                        obj[i, j] = 0;
                    }
                }
            }

            return obj;
        }
        #endregion // CalculateSkewLUT 10ms

        #region CalculateInspectionZones
        /// <summary>
        /// Writes one zone code per grid cell. Bits 0 to 4 hold the lane number counted from 1, and
        /// bits 5 to 7 hold which of aImagesPerLane row bands the cell lies in. aLanes needs
        /// aNoOfLanes + 1 boundary entries and aLaneArea needs aNoOfLanes + 1 slots. Cells that
        /// fall in no enabled lane keep the value the Clear gave them.
        /// </summary>
        public static unsafe void CalculateInspectionZones(
            ExclusiveNativeBuffer aOutInspectionZonesBuffer,
            int[] aLaneArea,
            int aRowsInUse,
            int aColumnsInUse,
            int aImagesPerLane,
            int aNoOfLanes,
            int aGridSizeX,
            float aUserControlWindowScaleWidth,
            LANEstruc[] aLanes)
        {
            aOutInspectionZonesBuffer.Clear();

            int actLeftOffset = GD.Settings.LeftOffsetInReferenceImage;

            aOutInspectionZonesBuffer.Lock();
            int* pInspectionZoneValue = (int*)aOutInspectionZonesBuffer.MemoryPtr.ToPointer();
            int columnOffset = 0;
            int rowOffset = 0;

            // Fine inspection leaves a margin of 4 cell columns and 3 cell rows on each side.
            // Coarse inspection and the case where neither is set use no margin.
            if (GD.Production.RunCoarseInspection)
            {
                columnOffset = 0;
            }
            else if (GD.Production.RunFineInspection)
            {
                columnOffset = 4;
                rowOffset = 3;
            }

            for (int row = rowOffset; row < aRowsInUse - rowOffset; row++)
            {
                // Shift binds tighter than &, so the band index is moved to bits 5 to 7 and then
                // masked. With 120 rows and 4 images a band is 30 rows, and row 65 gives band 2,
                // coded 64. A band index of 8 or more wraps, since 256 & 224 is 0.
                int PCindex = (int)(row / ((double)aRowsInUse / (double)aImagesPerLane)) << 5 & (224);
                for (int col = columnOffset; col < aColumnsInUse - columnOffset; col++)
                {
                    for (int i = 0; i < aNoOfLanes; i++)
                    {
                        // The cell's left pixel, minus the reference image's left offset, is
                        // scaled into the same coordinates as the lane boundaries.
                        int calcPosition = (int)((double)(col * aGridSizeX - actLeftOffset) * aUserControlWindowScaleWidth);
                        // Both boundaries are inclusive and the loop goes on after a match, so a
                        // cell on a shared boundary takes the higher lane number.
                        if (calcPosition >= aLanes[i].left_pos && calcPosition <= aLanes[i + 1].left_pos && aLanes[i].enabled)
                        {
                            pInspectionZoneValue[row * aOutInspectionZonesBuffer.Width + col] = PCindex | (i + 1);
                        }
                    }
                }
            }

            aLaneArea[0] = 0;
            for (int i = 0; i < aNoOfLanes; i++)
            {
                // Slot 0 stays 0 so lane numbers from the zone codes can index this array
                // directly. Each lane's width, scaled back and rounded, is multiplied by the
                // number of rows the loop above visits. This is done for disabled lanes too.
                aLaneArea[i + 1] = (int)Math.Round((aLanes[i + 1].left_pos - aLanes[i].left_pos) / aUserControlWindowScaleWidth) * (aRowsInUse - rowOffset * 2);
            }
            aOutInspectionZonesBuffer.RowsInUse = aRowsInUse;
            aOutInspectionZonesBuffer.ColumnsInUse = aColumnsInUse;

            aOutInspectionZonesBuffer.Unlock();
        }

        /// <summary>
        /// Turns the zone map by 180 degrees through a Bitmap copy. The buffer is zeroed before the
        /// turned image is written back.
        /// </summary>
        public static void RotateInspectionZones(ExclusiveNativeBuffer inspectionZonesBuffer)
        {
            var bmp = inspectionZonesBuffer.ToBitmap();

            bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);


            inspectionZonesBuffer.Fill(0);

            inspectionZonesBuffer.FromBitmap(bmp);
        }
        #endregion  // CalculateInspectionZones 19ms

        #region CalculateDefectImage - 11.1 ms
        /// <summary>
        /// Splits the live, min and max tuples into channel buffers and forwards to the overload
        /// below.
        /// </summary>
        public static unsafe int CalculateDefectImageChannels(
            int[,] aOutInspectionResults,
            ExclusiveNativeBuffer aOutDefectBuffer,
            ExclusiveNativeBufferRGBTuple aInLiveAverageBuffer,
            ExclusiveNativeBuffer aInInspectionZonesBuffer,
            ExclusiveNativeBufferRGBTuple aInMinReferenceBuffer,
            ExclusiveNativeBufferRGBTuple aInMaxReferenceBuffer,
            int aGridSizeX,
            int aGridSizeY,
            int aSearchRadius,
            int aDefectsInRadius,
            int aYPad)
        {
            return CalculateDefectImageChannels(
                aOutInspectionResults,
                aOutDefectBuffer,
                aInLiveAverageBuffer.R,
                aInLiveAverageBuffer.G,
                aInLiveAverageBuffer.B,
                aInInspectionZonesBuffer,
                aInMinReferenceBuffer.R,
                aInMinReferenceBuffer.G,
                aInMinReferenceBuffer.B,
                aInMaxReferenceBuffer.R,
                aInMaxReferenceBuffer.G,
                aInMaxReferenceBuffer.B,
                aGridSizeX,
                aGridSizeY,
                aSearchRadius,
                aDefectsInRadius,
                aYPad);
        }

        /// <summary>
        /// Marks a cell as a defect in a channel when at least aDefectsInRadius cells of the (2r+1)
        /// by (2r+1) window around it lie outside that channel's min/max band. With radius 1 and a
        /// threshold of 3, at least 3 of the 9 cells must be out of band. Inside lanes it writes
        /// the flags as a packed pixel and counts defect cells per image band and lane. It returns
        /// the total count.
        /// </summary>
        public static unsafe int CalculateDefectImageChannels(
            int[,] aOutInspectionResults,
            ExclusiveNativeBuffer aOutDefectBuffer,
            ExclusiveNativeBuffer aInLiveAverageRedBuffer,
            ExclusiveNativeBuffer aInLiveAverageGreenBuffer,
            ExclusiveNativeBuffer aInLiveAverageBlueBuffer,
            ExclusiveNativeBuffer aInInspectionZonesBuffer,
            ExclusiveNativeBuffer aInMinReferenceRedBuffer,
            ExclusiveNativeBuffer aInMinReferenceGreenBuffer,
            ExclusiveNativeBuffer aInMinReferenceBlueBuffer,
            ExclusiveNativeBuffer aInMaxReferenceRedBuffer,
            ExclusiveNativeBuffer aInMaxReferenceGreenBuffer,
            ExclusiveNativeBuffer aInMaxReferenceBlueBuffer,
            int aGridSizeX,
            int aGridSizeY,
            int aSearchRadius,
            int aDefectsInRadius,
            int aYPad)
        {
            int laneNumber = 0;

            aInLiveAverageRedBuffer.Lock();
            aInLiveAverageGreenBuffer.Lock();
            aInLiveAverageBlueBuffer.Lock();
            aOutDefectBuffer.Lock();
            aInMinReferenceRedBuffer.Lock();
            aInMinReferenceGreenBuffer.Lock();
            aInMinReferenceBlueBuffer.Lock();
            aInMaxReferenceRedBuffer.Lock();
            aInMaxReferenceGreenBuffer.Lock();
            aInMaxReferenceBlueBuffer.Lock();
            aInInspectionZonesBuffer.Lock();

            // The extent is the smaller of the live and reference in-use counts, so a window never
            // reads cells that only one of them filled.
            int actRowCnt = aInLiveAverageRedBuffer.RowsInUse;

            if (aInMinReferenceRedBuffer.RowsInUse < actRowCnt)
                actRowCnt = aInMinReferenceRedBuffer.RowsInUse;

            int actColCnt = aInLiveAverageRedBuffer.ColumnsInUse;

            if (aInMinReferenceRedBuffer.ColumnsInUse < actColCnt)
                actColCnt = aInMinReferenceRedBuffer.ColumnsInUse;

            aOutDefectBuffer.ColumnsInUse = actColCnt;
            aOutDefectBuffer.RowsInUse = actRowCnt;

            IntPtr outputPtr = aOutDefectBuffer.MemoryPtr;
            IntPtr liveAverageRedPtr = aInLiveAverageRedBuffer.MemoryPtr;
            IntPtr liveAverageGreenPtr = aInLiveAverageGreenBuffer.MemoryPtr;
            IntPtr liveAverageBluePtr = aInLiveAverageBlueBuffer.MemoryPtr;
            IntPtr refMinRedPtr = aInMinReferenceRedBuffer.MemoryPtr;
            IntPtr refMinGreenPtr = aInMinReferenceGreenBuffer.MemoryPtr;
            IntPtr refMinBluePtr = aInMinReferenceBlueBuffer.MemoryPtr;
            IntPtr refMaxRedPtr = aInMaxReferenceRedBuffer.MemoryPtr;
            IntPtr refMaxGreenPtr = aInMaxReferenceGreenBuffer.MemoryPtr;
            IntPtr refMaxBluePtr = aInMaxReferenceBlueBuffer.MemoryPtr;
            IntPtr zoneBufferPtr = aInInspectionZonesBuffer.MemoryPtr;

            int* pLiveAverageR = (int*)liveAverageRedPtr.ToPointer();
            int* pLiveAverageG = (int*)liveAverageGreenPtr.ToPointer();
            int* pLiveAverageB = (int*)liveAverageBluePtr.ToPointer();
            int* pMinReferenceR = (int*)refMinRedPtr.ToPointer();
            int* pMinReferenceG = (int*)refMinGreenPtr.ToPointer();
            int* pMinReferenceB = (int*)refMinBluePtr.ToPointer();
            int* pMaxReferenceR = (int*)refMaxRedPtr.ToPointer();
            int* pMaxReferenceG = (int*)refMaxGreenPtr.ToPointer();
            int* pMaxReferenceB = (int*)refMaxBluePtr.ToPointer();
            int* pOutPutBuffer = (int*)outputPtr.ToPointer();
            int* pZoneBuffer = (int*)zoneBufferPtr.ToPointer();

            int defectCount = 0;
            int defectCountRed = 0;
            int defectCountGreen = 0;
            int defectCountBlue = 0;
            int PCIndex = 0;
            int liveAverageWidth = aInLiveAverageRedBuffer.Width;
            int referenceWidth = aInMinReferenceRedBuffer.Width;

            // Cells closer than the radius to an edge, plus aYPad rows at the top and bottom, are
            // skipped and left unwritten in the output. With 100 rows, radius 2 and a pad of 1,
            // rows 3 to 96 are processed.
            for (int row = aSearchRadius + aYPad; row < actRowCnt - aSearchRadius - aYPad; row++)
            {
                for (int col = aSearchRadius; col < actColCnt - aSearchRadius; col++)
                {
                    defectCountRed = 0;
                    defectCountGreen = 0;
                    defectCountBlue = 0;

                    for (int i = -aSearchRadius; i <= aSearchRadius; i++)
                    {
                        for (int j = -aSearchRadius; j <= aSearchRadius; j++)
                        {
                            // Live and reference buffers are addressed with their own Width as
                            // stride, so they may differ in width.
                            int srcPixelR = pLiveAverageR[((row + i) * liveAverageWidth) + col + j];
                            int srcPixelG = pLiveAverageG[((row + i) * liveAverageWidth) + col + j];
                            int srcPixelB = pLiveAverageB[((row + i) * liveAverageWidth) + col + j];

                            int upperR = pMaxReferenceR[((row + i) * referenceWidth) + col + j];
                            int upperG = pMaxReferenceG[((row + i) * referenceWidth) + col + j];
                            int upperB = pMaxReferenceB[((row + i) * referenceWidth) + col + j];

                            int lowerR = pMinReferenceR[((row + i) * referenceWidth) + col + j];
                            int lowerG = pMinReferenceG[((row + i) * referenceWidth) + col + j];
                            int lowerB = pMinReferenceB[((row + i) * referenceWidth) + col + j];

                            if (srcPixelR > upperR || srcPixelR < lowerR)
                            {
                                defectCountRed++;
                            }
                            if (srcPixelG > upperG || srcPixelG < lowerG)
                            {
                                defectCountGreen++;
                            }
                            if (srcPixelB > upperB || srcPixelB < lowerB)
                            {
                                defectCountBlue++;
                            }
                        }
                    }

                    // Each channel's count becomes a flag of 255 or 0 so it fills a whole byte of
                    // the output pixel.
                    if (defectCountRed >= aDefectsInRadius)
                    {
                        defectCountRed = 255;
                    }
                    else
                    {
                        defectCountRed = 0;
                    }
                    if (defectCountGreen >= aDefectsInRadius)
                    {
                        defectCountGreen = 255;
                    }
                    else
                    {
                        defectCountGreen = 0;
                    }
                    if (defectCountBlue >= aDefectsInRadius)
                    {
                        defectCountBlue = 255;
                    }
                    else
                    {
                        defectCountBlue = 0;
                    }
                    int zoneValue = pZoneBuffer[row * aInInspectionZonesBuffer.Width + col];

                    // These masks read back the band bits 5 to 7 and the lane bits 0 to 4 written
                    // by CalculateInspectionZones. aOutInspectionResults must be large enough for
                    // band indices up to 7 and the highest lane number.
                    PCIndex = (((zoneValue) & 224) >> 5);
                    laneNumber = (zoneValue & 31);

                    if (laneNumber > 0)
                    {
                        // Blue goes to byte 0, green to byte 1 and red to byte 2, so the pixel is
                        // above zero when any channel is flagged. Each flagged cell adds one to
                        // its band and lane and to the returned total, whatever the number of
                        // channels flagged.
                        int defectPixel = (defectCountBlue & 255) | ((defectCountGreen << 8) & 65280) | ((defectCountRed << 16) & 16711680);
                        pOutPutBuffer[row * aOutDefectBuffer.Width + col] = defectPixel;
                        if (defectPixel > 0)
                        {
                            aOutInspectionResults[PCIndex, laneNumber]++;
                            defectCount++;
                        }
                    }
                    else
                    {
                        // Cells outside every lane are written as 0, so they never count as
                        // defects.
                        pOutPutBuffer[row * aOutDefectBuffer.Width + col] = 0;
                    }
                }
            }

            aInLiveAverageRedBuffer.Unlock();
            aInLiveAverageGreenBuffer.Unlock();
            aInLiveAverageBlueBuffer.Unlock();
            aOutDefectBuffer.Unlock();
            aInMinReferenceRedBuffer.Unlock();
            aInMinReferenceGreenBuffer.Unlock();
            aInMinReferenceBlueBuffer.Unlock();
            aInMaxReferenceRedBuffer.Unlock();
            aInMaxReferenceGreenBuffer.Unlock();
            aInMaxReferenceBlueBuffer.Unlock();
            aInInspectionZonesBuffer.Unlock();

            return defectCount;
        }
        #endregion

        #region CalculateWhtBalLUT
        /// <summary>
        /// Fills the white-balance LUT of a camera from its white reference image (aDirectory\aFileName, the sensor seen in its own
        /// orientation; flipped here by the mirrors so the LUT is in image orientation): each cell holds the gains that bring the
        /// reference's blue, green and red to the given averages, one byte a channel in 1/64 steps (64 = 1.0), at most 255.
        /// Cells outside the reference image get 1.0.
        /// </summary>
        public static unsafe void CalculateWhtBalLUT(ExclusiveNativeBuffer aWhiteBalanceLUT, string aDirectory, string aFileName,
            int aBlueAverage, int aGreenAverage, int aRedAverage, bool aUpDownMirror, bool aLeftRightMirror)
        {
            const int one = 64;
            // The order blue, green, red follows the byte order of the loaded pixel, so c indexes
            // both the average and the channel byte.
            int[] averages = new int[] { aBlueAverage, aGreenAverage, aRedAverage };
            // Cloning to Format32bppArgb gives 4 bytes per pixel whatever the file's format. Read
            // as a little-endian uint, blue sits in the low byte.
            using (Bitmap reference = new Bitmap(System.IO.Path.Combine(aDirectory, aFileName)))
            using (Bitmap white = reference.Clone(new Rectangle(0, 0, reference.Width, reference.Height), PixelFormat.Format32bppArgb))
            {
                BitmapData data = white.LockBits(new Rectangle(0, 0, white.Width, white.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                aWhiteBalanceLUT.Lock();
                try
                {
                    uint* lut = (uint*)aWhiteBalanceLUT.MemoryPtr.ToPointer();
                    for (int y = 0; y < aWhiteBalanceLUT.Height; y++)
                    {
                        for (int x = 0; x < aWhiteBalanceLUT.Width; x++)
                        {
                            // When the LUT is larger than the image, unmirrored coordinates run
                            // past the image and mirrored ones go negative, and either case falls
                            // through to the 1.0 default.
                            int sx = aLeftRightMirror ? white.Width - 1 - x : x;
                            int sy = aUpDownMirror ? white.Height - 1 - y : y;
                            uint gains = one | one << 8 | one << 16;
                            if (sx >= 0 && sx < white.Width && sy >= 0 && sy < white.Height)
                            {
                                // Rows are reached through Stride, computed in long so large
                                // images do not overflow the byte offset.
                                uint pixel = *(uint*)((byte*)data.Scan0 + (long)sy * data.Stride + sx * 4);
                                gains = 0;
                                for (int c = 0; c < 3; c++)
                                {
                                    // A zero channel is treated as 1 to avoid dividing by zero.
                                    // With an average of 200, a value of 160 gives round(64 * 200
                                    // / 160) = 80, and a value of 40 gives 320, which is capped at
                                    // 255.
                                    int value = Math.Max(1, (int)((pixel >> (8 * c)) & 255));
                                    gains |= (uint)Math.Min(255, (int)Math.Round((double)one * averages[c] / value)) << (8 * c);
                                }
                            }
                            lut[(long)y * aWhiteBalanceLUT.Width + x] = gains;
                        }
                    }
                }
                finally
                {
                    // The finally block unlocks the LUT and the bitmap even when a pixel step
                    // throws.
                    aWhiteBalanceLUT.Unlock();
                    white.UnlockBits(data);
                }
            }
            // The in-use counts are set only after the whole table has been filled without an
            // exception.
            aWhiteBalanceLUT.ColumnsInUse = aWhiteBalanceLUT.Width;
            aWhiteBalanceLUT.RowsInUse = aWhiteBalanceLUT.Height;
        }
        #endregion

        /// <summary>
        /// The target line is the number of repeats still to go times the average repeat height,
        /// plus the lines processed minus the offset. For target 105, counter 100, height 200,
        /// 50000 processed lines and an offset of 1000 this gives 5 * 200 + 49000 = 50000. The cast
        /// truncates toward zero.
        /// </summary>
        public static long CalculateWorkflowSignalPosition_lines(double targetRepeat, long positionOffset_lines)
        {
            //Parameter involved: DynRepeatHeight, RepeatCounterTotal, ProcessedLines, positionOffsetInLines
            return (long)((targetRepeat - GD.Production.ActiveRollDefectHistory.RepeatCounterTotal) * GD.Production.DynRepeatHeight.AverageValue + (GD.Statistic.ProcessedLines - positionOffset_lines));
        }
    }
}
