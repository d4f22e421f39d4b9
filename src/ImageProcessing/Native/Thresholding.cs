/*
 * Turns an 8-bit gray or 32-bit color image into an 8-bit mask, with 255 where the thresholds
 * report out of limit and 0 elsewhere. The pixel format is taken from stride versus width.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class Thresholding : ImageTask
    {

        public Thresholding()
        {
        }

        public Thresholding(ColorThresholds thresholds)
        {
            Thresholds = thresholds;
        }

        public ColorThresholds Thresholds { get; set; }

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            unsafe
            {
                ColorThresholds thresholds = Thresholds;
                // A gray row is width bytes padded by at most 3 bytes, e.g. width 101 with stride
                // 104; a color row of 101 pixels has a stride near 404.
                bool isGrayScale = stride - width < 4;
                // Color rows are stepped as exactly width uints apart.
                int sourceStrideInUints = isGrayScale ? stride : width;
                // The target pitch comes from GetStrideGrayFromWidth, independent of the source
                // stride.
                int targetStrideInUints = GetStrideGrayFromWidth(width);
                byte* targetPtr = (byte*)targetImagePointer;
                if (isGrayScale)
                {
                    byte* sourcePer = (byte*)sourceImagePointer;
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Gray images are tested against the red limits only.
                            if (thresholds.Red.IsOutOfLimit(sourcePer[x]))
                            {
                                targetPtr[x] = 255;
                            }
                            else
                            {
                                targetPtr[x] = 0;
                            }
                        }
                        sourcePer += sourceStrideInUints;
                        targetPtr += targetStrideInUints;
                    }
                }
                else
                {
                    uint* sourcePer = (uint*)sourceImagePointer; // source address for every row beginning
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Bits 16-23 are red, 8-15 green and 0-7 blue, with alpha dropped;
                            // 0xFF102030 gives r 0x10, g 0x20, b 0x30.
                            var r = ((byte)(sourcePer[x] >> 16));
                            var g = ((byte)(sourcePer[x] >> 8));
                            var b = ((byte)(sourcePer[x]));
                            if (thresholds.IsOutOfLimit(r, g, b))
                            {
                                targetPtr[x] = 255;
                            }
                            else
                            {
                                targetPtr[x] = 0;
                            }
                        }
                        sourcePer += sourceStrideInUints;
                        targetPtr += targetStrideInUints;
                    }
                }

            }
        }
    }
}
