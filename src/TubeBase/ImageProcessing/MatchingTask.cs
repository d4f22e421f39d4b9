namespace TubeBase.ImageProcessing
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Base for block matching of a pattern ROI over a search area. The first constructor grows the
    /// pattern area by the search range on each side, e.g. pattern (100,50,32,32), range 10 x 5,
    /// offset (0,0) gives search area (90,45,52,42).
    /// </summary>
    public abstract class MatchingTask : ImageTranslateTask
    {
        protected MatchingResult result;
        /// <summary>
        /// Candidate window origin, set by subclasses for each position tried.
        /// </summary>
        protected Point targetStartLocation;

        /// <summary>
        /// constructor to build a new instance
        /// </summary>
        /// <param name="searchWidth">
        /// defines search width in pixel on right and left
        /// </param>
        /// <param name="searchHeight">
        /// defines search height in pixel top and bottom
        /// </param>
        /// <param name="patternArea">
        /// pattern Rectangle in search image (patternOffsetInSearchImage + n x m)
        /// </param>
        /// <param name="searchImageSize">
        /// search image width x hight
        /// </param>
        /// <param name="patternOffsetInSearchImage">
        /// reference location of pattern => left minimum edge (top,left) of pattern
        /// </param>
        public MatchingTask(int searchWidth, int searchHeight, Rectangle patternArea, Size searchImageSize, Point patternOffsetInSearchImage)
            : this(
                new Rectangle(
                    patternOffsetInSearchImage.X + patternArea.Left - searchWidth,
                    patternOffsetInSearchImage.Y + patternArea.Top - searchHeight,
                    patternArea.Width+2*searchWidth,
                    patternArea.Height+2*searchHeight),
                    patternArea, searchImageSize,
                    patternOffsetInSearchImage)
        {

        }

        /// <summary>
        /// constructor to build a new instance
        /// </summary>
        /// <param name="searchArea">
        /// search area Rectangle (left, top, right, bottom) if width x height crops to image size!
        /// </param>
        /// <param name="patternArea">
        /// pattern area rectangle in search image!
        /// </param>
        /// <param name="searchImageSize">
        /// search image width x hight
        /// </param>
        /// <param name="patternImageOffset">
        /// pattern offset in pattern image
        /// </param>
        public MatchingTask(Rectangle searchArea, Rectangle patternArea, Size searchImageSize, Point patternImageOffset)
        {
            #region validate and set source start position and source size
         
            // The ROI is kept as given; only the search area is clipped to the image.
            this.Roi = patternArea;

            // crop search area to image boundaries
            this.SearchArea = Rectangle.FromLTRB(
                Math.Max(0,searchArea.Left),
                Math.Max(0,searchArea.Top),
                Math.Min(searchImageSize.Width,searchArea.Right),
                Math.Min(searchImageSize.Height,searchArea.Bottom));

            #endregion

            #region set target start position

            this.TargetImageSize = searchImageSize;
            // Expected pattern origin; FillResult subtracts it so a match in place reports offset
            // zero.
            this.TargetImageOffset = new Point(patternArea.Left + patternImageOffset.X, patternArea.Top + patternImageOffset.Y);

            #endregion
        }

        protected override Point TargetStartLocation
        {
            get
            {
                return this.targetStartLocation;
            }
        }

        /// <summary>
        /// Already clipped to the image bounds by the constructor.
        /// </summary>
        public Rectangle SearchArea
        {
            get; protected set;
        }

        public MatchingResult Result
        {
            get
            {
                // The struct is returned by value, so changes by the caller do not reach the
                // stored result.
                return this.result;
            }
        }

        public void FillResult(int bestX, int bestY, long bestSum, long worstCase)
        {
            // E.g. expected origin (100,50) and best (103,48) give offset (3,-2).
            this.result.OffsetX = bestX - this.TargetImageOffset.X;
            this.result.OffsetY = bestY - this.TargetImageOffset.Y;
            // 1 for a perfect match, 0 for the worst case; bestSum 26112 of 261120 gives 0.9. An
            // empty ROI makes both zero and Quality NaN.
            this.result.Quality = 1.0 - ((double)bestSum / (double)worstCase);
        }

        /// <summary>
        /// container for matching task result
        /// </summary>
        public struct MatchingResult
        {
            public int OffsetX;
            public int OffsetY;
            public double Quality;

            /// <summary>
            /// ToString implementation
            /// </summary>
            /// <returns>
            /// string representation of self
            /// </returns>
            public override string ToString()
            {
                return this.ToString(";");
            }

            /// <summary>
            /// ToString with separator implementation
            /// </summary>
            /// <returns>
            /// string representation of self divided by seperator
            /// </returns>
            public string ToString(string separator)
            {
                // The three-decimal quality uses the current culture, so its decimal separator can
                // be the same as a comma separator.
                return string.Format("offsetX={0}{1}offsetY={2}{3}quality={4}", this.OffsetX, separator, this.OffsetY, separator, this.Quality.ToString("0.000"));
            }
        }
    }
}
