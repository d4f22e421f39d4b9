/*
 * Paints an 8-bit image: each pixel in the ROI that falls inside any of Rectangles is assigned
 * ColorToSet once through AssignOperator, in the source buffer. The ROI comes from
 * GetExecutionInfo for gray data and is clipped to the image, and rows step by the given stride.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class RectanglesToGray : ImageTask
    {
        public List<Rectangle> Rectangles { get; set; }
        public IAssignOperator<byte> AssignOperator { get; set; } = new AssignEqualsByte();
        public byte ColorToSet { get; set; }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
            int height)
        {
            var roi = GetExecutionInfo(stride, width, height, true).Roi;
            // The row start lies roi.Y rows of stride bytes plus roi.X bytes into the buffer.
            byte* varOriginalPos = (byte*)sourceImagePointer + roi.X + roi.Y * stride;
            byte* varSourcePos;
            var op = AssignOperator;
            byte varToSet = ColorToSet;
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
                        // Contains uses image coordinates, excludes the right and bottom edges,
                        // and the search stops at the first match.
                        if (rectangle.Contains(x, y))
                        {
                            op.Assign(varToSet, varSourcePos);
                            break;
                        }
                    }
                    ++varSourcePos;
                }
                varOriginalPos += stride;
            }
        }
    }
}
