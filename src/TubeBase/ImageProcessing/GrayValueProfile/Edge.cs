/*
 * Holds one edge found in a gray value profile as fixed values set once in the constructor, plus a
 * Distance a caller may set. Length, Amplitude and IsFalling are derived on each read.
 */
namespace TubeBase.GrayValueProfile
{
    /// <summary>
    /// A soft edge within a gray value profile, described by its index range, the average gray values on both sides and its subpixel position.
    /// </summary>
    public class Edge
    {
        private int startIndex;
        private int stopIndex;
        private double grayValueAverageBefore;
        private double grayValueAverageAfter;
        private double position;

        public Edge(int startIndex, int stopIndex, double grayValueAverageBefore, double grayValueAverageAfter, double position)
        {
            this.startIndex = startIndex;
            this.stopIndex = stopIndex;
            this.grayValueAverageBefore = grayValueAverageBefore;
            this.grayValueAverageAfter = grayValueAverageAfter;
            this.position = position;
            // NaN marks a distance not yet assigned.
            Distance = double.NaN;
        }

        public int StartIndex { get { return startIndex; } }

        public int StopIndex { get { return stopIndex; } }

        public double GrayValueAverageBefore { get { return grayValueAverageBefore; } }

        public double GrayValueAverageAfter { get { return grayValueAverageAfter; } }

        public double Position { get { return position; } }

        public double Distance { get; set; }

        /// <summary>
        /// E.g. StartIndex 10 and StopIndex 14 give a Length of 4.
        /// </summary>
        public int Length { get { return stopIndex - startIndex; } }

        /// <summary>
        /// Before minus after, so 200 then 50 gives 150; positive means the profile falls, and
        /// equal averages give false for IsFalling.
        /// </summary>
        public double Amplitude { get { return grayValueAverageBefore - grayValueAverageAfter; } }

        public bool IsFalling { get { return Amplitude > 0; } }
    }
}
