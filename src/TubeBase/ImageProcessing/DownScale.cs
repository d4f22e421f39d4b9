/*
 * Shrinks an image by plain subsampling. Every DivY-th row and every DivX-th pixel of the ROI,
 * starting at its top-left corner, is copied into a densely packed target that begins at the
 * target's origin. 8-bit gray and 32-bit pixels take separate branches, chosen from stride and
 * width, and 32-bit output is forced to be opaque.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class DownScale : ImageTask
    {
        /// <summary>
        /// ORed into each copied 32-bit pixel so that its alpha byte is 255.
        /// </summary>
        private const uint alpha = 0xFF000000;

        /// <summary>
        /// Both divisors must be positive, since the loops advance by them.
        /// </summary>
        public int DivX { get; set; } = 2;
        public int DivY { get; set; } = 2;

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            bool pixelsAsGrayValues = stride - width < sizeof(uint);

            var execInfo = GetExecutionInfo(stride, width, height, pixelsAsGrayValues);
            var rectangle = execInfo.Roi;

            int divX = DivX;
            int divY = DivY;

            // Ceiling keeps a trailing partial block. Width 7 with DivX 2 gives 4, which matches
            // the sampled x values 0, 2, 4 and 6.
            int targetWidth = (int)Math.Ceiling((double)width / divX);
            int targetStride = pixelsAsGrayValues ? GetStrideGrayFromWidth(targetWidth) : targetWidth;
            int targetHeight = (int)Math.Ceiling((double)height / divY);

            if(pixelsAsGrayValues)
            {
                byte* posSource = execInfo.GetStartPointer((byte*)sourceImagePointer, stride);
                byte* ptarget = (byte*)targetImagePointer;

                for (int y = rectangle.Top; y < rectangle.Bottom; y += divY)
                {
                    byte* pSource = posSource;
                    byte* pTarget = ptarget;

                    for (int x = rectangle.Left; x < rectangle.Right; x += divX)
                    {
                        *pTarget = *pSource;
                        pSource += divX;
                        pTarget++;
                    }
                    // The source skips DivY rows while the target advances by a single row.
                    posSource += stride * divY;
                    ptarget += targetStride;
                }
            }
            else
            {
                uint* posSource = (uint*)execInfo.GetStartPointer((int*)sourceImagePointer, width);
                uint* ptarget = (uint*)targetImagePointer;

                for (int y = rectangle.Top; y < rectangle.Bottom; y += divY)
                {
                    uint* pSource = posSource;
                    uint* pTarget = ptarget;
                    for (int x = rectangle.Left; x < rectangle.Right; x += divX)
                    {
                        *pTarget = alpha | *pSource;
                        pSource += divX;
                        pTarget++;
                    }
                    posSource += width * divY;
                    ptarget += targetWidth;
                }
            }
        }

    }
}
