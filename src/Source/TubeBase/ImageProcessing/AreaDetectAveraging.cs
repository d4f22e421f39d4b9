/*
 * Finds the horizontal edge with the strongest brightness change in an image, then scores how
 * closely another image shows the same edge. Initialize fixes the margins and cell size and sizes
 * the sum arrays. Execute lays a grid of cells over the area inside the margins and sums each
 * cell's pixels. It then picks the cell whose sum differs most from the cell directly above it,
 * and stores this as Result. CheckSimilarity and OptimizeXPosition read Result and the stored
 * sums, so Execute must run before them.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class AreaDetectAveraging : ImageTask
    {
        /// <summary>
        /// Cell size in pixels; Initialize replaces this default, and Execute, CheckSimilarity and
        /// OptimizeXPosition all use it.
        /// </summary>
        private Size gridElementSize = new Size(20, 20);
        private int marginLeft;
        private int marginTop;
        private int marginRight;
        private int marginBottom;
        /// <summary>
        /// Width and height inside the margins, set by Initialize; the grid covers only whole cells
        /// of this area.
        /// </summary>
        private int effectiveWidth;
        private int effectiveHeight;
        private int numGridElementsX;
        private int numGridElementsY;

        /// <summary>
        /// Per-cell pixel sums, indexed [column, row]. Execute fills them, and CheckSimilarity and
        /// GetDifferenceOfSums read them. Only the array matching the image format is filled.
        /// </summary>
        public int[,] SumsGray { get; set; }
        /// <summary>
        /// Like SumsGray, but the third index holds one sum per colour channel: 0 for bits 16–23, 1
        /// for bits 8–15 and 2 for bits 0–7 of each 32-bit pixel.
        /// </summary>
        public int[,,] SumsRGB { get; set; }
        public AveragingResult Result { get; private set; }

        public bool DoOptimizeXPosition { get; set; }
        public int SearchWidthForXPositionImprovement { get; set; }
        public double AllowedQualityLossPercentage { get; set; }

        public class AveragingResult
        {
            /// <summary>
            /// Largest absolute difference between a cell's sum and the sum of the cell above it.
            /// In colour images this uses the single strongest channel.
            /// </summary>
            public int MaximumDifferenceAbsolute { get; set; }
            /// <summary>
            /// Lower cell of the chosen vertical pair. The row is always at least 1, because row 0
            /// has no cell above it.
            /// </summary>
            public Point BestGridElement { get; set; }
            public Rectangle BestMatchingArea { get; set; }
            public Point GridOffset { get; set; }
            /// <summary>
            /// Channel that gave the maximum difference, or -1 for grey images; GetDifferenceOfSums
            /// treats -1 as grey.
            /// </summary>
            public int ColorIndex { get; set; } = -1;
        }

        /// <summary>
        /// Covers the best cell and the cell above it. Example: cells of 20x20, offset (5,3) and
        /// best (2,4) give the rectangle x=45, y=63, 20 wide and 40 high.
        /// </summary>
        private static Rectangle CalculateBestMatchRectangle(Point best, Size gridSize, Point gridOffset)
        {
            return new Rectangle(best.X * gridSize.Width + gridOffset.X,
                (best.Y - 1) * gridSize.Height + gridOffset.Y,
                gridSize.Width, gridSize.Height * 2);
        }
        
        /// <summary>
        /// Call Initialize first, because the grid counts and margins come from it. The grey/colour
        /// choice here depends only on stride, not on the flag given to Initialize.
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            var result = new AveragingResult();
            
            var gridElementSizeX = gridElementSize.Width;
            var gridElementSizeY = gridElementSize.Height;
            // An 8-bit image has a stride at most a few padding bytes wider than its width. A
            // 32-bit image has a stride of about four times the width, so the gap is far larger.
            bool isGrey = (stride - width) < 4;

            // Centres the grid in the leftover space. C# evaluates % before /, so an effective
            // width of 105 with 20-pixel cells leaves 5, and 5/2 gives 2 pixels of extra offset.
            var offsetX = marginLeft + effectiveWidth % gridElementSizeX / 2;
            var offsetY = marginTop + effectiveHeight % gridElementSizeY / 2;
            result.GridOffset = new Point(offsetX, offsetY);

            // For grey images the offset is counted in bytes along stride. For colour images it is
            // counted in 32-bit pixels along width, which assumes rows carry no padding.
            var offset = offsetX + offsetY * (isGrey ? stride : width);
            if (isGrey)
            {
                // Default pair used when no cell pair differs at all.
                result.BestGridElement = new Point(0, 1);
                
                if (SumsGray == null)
                {
                    SumsGray = new int[numGridElementsX, numGridElementsY];
                }
                else
                {
                    // The sums are added to with +=, so arrays kept from an earlier run must be
                    // zeroed first.
                    Array.Clear(SumsGray, 0, SumsGray.Length);
                }

                for (int y = 0; y < numGridElementsY; y++)
                {
                    for (int x = 0; x < numGridElementsX; x++)
                    {
                        var wStart = (byte*)sourceImagePointer + offset + y * gridElementSizeY * stride + x * gridElementSizeX;
                        var wPtr = wStart;

                        for (int yy = 0; yy < gridElementSizeY; yy++)
                        {
                            for (var xx = 0; xx < gridElementSizeX; xx++)
                            {
                                SumsGray[x, y] += *wPtr;
                                wPtr++;
                            }
                            // Jumps to the start of the cell's next pixel row, skipping the rest
                            // of the image row.
                            wPtr = wStart + (yy + 1) * stride;
                        }

                        // Row 0 is only summed. Because rows are processed top to bottom, each
                        // comparison uses the sum of the cell above, which is already complete.
                        if (y > 0)
                        {
                            var difference = Math.Abs(SumsGray[x, y] - SumsGray[x, y - 1]);
                            if (difference > result.MaximumDifferenceAbsolute)
                            {
                                result.MaximumDifferenceAbsolute = difference;
                                result.BestGridElement = new Point(x, y);
                            }
                        }
                    }
                }

            }
            else
            {
                result.ColorIndex = 0;
                result.BestGridElement = new Point(0, 1);

                if (SumsRGB == null)
                {
                    SumsRGB = new int[numGridElementsX, numGridElementsY, 3];
                }
                else
                {
                    Array.Clear(SumsRGB, 0, SumsRGB.Length);
                }

                for (int y = 0; y < numGridElementsY; y++)
                {
                    for (int x = 0; x < numGridElementsX; x++)
                    {
                        // The int* cast makes the offset count whole pixels; the uint* cast lets
                        // the channel shifts work on unsigned values.
                        var wStart = (uint*)((int*)sourceImagePointer + offset + y * gridElementSizeY * width + x * gridElementSizeX);
                        var wPtr = wStart;

                        for (int yy = 0; yy < gridElementSizeY; yy++)
                        {
                            for (var xx = 0; xx < gridElementSizeX; xx++)
                            {
                                SumsRGB[x, y, 0] += (byte)(*wPtr >> 16);
                                SumsRGB[x, y, 1] += (byte)(*wPtr >> 8);
                                SumsRGB[x, y, 2] += (byte)(*wPtr >> 0);

                                wPtr++;
                            }
                            wPtr = wStart + (yy + 1) * width;
                        }

                        if (y > 0)
                        {
                            var channelIndex = 0;
                            var difference = 0;
                            // Chooses the channel with the largest absolute vertical change for
                            // this cell. On a tie the lower channel index wins, because the test
                            // is a strict >.
                            for (var i = 0; i < 3; i++)
                            {
                                var channelDifference = Math.Abs(GetDifferenceOfSums(x, y, i));
                                if (channelDifference > difference)
                                {
                                    difference = channelDifference;
                                    channelIndex = i;
                                }
                            }

                            if (difference > result.MaximumDifferenceAbsolute)
                            {
                                result.MaximumDifferenceAbsolute = difference;
                                result.BestGridElement = new Point(x, y);
                                result.ColorIndex = channelIndex;
                            }
                        }
                    }
                }
            }
            // BestMatchingArea is derived from BestGridElement, so it has to be computed after the
            // search has finished.
            result.BestMatchingArea = CalculateBestMatchRectangle(result.BestGridElement, gridElementSize, result.GridOffset);

            Result = result;

            if (DoOptimizeXPosition)
            {
                // This may move the best cell sideways within the same row and recompute the area.
                OptimizeXPosition(SearchWidthForXPositionImprovement, AllowedQualityLossPercentage);
            }
        }

        /// <summary>
        /// Sums the cells of the stored best column in another image of the same layout. It adds up
        /// the absolute sum changes between vertically neighbouring cells and compares that total
        /// with the same total taken from the stored sums. Returns NaN when Execute has not run.
        /// </summary>
        public unsafe double CheckSimilarity(IntPtr imageComparePointer, int stride, int width, int height, int numberOfLinesToUse)
        {
            if (Result == null)
                return double.NaN;

            AveragingResult result = Result;
            Size gridElementSize = this.gridElementSize;
            var gridElementSizeX = gridElementSize.Width;
            var gridElementSizeY = gridElementSize.Height;
            var isGrey = (stride - width) < 4;

            var offset = result.GridOffset.X + result.GridOffset.Y * (isGrey ? stride : width);

            double difference1 = 0, difference2 = 0;
            var lastGray = 0;
            var gridElementsCount = gridElementSizeX * gridElementSizeY;

            var start = 0;
            var end = numGridElementsY;
            // When enough lines are requested, only numberOfLinesToUse/cellHeight rows around the
            // middle are used. Example: 20 rows, 20-pixel cells and 100 lines give 5 rows, start 7
            // and end 12.
            if (numberOfLinesToUse > gridElementSizeY * 2)
            {
                var numberOfLineCheck = numberOfLinesToUse / gridElementSizeY;
                start = (numGridElementsY - numberOfLineCheck) / 2;
                end = start + numberOfLineCheck;
            }

            if (isGrey)
            {
                for (var y = start; y < end; y++)
                {
                    var x = result.BestGridElement.X;
                    var wStart = (byte*)imageComparePointer + offset + y * gridElementSizeY * stride + x * gridElementSizeX;
                    var wPtr = wStart;

                    int sum = 0;
                    for (var yy = 0; yy < gridElementSizeY; yy++)
                    {
                        for (var xx = 0; xx < gridElementSizeX; xx++)
                        {
                            sum += *wPtr;
                            wPtr++;
                        }
                        wPtr = wStart + (yy + 1) * stride;
                    }

                    // The first row in the range only sets lastGray, because it has no earlier row
                    // inside the range to compare with.
                    if (y > start)
                    {
                        difference1 += Math.Abs(sum - lastGray);
                        difference2 += Math.Abs(SumsGray[x, y] - SumsGray[x, y - 1]);
                    }

                    lastGray = sum;
                }
            }
            else
            {
                for (var y = start; y < end; y++)
                {
                    var x = result.BestGridElement.X;
                    var wStart = (uint*)((int*)imageComparePointer + offset + y * gridElementSizeY * width + x * gridElementSizeX);
                    var wPtr = wStart;

                    int sumR = 0, sumG = 0, sumB = 0;
                    for (var yy = 0; yy < gridElementSizeY; yy++)
                    {
                        for (var xx = 0; xx < gridElementSizeX; xx++)
                        {
                            sumR += (byte)(*wPtr >> 16);
                            sumG += (byte)(*wPtr >> 8);
                            sumB += (byte)(*wPtr >> 0);

                            wPtr++;
                        }
                        wPtr = wStart + (yy + 1) * width;
                    }

                    if (y > start)
                    {
                        // The compared image uses the total of all three channels per cell, while
                        // the stored side sums each channel's change separately.
                        difference1 += Math.Abs((sumR + sumG + sumB) - lastGray);

                        difference2 += Math.Abs(SumsRGB[x, y, 0] - SumsRGB[x, y - 1, 0]);
                        difference2 += Math.Abs(SumsRGB[x, y, 1] - SumsRGB[x, y - 1, 1]);
                        difference2 += Math.Abs(SumsRGB[x, y, 2] - SumsRGB[x, y - 1, 2]);
                    }
                    lastGray = (sumR + sumG + sumB);
                }
            }
            var imageRgbPixelsCount = gridElementsCount * 3;
            var imageGrayPixelsCount = gridElementsCount;
            // Both totals are divided by this same value, so it cancels in the ratio below.
            var maxDifferenceDiff = (isGrey ? imageGrayPixelsCount : imageRgbPixelsCount) * numGridElementsY * 255d;
            var diffDiffCurrent = (difference2 / maxDifferenceDiff);
            var diffDiffComparTmpl = (difference1 / maxDifferenceDiff);

            // Gives 1 when both totals are equal and falls as their ratio moves away from 1. For
            // example, totals of 800 and 1000 give 0.8. If difference1 is zero, double division
            // yields infinity or NaN.
            return 1 - Math.Abs(1 - diffDiffCurrent / diffDiffComparTmpl);
        }

        /// <summary>
        /// Widens the choice along the best row. It walks left and right from the best cell while
        /// neighbouring cells keep a similar difference, then moves to the middle of that run.
        /// </summary>
        public void OptimizeXPosition(int searchWidthInPixel, double allowedQualityLossPercentage)
        {
            if (Result == null)
                return;

            int x1, x2;
            var xBest = numGridElementsX - 1;
            // Converts the pixel search width to cells, less one. For example, 100 pixels with
            // 20-pixel cells gives 4 cells on each side, clamped to the grid edges.
            var sampleSearchWidth = searchWidthInPixel / gridElementSize.Width - 1;

            var min = Math.Max(Result.BestGridElement.X - sampleSearchWidth, 0);
            var max = Math.Min(Result.BestGridElement.X + sampleSearchWidth, xBest);

            Point best = Result.BestGridElement;
            var differenceBest = GetDifferenceOfSums(best.X, best.Y, Result.ColorIndex);

            // search to the left
            x1 = best.X - 1;
            for (; x1 >= min; x1--)
            {
                var differenceCurrent = GetDifferenceOfSums(x1, best.Y, Result.ColorIndex);
                if (!IsValidDifference(differenceBest, differenceCurrent, allowedQualityLossPercentage))
                {
                    // Steps back to the last cell that passed.
                    x1++;
                    break;
                }
            }

            // search to the right
            x2 = best.X + 1;
            for (; x2 <= max; x2++)
            {
                var differenceCurrent = GetDifferenceOfSums(x2, best.Y, Result.ColorIndex);
                if (!IsValidDifference(differenceBest, differenceCurrent, allowedQualityLossPercentage))
                {
                    x2--;
                    break;
                }
            }

            // Runs narrower than 4 cells keep the original best cell.
            if (x2 - x1 < 4)
                return;

            // Midpoint of the accepted run; for example, x1=3 and x2=9 give column 6.
            Result.BestGridElement = new Point(x1 + (x2 - x1) / 2, Result.BestGridElement.Y);
            Result.BestMatchingArea = CalculateBestMatchRectangle(Result.BestGridElement, gridElementSize, Result.GridOffset);
        }

        /// <summary>
        /// Rejects a cell whose difference is zero or has the opposite sign. Otherwise it accepts
        /// the cell when |best|/|current| − 1 does not exceed the allowance, which is a fraction:
        /// best 1000 and current 800 give 0.25.
        /// </summary>
        private bool IsValidDifference(int diffBest, int diffCurrent, double allowedQualityLossPercentage)
        {
            if (diffBest > 0 && diffCurrent < 0 ||
                diffBest < 0 && diffCurrent > 0 ||
                diffCurrent == 0)
            {
                return false;
            }

            return ((double)(Math.Abs(diffBest)) / (double)Math.Abs(diffCurrent) - 1) <= allowedQualityLossPercentage;
        }

        /// <summary>
        /// yIndex must be at least 1. A colorIndex of -1 reads the grey sums, and any other value
        /// selects a channel of SumsRGB.
        /// </summary>
        private int GetDifferenceOfSums(int xIndex, int yIndex, int colorIndex)
        {
            var isGrey = colorIndex == -1;
            if (isGrey)
            {
                return SumsGray[xIndex, yIndex] - SumsGray[xIndex, yIndex - 1];
            }
            return SumsRGB[xIndex, yIndex, colorIndex] - SumsRGB[xIndex, yIndex - 1, colorIndex];
        }

        /// <summary>
        /// Cell counts round down, so partial cells at the right and bottom edges are left out.
        /// Only the array for the given format is allocated; Execute allocates the other one if it
        /// needs it.
        /// </summary>
        public void Initialize(int marginLeft, int marginTop, int marginRight, int marginBottom, Size gridElementSize, int imageWidth, int imageHeight, bool isGrayImage)
        {
            this.gridElementSize = gridElementSize;
            this.marginLeft = marginLeft;
            this.marginTop = marginTop;
            this.marginRight = marginRight;
            this.marginBottom = marginBottom;
            effectiveWidth = imageWidth - (marginLeft + marginRight);
            effectiveHeight = imageHeight - (marginTop + marginBottom);
            numGridElementsX = effectiveWidth / gridElementSize.Width;
            numGridElementsY = effectiveHeight / gridElementSize.Height;

            if (isGrayImage)
            {
                SumsGray = new int[numGridElementsX, numGridElementsY];
            }
            else
            {
                SumsRGB = new int[numGridElementsX, numGridElementsY, 3];
            }
        }
    }
}
