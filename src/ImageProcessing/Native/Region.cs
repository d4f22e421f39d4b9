/*
 * Builds a region from an 8-bit image by collecting the pixels equal to one gray value. The
 * constructor first finds their bounding box, optionally narrowed to the columns minX..maxX. It
 * then run-length encodes that box row by row into alternating runs, starting with a matching run.
 * ToImage and ToPoints decode the same runs back into pixels or coordinates, and Move only shifts
 * the box, leaving the runs untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class Region
    {
        /// <summary>
        /// Run lengths over the bounding box read row-major, with runs crossing row ends; even
        /// indices count matching pixels and odd indices count the rest. Only the first entry can
        /// be 0, when the box starts with a non-matching pixel.
        /// </summary>
        protected List<int> rleElements = new List<int>();

        public Region(IntPtr sourceImagePointer, int stride, int width, int height, int grayValue, int minX = 0, int maxX = int.MaxValue)
        {
            unsafe
            {
                byte* sourcePer = (byte*)sourceImagePointer;

                // Determine bounding box
                int top = height;
                int bottom = 0;
                int left = width;
                int right = 0;
                for (int y = 0; y < height; y++)
                {
                    byte* sourceHor = sourcePer;
                    for (int x = 0; x < width; x++)
                    {
                        if (*sourceHor == grayValue)
                        {
                            if (y < top) top = y;
                            if (y > bottom) bottom = y;
                            if (x < left) left = x;
                            if (x > right) right = x;
                        }
                        sourceHor++;
                    }
                    sourcePer += stride;
                }

                // build bounding box
                Rectangle boundingBox = Rectangle.FromLTRB(Math.Max(minX, left), top, Math.Min(maxX, right) + 1, bottom + 1);

                // Run Length Encoding
                sourcePer = (byte*)sourceImagePointer;
                // Starting in the foreground state means a leading non-match first emits a
                // zero-length matching run, so even indices stay matching runs.
                bool foreground = true;
                int counter = 0;
                for (int y = boundingBox.Top; y < boundingBox.Bottom; y++)
                {
                    for (int x = boundingBox.Left; x < boundingBox.Right; x++)
                    {
                        if (sourcePer[y * stride + x] == grayValue)
                        {
                            if (!foreground)
                            {
                                rleElements.Add(counter);
                                counter = 0;
                                foreground = true;
                            }
                            counter++;
                        }
                        else
                        {
                            if (foreground)
                            {
                                rleElements.Add(counter);
                                counter = 0;
                                foreground = false;
                            }
                            counter++;
                        }
                    }
                }
                // Flushes the run still open at the end of the box.
                rleElements.Add(counter);
                // An empty or inverted box, e.g. no match or minX beyond the last match, leaves
                // BoundingBox at its default, so IsEmpty reports true.
                if (boundingBox.Right > boundingBox.Left && boundingBox.Bottom > boundingBox.Top)
                {
                    BoundingBox = boundingBox;
                }
            }
        }

        public Rectangle BoundingBox { get; set; }

        public long BoundingBoxSize { get { return BoundingBox.Width * BoundingBox.Height; } }

        public bool IsEmpty { get { return BoundingBox.Width < 1 || BoundingBox.Height < 1; } }

        /// <summary>
        /// Decodes the runs and writes 0 into each matching pixel of a one-byte-per-pixel target;
        /// all other pixels keep their values. Without keepOffset the box is drawn at 0,0,
        /// otherwise at its own location, and pixels outside width x height are skipped.
        /// </summary>
        public void ToImage(IntPtr imagePointer, int stride, int width, int height, bool keepOffset = false)
        {
            unsafe
            {
                Rectangle bb = BoundingBox;
                byte* ptr = (byte*)imagePointer;
                int index = 0;
                int counter = 0;
                Point start = keepOffset == false ? new Point(0, 0) : bb.Location;
                Point stop = keepOffset == false ? new Point(bb.Width, bb.Height) : new Point(bb.Right, bb.Bottom);
                // Convert Run Length Encoding back into Image data.
                for (int y = start.Y; y < stop.Y; y++)
                {
                    for (int x = start.X; x < stop.X; x++)
                    {
                        // One step per pixel is enough because only the first run can be empty;
                        // e.g. a 2x2 box reading non, match / match, non encodes as [0,1,2,1] and
                        // decodes back to the same pixels.
                        if (counter == rleElements[index])
                        {
                            index++;
                            counter = 0;
                        }
                        if ((index & 1) == 0 && x >= 0 && y >= 0 && x < width && y < height)
                        {
                            ptr[y * stride + x] = 0;
                        }
                        counter++;
                    }
                }
            }
        }

        /// <summary>
        /// Same decoding as ToImage, returning the matching pixels in absolute box coordinates in
        /// row-major order.
        /// </summary>
        public List<Point> ToPoints()
        {
            List<Point> points = new List<Point>();
            Rectangle bb = BoundingBox;
            int index = 0;
            int counter = 0;
            // Convert Run Length Encoding back into Image data.
            for (int y = bb.Top; y < bb.Bottom; y++)
            {
                for (int x = bb.Left; x < bb.Right; x++)
                {
                    if (counter == rleElements[index])
                    {
                        index++;
                        counter = 0;
                    }
                    if ((index & 1) == 0)
                    {
                        points.Add(new Point(x, y));
                    }
                    counter++;
                }
            }
            return points;
        }

        /// <summary>
        /// Because the runs are relative to the box, ToPoints and ToImage with keepOffset follow
        /// the shifted box.
        /// </summary>
        public void Move(Point p)
        {
            Rectangle bb = BoundingBox;
            BoundingBox = new Rectangle(bb.Left + p.X, bb.Top + p.Y, bb.Width, bb.Height);
        }
    }

}
