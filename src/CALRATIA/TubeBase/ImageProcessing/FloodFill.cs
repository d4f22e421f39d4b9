namespace TubeBase.ImageProcessing
{
    using System.Drawing;
    using System; 

    /// <summary>
    /// This class executes a scaline fill algorithm on a source gray image.
    /// The given seed represents the starting point of such an algorithm.
    /// Sorce and target image should be of the same type as well as of the same dimension.
    /// </summary>
    public class FloodFill : ImageTask
    {
        /// <summary>
        /// Creates a FloodFill class instance with all necessary variables set to default.
        /// </summary>
        public FloodFill()
        {
        }

        /// <summary>
        /// Creates a FloodFill class instance with all necessary variables set as given.
        /// </summary>
        /// <remarks>This constructor facilitates method calls that are computed as a one-liner</remarks>
        public FloodFill(Point seed, byte threshold)
        {
            this.Seed = seed;
            this.Threshold = threshold;
        }

        /// <summary>
        /// Representing a tolerance melting pixels to a region according to the region histogram.
        /// </summary>
        public byte Threshold { get; set; }

        /// <summary>
        /// Representing the starting point of the algorithm.
        /// </summary>
        public Point Seed { get; set; }

        /// <summary>
        /// Buffer beginning to fill a rectangle with the region boundaries.
        /// Null or zero means that this buffer is not provided.
        /// </summary>
        public IntPtr FloodBoundsBufferPointer { get; set; }
    }
}
