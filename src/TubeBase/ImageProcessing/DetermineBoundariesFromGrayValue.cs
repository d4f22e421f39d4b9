/*
 * Finds the smallest rectangle that encloses every ROI pixel whose value is not listed in
 * BackgroundColorsToIgnore, for both 8-bit gray and 32-bit ARGB images. Execute works out the
 * pixel size from stride and width and scans the ROI row by row. Each foreground pixel widens
 * running min/max bounds, and the final box is stored in Boundary. The two IsBackgroundPixel
 * overloads provide the per-pixel test.
 */
using System.Drawing;
using System;

namespace TubeBase.ImageProcessing
{
    public class DetermineBoundariesFromGrayValue : ImageTask
    {
        /// <summary>
        /// Left and top are inclusive, right and bottom exclusive. It is an empty rectangle when no
        /// foreground pixel was found.
        /// </summary>
        public Rectangle Boundary { get; protected set; }

        //list of colors to ignore as background colors
        public Color[] BackgroundColorsToIgnore { get; set; }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Gray rows carry under 4 bytes of padding. Width 10 with stride 12 gives 2, so the
            // image counts as gray; a 32-bit image of width 10 with stride 40 gives 30, so it
            // counts as color.
            bool pixelsAsGrayValues = stride - width < sizeof(uint);
            bool boundaryContainsAnyPixel = false;

            var execInfo = GetExecutionInfo(stride, width, height, pixelsAsGrayValues);
            var rectangle = execInfo.Roi;

            int left = int.MaxValue;
            int top = int.MaxValue;
            int right = 0;
            int bottom = 0;

            if (pixelsAsGrayValues)
            {
                byte* posSource = execInfo.GetStartPointer((byte*)sourceImagePointer, stride);

                // check each pixel inside the ROI to vlaue with background color or not

                for (int y = rectangle.Top; y < rectangle.Bottom; y++)
                {
                    byte* pSource = posSource;
                    for (int x = rectangle.Left; x < rectangle.Right; x++)
                    {
                        if (!IsBackgroundPixel(*pSource))
                        {
                            boundaryContainsAnyPixel = true;
                            left = Math.Min(left, x);
                            top = Math.Min(top, y);
                            // Right and bottom are one past the pixel, so foreground at x 3 to 5
                            // yields right 6 and a width of 3.
                            right = Math.Max(right, x + 1);
                            bottom = Math.Max(bottom, y + 1);
                        }
                        pSource++;
                    }
                    posSource += stride;
                }
            }
            else
            {
                uint* posSource = (uint*)execInfo.GetStartPointer((int*)sourceImagePointer, width);

                for (int y = rectangle.Top; y < rectangle.Bottom; y++)
                {
                    uint* pSource = posSource;
                    for (int x = rectangle.Left; x < rectangle.Right; x++)
                    {
                        if (!IsBackgroundPixel(*pSource))
                        {
                            boundaryContainsAnyPixel = true;
                            left = Math.Min(left, x);
                            top = Math.Min(top, y);
                            right = Math.Max(right, x + 1);
                            bottom = Math.Max(bottom, y + 1);
                        }
                        pSource++;
                    }
                    posSource += width;
                }
            }

            // Resetting first stops an earlier result from surviving a scan that found only
            // background. With an empty ignore list every pixel counts as foreground, so the
            // result is the whole ROI.
            Boundary = new Rectangle();
            if (boundaryContainsAnyPixel)
                Boundary = Rectangle.FromLTRB(left, top, right, bottom);
        }

        // check if a given gray value is a background pixel

        protected bool IsBackgroundPixel(byte grayValue)
        {
            foreach (var c in BackgroundColorsToIgnore)
            {
                // Only the lowest byte of the 0xAARRGGBB value, the blue component, is compared.
                // The list must be non-null because both overloads enumerate it.
                if (grayValue == (byte)c.ToArgb())
                    return true;
            }
            return false;
        }

        // check if a given 32 Bit value is a background pixel

        protected bool IsBackgroundPixel(uint argbValue)
        {
            foreach (var c in BackgroundColorsToIgnore)
            {
                // The whole 32-bit pixel, alpha included, must equal the color's ARGB value.
                if ((int)argbValue == c.ToArgb())
                    return true;
            }
            return false;
        }

    }
}
