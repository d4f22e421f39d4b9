/*
 * Base for image operations that work on raw pixel memory. Subclasses implement Execute; Run wraps
 * it with timing and turns any exception into an ImageTaskResult. Roi limits the work to a
 * rectangle: GetExecutionInfo replaces a null Roi with the whole frame, and Partition sets Roi to
 * one tile of a grid so that several copies of a task can split an image. Static helpers pad gray
 * strides, copy and fill large memory blocks in pieces an int count can hold, clamp rectangles,
 * blend overlay pixels and push neighbouring points for region growing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace TubeBase.ImageProcessing
{
    public abstract class ImageTask
    {
        #region Nested Types

        public enum ColorToGrayConversionMode { Average, Median, Minimum, Maximum, Perceptive }

        /// <summary>
        /// Determine whether some value is out of the given interval [Minimum,Maximum]
        /// </summary>
        public class ColorThreshold
        {
            /// <summary>
            /// The minimum gray value
            /// </summary>
            public byte Minimum { get; set; } = 0;

            /// <summary>
            /// The maximum gray value
            /// </summary>
            public byte Maximum { get; set; } = 255;

            public ColorThreshold() { }

            public ColorThreshold(byte min, byte max)
            {
                this.Minimum = min;
                this.Maximum = max;
            }

            /// <summary>
            /// Check if the given gray value <code>grayValue</code> is out of the given limits
            /// </summary>
            /// <param name="grayValue"></param>
            /// <returns>
            /// returns true if grayValue is smaller than minimum or larger than maximum
            /// </returns>
            public bool IsOutOfLimit(byte grayValue)
            {
                // With Minimum above Maximum, for example 200 and 100, every value counts as out
                // of limit.
                return grayValue < Minimum || grayValue > Maximum;
            }
        }

        /// <summary>
        /// Determine whether some rgb values are out of the given interval [Minimum,Maximum]
        /// </summary>
        public class ColorThresholds
        {
            public ColorThreshold Red { get; set; } = new ColorThreshold();

            public ColorThreshold Green { get; set; } = new ColorThreshold();

            public ColorThreshold Blue { get; set; } = new ColorThreshold();

            public ColorThresholds() { }

            public ColorThresholds(byte min, byte max)
            {
                Red = new ColorThreshold(min, max);
                Green = new ColorThreshold(min, max);
                Blue = new ColorThreshold(min, max);
            }

            public ColorThresholds(byte minR, byte maxR, byte minG, byte maxG, byte minB, byte maxB)
            {
                Red = new ColorThreshold(minR, maxR);
                Green = new ColorThreshold(minG, maxG);
                Blue = new ColorThreshold(minB, maxB);
            }

            /// <summary>
            /// Check if the given gray values <code>grayValueRed, grayValueGreen, grayValueBlue</code> 
            /// are out of the given limits
            /// </summary>
            /// <param name="grayValueRed"></param>
            /// <param name="grayValueGreen"></param>
            /// <param name="grayValueBlue"></param>
            /// <returns>
            /// returns true if grayValueRed is out of [Red.Minimum, Red.Maximum] or 
            /// grayValueGreen is out of [Green.Minimum, Green.Maximum] or 
            /// grayValueBlue is out of [Blue.Minimum, Blue.Maximum]
            /// </returns>
            public bool IsOutOfLimit(byte grayValueRed, byte grayValueGreen, byte grayValueBlue)
            {
                return Red.IsOutOfLimit(grayValueRed) || Green.IsOutOfLimit(grayValueGreen) || Blue.IsOutOfLimit(grayValueBlue);
            }
        }

        protected struct ExecutionInfo
        {
            /// <summary>
            /// Fixed at construction; the pointer helpers below start from its top-left corner.
            /// </summary>
            public readonly Rectangle Roi;

            /// <summary>
            /// Int version for 32-bit images: with Roi at (10, 20) and width 640 it returns scan0 +
            /// 20 * 640 + 10 ints.
            /// </summary>
            public unsafe int* GetStartPointer(int* scan0, int width)
            {
                return GetLinePointer(scan0, width) + Roi.Left;
            }

            public unsafe int* GetLinePointer(int* scan0, int width)
            {
                return scan0 + (Roi.Top * width);
            }

            public unsafe byte* GetStartPointer(byte* scan0, int stride)
            {
                return GetLinePointer(scan0, stride) + Roi.Left;
            }

            /// <summary>
            /// Byte version for 8-bit images, with lines stride bytes apart.
            /// </summary>
            public unsafe byte* GetLinePointer(byte* scan0, int stride)
            {
                return scan0 + (Roi.Top * stride);
            }

            public bool IsEntireImageRoi(int width, int height)
            {
                Rectangle roi = Roi;
                return roi.X == 0 && roi.Y == 0 && roi.Width == width && roi.Height == height;
            }

            /// <summary>
            /// Returns the strips of the frame outside Roi: the left and right strips span the full
            /// height and the top and bottom strips span the full width, so strips overlap at the
            /// corners. A Roi covering the whole frame returns an empty list.
            /// </summary>
            public List<Rectangle> OuterRoiRectangles(int width, int height)
            {
                Rectangle roi = Roi;
                List<Rectangle> outerRects = new List<Rectangle>();

                if (roi.Left > 0)
                {
                    outerRects.Add(Rectangle.FromLTRB(0, 0, roi.Left, height));
                }
                if (roi.Top > 0)
                {
                    outerRects.Add(Rectangle.FromLTRB(0, 0, width, roi.Top));
                }
                if (roi.Right < width)
                {
                    outerRects.Add(Rectangle.FromLTRB(roi.Right, 0, width, height));
                }
                if (roi.Bottom < height)
                {
                    outerRects.Add(Rectangle.FromLTRB(0, roi.Bottom, width, height));
                }

                return outerRects;
            }

            public ExecutionInfo(Rectangle roi)
            {
                Roi = roi;
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Rounds up to the next multiple of four: 10 gives 12, and 12 stays 12.
        /// </summary>
        public static int GetStrideGrayFromWidth(int width)
        {
            int stride = width;
            while ((stride & 3) != 0)
            {
                stride++;
            }
            return stride;
        }

        /// <summary>
        /// Returns euclidean distance of the two given points
        /// </summary>
        /// <param name="one"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static double GetEuclideanDistance(Point one, Point other)
        {
            double xDist = Math.Abs(one.X - other.X);
            double yDist = Math.Abs(one.Y - other.Y);

            // For (0, 0) and (3, 4) this is the square root of 9 + 16, which is 5.
            return Math.Sqrt(Math.Pow(xDist, 2) + Math.Pow(yDist, 2));
        }

        /// <summary>
        /// Builds a square of half-size roiSize around p, clipped to border: p (5, 5), roiSize 3
        /// and border (0, 0, 8, 8) give left 2, top 2, right 7 and bottom 7, and the rectangle (2,
        /// 2) to (8, 8), since the far edges are exclusive.
        /// </summary>
        public static Rectangle GetValidRectangle(Point p, int roiSize, Rectangle border)
        {
            int left = Math.Max(border.Left, p.X - roiSize);
            int top = Math.Max(border.Top, p.Y - roiSize);
            int right = Math.Min(border.Width - 1, p.X + roiSize);
            int bottom = Math.Min(border.Height - 1, p.Y + roiSize);
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>
        /// Copies in pieces of at most int.MaxValue bytes because the count passed to WinApi.memcpy
        /// is an int. For 5,000,000,000 bytes the pieces are 2,147,483,647, 2,147,483,647 and
        /// 705,032,706.
        /// </summary>
        public static void CopyImageData(IntPtr sourceImagePointer, IntPtr targetImagePointer, long numberOfBytesToCopy)
        {
            WinApi.memcpy(targetImagePointer, sourceImagePointer, (int)Math.Min(numberOfBytesToCopy, int.MaxValue));

            // The count is reduced before each further copy, so it always holds the bytes still to
            // go from the current pointers.
            while (numberOfBytesToCopy > int.MaxValue)
            {
                numberOfBytesToCopy -= int.MaxValue;
                targetImagePointer += int.MaxValue;
                sourceImagePointer += int.MaxValue;
                WinApi.memcpy(targetImagePointer, sourceImagePointer, (int)Math.Min(numberOfBytesToCopy, int.MaxValue));
            }
        }

        /// <summary>
        /// Fills in pieces of at most int.MaxValue bytes in the same way as CopyImageData.
        /// </summary>
        public static void FillImageData(IntPtr targetImagePointer, int grayValue, long numberOfBytesToFill)
        {
            WinApi.memset(targetImagePointer, grayValue, (int)Math.Min(numberOfBytesToFill, int.MaxValue));

            while (numberOfBytesToFill > int.MaxValue)
            {
                numberOfBytesToFill -= int.MaxValue;
                targetImagePointer += int.MaxValue;
                WinApi.memset(targetImagePointer, grayValue, (int)Math.Min(numberOfBytesToFill, int.MaxValue));
            }
        }

        /// <summary>
        /// Fills numberOfBytesToFillPerLine bytes at the start of each of numberOfLinesToFill
        /// lines, stepping numberOfBytesPerLine between lines, so the rest of each line is left
        /// alone.
        /// </summary>
        public static void FillImageData(IntPtr startPointer, int grayValue, int numberOfBytesPerLine, int numberOfLinesToFill, int numberOfBytesToFillPerLine)
        {
            for (int i = 0; i < numberOfLinesToFill; i++)
            {
                FillImageData(startPointer, grayValue, numberOfBytesToFillPerLine);
                startPointer += numberOfBytesPerLine;
            }
        }

        public static byte CalculateOverlayPixel(byte overlayColor, byte grayValue, double opaqueness, double transparency)
        {
            // Blends and clamps to 0..255: overlay 200, gray 100, opaqueness 0.6 and transparency
            // 0.4 give 120 + 40 = 160.
            return (byte)Math.Max(0, Math.Min(255, overlayColor * opaqueness + grayValue * transparency));
        }

        public static void SwapPointers(ref IntPtr p1, ref IntPtr p2)
        {
            IntPtr tmp = p1;
            p1 = p2;
            p2 = tmp;
        }

        #endregion

        public abstract void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height);

        /// <summary>
        /// A static hook shared by all tasks, null unless assigned.
        /// </summary>
        public static System.Action<string, IntPtr, int, int, int> WriteDebugImageAction;

        /// <summary>
        /// Never throws for errors raised by Execute: the exception is stored in the result, and a
        /// processing time is added only when Execute completes.
        /// </summary>
        public virtual ImageTaskResult Run(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ImageTaskResult result = new ImageTaskResult(this.Name);
            Stopwatch stp = new Stopwatch();

            try
            {
                stp.Start();
                Execute(sourceImagePointer, targetImagePointer, stride, width, height);
                stp.Stop();
                result.AddProcessingTime(stp.Elapsed);
            }
            catch (Exception e)
            {
                result.Exception = e;
            }

            return result;
        }

        /// <summary>
        /// Gets a value indicating whether the task changes the source image.
        /// If true, the task will change source image with destination image;
        /// so it should be the last of a task list.
        /// </summary>
        public virtual bool ChangesSourceImage { get; }

        /// <summary>
        /// The roi rectangle to process.
        /// Set to null to process whole image.
        /// </summary>
        public virtual Rectangle? Roi { get; set; }

        /// <summary>
        /// Gets the task name. 
        /// Default value is the class name. 
        /// </summary>
        public virtual string Name { get { return this.GetType().Name; } }

        /// <summary>
        /// Devides the task into subtasks, depending on the values passed by
        /// <code>index</code>, <code>numberOfHorizontalTasks</code>, <code>numberOfVerticalTasks</code>,
        /// <code>imageWidth</code>, <code>imageHeight</code> and <code>roi</code>.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="numberOfHorizontalTasks"></param>
        /// <param name="numberOfVerticalTasks"></param>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        /// <param name="roi">Set to null to task entire image.</param>
        public void Partition(int index, int numberOfHorizontalTasks, int numberOfVerticalTasks, int imageWidth, int imageHeight, Rectangle? roi = null)
        {
            // Without a roi the whole image is split.
            if (roi == null)
            {
                roi = new Rectangle(0, 0, imageWidth, imageHeight);
            }

            // Tiles are numbered row by row: with 3 tiles across, index 5 is column 2 in row 1.
            int y = index / numberOfHorizontalTasks;
            int x = index % numberOfHorizontalTasks;

            // Tile sizes are rounded up so the tiles cover the roi; the last column and row are
            // cut back to the roi edge below. A 100 by 50 roi in 3 by 2 tiles gives 34 by 25
            // tiles, and index 5 gets (68, 25) to (100, 50).
            int width = (int)Math.Ceiling(roi.Value.Width / (double)numberOfHorizontalTasks);
            int height = (int)Math.Ceiling(roi.Value.Height / (double)numberOfVerticalTasks);

            int currentRoiLeft = roi.Value.Left + x * width;
            int currentRoiTop = roi.Value.Top + y * height;

            int currentRoiRight = Math.Min(roi.Value.Right, currentRoiLeft + width);
            int currentRoiBottom = Math.Min(roi.Value.Bottom, currentRoiTop + height);

            this.Roi = Rectangle.FromLTRB(currentRoiLeft, currentRoiTop, currentRoiRight, currentRoiBottom);
        }

        /// <summary>
        /// A null Roi means the whole frame; stride and isGray do not change the result.
        /// </summary>
        protected ExecutionInfo GetExecutionInfo(int imageStride, int imageWidth, int imageHeight, bool isGray = true)
        {
            return new ExecutionInfo(Roi == null ? new Rectangle(0, 0, imageWidth, imageHeight) : Roi.Value);
        }

        protected static uint[] UintsFromColorList(List<Color> colorList)
        {
            int count = colorList.Count;
            uint[] result = new uint[count];
            for (int i = 0; i < count; i++)
            {
                // ToArgb packs alpha, red, green and blue into one value, the same layout as the
                // pixels of a 32-bit image.
                result[i] = (uint)colorList[i].ToArgb();
            }
            return result;
        }

        /// <summary>
        /// Pushes the 4-connected neighbours that lie inside the image, left, right, up, then down,
        /// so down is popped first; a corner pixel such as (0, 0) pushes only two.
        /// </summary>
        protected static void AddValidNeighboursToStack(Stack stack, Point p, int width, int height)
        {
            if (p.X > 0)
            {
                stack.Push(new Point(p.X - 1, p.Y));
            }
            if (p.X < width - 1)
            {
                stack.Push(new Point(p.X + 1, p.Y));
            }
            if (p.Y > 0)
            {
                stack.Push(new Point(p.X, p.Y - 1));
            }
            if (p.Y < height - 1)
            {
                stack.Push(new Point(p.X, p.Y + 1));
            }
        }
    }
}
