/*
 * Converts a 32-bit color image to gray inside the region of interest, using one of five rules
 * chosen by Mode. Red, green and blue are taken from bits 16 to 23, 8 to 15 and 0 to 7 of each
 * pixel. The gray result goes either to an 8-bit target whose lines are stride bytes apart, or to
 * a 32-bit target as an opaque pixel with all three channels equal. The gray and color destination
 * pointers advance in step, but only one of them is written per pixel, depending on
 * TargetIsColorImage.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class ColorToGrayConversion : ImageTask
    {
        #region Constructor

        public ColorToGrayConversion() { }

        #endregion

        #region Properties

        /// <summary>
        /// Defaults to Average, the first enum value; a value outside the five handled cases leaves
        /// every result at zero.
        /// </summary>
        public ColorToGrayConversionMode Mode { get; set; }

        public bool TargetIsColorImage { get; set; }

        #endregion

        public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ExecutionInfo execInfo = GetExecutionInfo(stride, width, height, true);

            Rectangle roi = execInfo.Roi;
            ColorToGrayConversionMode mode = Mode;
            bool targetIsColorImage = TargetIsColorImage;

            // Color images are addressed in int units, one per pixel, with width as the line
            // length, while the gray target uses the byte stride.
            int* ptrSrcStart = execInfo.GetStartPointer((int*)sourceImagePointer, width);
            byte* ptrDstGrayStart = execInfo.GetStartPointer((byte*)targetImagePointer, stride);
            int* ptrDstColorStart = execInfo.GetStartPointer((int*)targetImagePointer, width);

            int* ptrSrc;
            byte* ptrDstGray;
            int* ptrDstColor;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                ptrSrc = ptrSrcStart;
                ptrDstGray = ptrDstGrayStart;
                ptrDstColor = ptrDstColorStart;

                for (int x = roi.Left; x < roi.Right; x++)
                {
                    double valR = ((*ptrSrc >> 16) & 0xff);
                    double valG = ((*ptrSrc >> 8) & 0xff);
                    double valB = (*ptrSrc & 0xff);

                    byte gray = 0x0;

                    switch (mode)
                    {
                        case ColorToGrayConversionMode.Average:
                            // The cast truncates: (10, 20, 31) averages to 20.33 and gives 20.
                            gray = (byte)((valR + valG + valB) / 3d);
                            break;

                        case ColorToGrayConversionMode.Median:
                            // Sorting the three channels and taking the middle one gives the
                            // median; (200, 10, 50) sorts to 10, 50, 200 and gives 50.
                            double[] vals = { valR, valG, valB };
                            Array.Sort(vals);
                            gray = (byte)vals[1];
                            break;

                        case ColorToGrayConversionMode.Minimum:
                            gray = (byte)Math.Min(Math.Min(valR, valG), valB);
                            break;

                        case ColorToGrayConversionMode.Maximum:
                            gray = (byte)Math.Max(Math.Max(valR, valG), valB);
                            break;

                        case ColorToGrayConversionMode.Perceptive:
                            // Weighted sum of the channels; pure red (255, 0, 0) gives 76.2,
                            // truncated to 76.
                            gray = (byte)(0.2989 * valR + 0.587 * valG + 0.114 * valB);
                            break;
                    }

                    if (targetIsColorImage)
                    {
                        // Fully opaque alpha; unchecked is needed because 0xff000000 is larger
                        // than int.MaxValue.
                        int color = unchecked((int)0xff000000);
                        // The gray byte is promoted to int before shifting, so gray 128 builds
                        // 0xFF808080.
                        color += (gray << 16);
                        color += (gray << 8);
                        color += gray;
                        *ptrDstColor = color;
                    }
                    else
                    {
                        *ptrDstGray = gray;
                    }

                    ptrSrc++;
                    ptrDstGray++;
                    ptrDstColor++;
                }
                ptrSrcStart += width;
                ptrDstGrayStart += stride;
                ptrDstColorStart += width;
            }
        }
    }
}
