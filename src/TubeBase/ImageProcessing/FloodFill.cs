namespace TubeBase.ImageProcessing
{
    using System.Drawing;
    using System; 
    using System.Collections.Generic;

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

        /// <summary>
        /// Scan-line fill inside the ROI from <see cref="Seed"/>: every pixel connected (4-neighbourhood) to the seed whose gray value
        /// (for 32-bit images: each of blue, green and red) differs from the seed's by at most <see cref="Threshold"/> becomes 0 in
        /// the 8-bit target, all other target pixels 255. Pixels that are 0 in the flood bounds buffer (8-bit, target stride) stop the fill.
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            bool isGray = stride - width < sizeof(uint);
            // The target is always 8-bit, with its own stride, which can differ from the source
            // stride.
            int targetStride = GetStrideGrayFromWidth(width);
            Rectangle roi = GetExecutionInfo(stride, width, height, isGray).Roi;
            // Clipped to the image, so every scan below stays inside the buffers.
            roi.Intersect(new Rectangle(0, 0, width, height));

            // Whitened before the seed test, so a seed outside the ROI yields an all-255 target.
            FillImageData(targetImagePointer, 255, (long)targetStride * height);
            if (!roi.Contains(Seed))
            {
                return;
            }

            byte* target = (byte*)targetImagePointer;
            byte* bounds = (byte*)FloodBoundsBufferPointer;
            // Source step counted in elements: a 32-bit stride is given in bytes, so it is divided
            // by 4.
            int sourceStep = isGray ? stride : stride / sizeof(uint);
            // Read once. Tolerance is measured against the seed, not against neighbours, so the
            // fill cannot drift along a gradient.
            uint seedValue = GetValue(sourceImagePointer, isGray, Seed.X + Seed.Y * sourceStep);

            Stack<Point> stack = new Stack<Point>();
            stack.Push(Seed);
            while (stack.Count > 0)
            {
                Point p = stack.Pop();
                int y = p.Y;
                // A point may have been filled by another run since it was pushed, so it is tested
                // again here.
                if (!IsToBeFilled(sourceImagePointer, isGray, sourceStep, target, bounds, targetStride, seedValue, p.X, y))
                {
                    continue;
                }

                int left = p.X;
                // Testing left > roi.Left keeps left - 1 inside the ROI; the right scan does the
                // same with roi.Right - 1.
                while (left > roi.Left && IsToBeFilled(sourceImagePointer, isGray, sourceStep, target, bounds, targetStride, seedValue, left - 1, y))
                {
                    left--;
                }
                int right = p.X;
                while (right < roi.Right - 1 && IsToBeFilled(sourceImagePointer, isGray, sourceStep, target, bounds, targetStride, seedValue, right + 1, y))
                {
                    right++;
                }

                for (int x = left; x <= right; x++)
                {
                    // A zero in the target also marks the pixel as visited, because IsToBeFilled
                    // rejects target 0.
                    target[x + y * targetStride] = 0;
                }

                foreach (int neighbourY in new[] { y - 1, y + 1 })
                {
                    if (neighbourY < roi.Top || neighbourY >= roi.Bottom)
                    {
                        continue;
                    }
                    bool inRun = false;
                    // Only one point is pushed for each connected fillable stretch. For the row
                    // pattern fill, fill, no, fill, points are pushed at left and at left + 3.
                    for (int x = left; x <= right; x++)
                    {
                        bool fill = IsToBeFilled(sourceImagePointer, isGray, sourceStep, target, bounds, targetStride, seedValue, x, neighbourY);
                        if (fill && !inRun)
                        {
                            stack.Push(new Point(x, neighbourY));
                        }
                        inRun = fill;
                    }
                }
            }
        }

        private unsafe bool IsToBeFilled(IntPtr source, bool isGray, int sourceStep, byte* target, byte* bounds, int targetStride, uint seedValue, int x, int y)
        {
            int targetIndex = x + y * targetStride;
            // The bounds buffer is indexed with the target stride. A null pointer, including
            // IntPtr.Zero, disables it.
            if (target[targetIndex] == 0 || (bounds != null && bounds[targetIndex] == 0))
            {
                return false;
            }
            uint value = GetValue(source, isGray, x + y * sourceStep);
            int threshold = Threshold;
            if (isGray)
            {
                return Math.Abs((int)value - (int)seedValue) <= threshold;
            }
            // Bytes 0, 8 and 16 are compared; the top byte is ignored.
            return Math.Abs((int)(value & 255) - (int)(seedValue & 255)) <= threshold
                && Math.Abs((int)((value >> 8) & 255) - (int)((seedValue >> 8) & 255)) <= threshold
                && Math.Abs((int)((value >> 16) & 255) - (int)((seedValue >> 16) & 255)) <= threshold;
        }

        private static unsafe uint GetValue(IntPtr source, bool isGray, int index)
        {
            // The index counts elements, not bytes.
            return isGray ? ((byte*)source)[index] : ((uint*)source)[index];
        }
    }
}
