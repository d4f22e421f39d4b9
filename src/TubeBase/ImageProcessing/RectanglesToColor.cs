/*
 * Paints each pixel of a 32-bit image that lies in the clipped ROI and inside any of Rectangles,
 * writing through AssignOperator into the source buffer itself. Rows are addressed as width 32-bit
 * values; neither stride nor the target pointer is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class RectanglesToColor : ImageTask
    {
        public List<Rectangle> Rectangles { get; set; }
        /// <summary>
        /// Receives the packed color and the pixel's address for every matching pixel.
        /// </summary>
        public IAssignOperator<uint> AssignOperator { get; set; } = new AssignEqualsUint();
        public Color ColorToSet { get; set; }
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            int strideTarget = width;
            Rectangle roi = Roi.Value;
            uint* varOriginalPos = (uint*)sourceImagePointer + roi.X + roi.Y * strideTarget;
            uint* varSourcePos;

            var op = AssignOperator;
            // ToArgb packs the color as 0xAARRGGBB, matching one 32-bit pixel.
            uint varToSet = (uint)ColorToSet.ToArgb();

            int y1 = Math.Max(0, roi.Top);
            int y2 = Math.Min(roi.Bottom, height);
            int x1 = Math.Max(0, roi.Left);
            int x2 = Math.Min(roi.Right, width);

            for (int y = y1; y < y2; y++)
            {
                varSourcePos = varOriginalPos;
                for (int x = x1; x < x2; x++)
                {
                    foreach (var rectangle in Rectangles)
                    {
                        // The test uses image coordinates, and Contains excludes the right and
                        // bottom edges. The break stops at the first containing rectangle, so each
                        // pixel is assigned at most once even where rectangles overlap.
                        if (rectangle.Contains(x, y))
                        {
                            op.Assign(varToSet, varSourcePos);
                            break;
                        }
                    }
                    ++varSourcePos;
                }
                varOriginalPos += strideTarget;
            }
        }
    }
}
