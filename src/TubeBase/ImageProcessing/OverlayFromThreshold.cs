/*
 * Builds a 32-bit output image inside the task's ROI by combining a source image with a pixel map
 * of 32-bit codes. Each code either is written through as the output color, lets the source pixel
 * show, or selects an overlay color that is blended with the source using OverlayOpaqueness and
 * PixelMapOverlayIntensity. Gray sources are expanded to equal R, G and B, while 32-bit sources
 * are split into channels. Map positions that the offsets push outside the image show the source.
 * Wherever a blend happens, a zero byte is also written into ResultImagePointer at the matching
 * position.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class OverlayFromThreshold : ImageTask
    {
        /// <summary>
        /// Map codes. Erased shows the source. Codes strictly between Overlay1Opaque and Erased are
        /// written as the output color. Execute compares the rest against these values.
        /// </summary>
        public const uint PixelMapColorErased = 0xffffffff;
        public const uint PixelMapColorOverlay1 = 0xff00fff2;
        public const uint PixelMapColorOverlay2 = 0xffff00f1;
        public const uint PixelMapColorOverlay3 = 0xffffff00;
        public const uint PixelMapColorOverlay1Opaque = 0xfffffff0;

        public OverlayFromThreshold(Color[] overlayColors, byte pixelMapOverlayIntensity, double overlayOpaqueness)
        {
            OverlayColors = overlayColors;
            OverlayOpaqueness = overlayOpaqueness;
            PixelMapOverlayIntensity = pixelMapOverlayIntensity;
        }

        public IntPtr PixelMap { get; set; }
        public IntPtr ResultImagePointer { get; set; }
        public Color[] OverlayColors { get; set; }
        public byte PixelMapOverlayIntensity { get; set; }
        /// <summary>
        /// Scales the blend weight: with 1.0 and intensity 0, opaqueness is 1 and transparency 0.
        /// </summary>
        public double OverlayOpaqueness { get; set; } = 1.0;
        /// <summary>
        /// Added to SourceImageOffset to find the map position; the int casts drop any fraction.
        /// </summary>
        public System.Windows.Point PixelMapOffset { get; set; }
        public System.Drawing.Point SourceImageOffset { get; set; }
        /// <summary>
        /// An empty size means unset; Execute then uses the call's width and height, and the width
        /// sets the target row step.
        /// </summary>
        public Size TargetImageSize { get; set; }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
            int height)
        {
            // prepare
            if (TargetImageSize == new Size())
                TargetImageSize = new Size(width, height);
            // Gray rows are one byte per pixel plus at most three padding bytes, while 32-bit rows
            // take four bytes per pixel. Example: width 10, so a gray stride of 12 gives 2, and a
            // color stride of 40 gives 30.
            bool isGray = stride - width < 4; // probably
            // setup memory access
            int strideTarget = width;
            // The result buffer is 8-bit; for color input its stride is derived from the width.
            int strideSource = isGray ? stride : GetStrideGrayFromWidth(width);
            var varTargetExecI = GetExecutionInfo(strideTarget, width, height, isGray: false);
            var varSourceExecI = GetExecutionInfo(strideSource, width, height, isGray: true);
            // calculate local information
            Point p = SourceImageOffset;
            // q is the map position that corresponds to source position p.
            Point q = new Point(p.X + (int)PixelMapOffset.X, p.Y + (int)PixelMapOffset.Y);
            int sourceRowLength = isGray ? stride : width;
            Size tSize = TargetImageSize;
            int tWidth = tSize.Width;
            // Element offsets of the first pixel in the source (and result) and in the map; both
            // use the source row length.
            int sourceStart = p.Y * sourceRowLength + p.X;
            int pixelMapStart = q.Y * sourceRowLength + q.X;
            bool raise = false;
            var roi = Roi.Value;

            // setup pointers
            uint* varTargetPos = (uint*)varTargetExecI.GetStartPointer((int*)targetImagePointer, tWidth);
            uint* varOverlayPos = (uint*)(varTargetExecI.GetStartPointer((int*)PixelMap, strideTarget) + pixelMapStart);
            byte* varResultPos = varSourceExecI.GetStartPointer((byte*)ResultImagePointer, strideSource) + sourceStart;

            // c is the largest of the three overlay codes, 0xffffff00. Codes above it, other than
            // Overlay1Opaque, leave the source visible.
            uint c = Math.Max(PixelMapColorOverlay1,
                Math.Max(PixelMapColorOverlay2, PixelMapColorOverlay3));

            if (isGray)
            {
                byte* varSourcePos = varSourceExecI.GetStartPointer((byte*)sourceImagePointer, strideSource) + sourceStart;
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    int t;
                    // raise marks a row whose map row lies outside the image; every pixel in that
                    // row shows the source.
                    raise = (t = y + q.Y) < 0 || t >= height;

                    byte* varS = varSourcePos;
                    byte* varResult = varResultPos;
                    // In a raised row the map pointer points at the map base but its value is not
                    // used.
                    uint* varMap = (uint*)(raise ? PixelMap : (IntPtr)varOverlayPos);
                    uint* varT = varTargetPos;


                    for (int xx = roi.Left; xx < roi.Right; xx++)
                    {
                        uint color = 0xff000000, mapColor;
                        byte pixelColor;
                        bool pixelRaise = raise;
                        // A map column outside the image likewise forces this pixel to show the
                        // source.
                        if ((t = xx + q.X) < 0 || t >= width)
                        {
                            pixelRaise = true;
                        }

                        mapColor = pixelRaise ? 0xff000000 : *varMap;

                        pixelColor = *varS;

                        // Codes strictly between Overlay1Opaque and Erased become the output
                        // color; ORing them with the opaque alpha in color leaves them unchanged.
                        if (mapColor > PixelMapColorOverlay1Opaque && mapColor < PixelMapColorErased && !pixelRaise)
                        {
                            color |= mapColor;
                        }
                        else if (pixelRaise || (mapColor != PixelMapColorOverlay1Opaque && (mapColor == PixelMapColorErased || mapColor > c)))
                        {
                            // Source shows: raised positions, Erased, or codes above c other than
                            // Overlay1Opaque. The gray value is copied into R, G and B.
                            color += (uint)pixelColor << 16;
                            color += (uint)pixelColor << 8;
                            color += pixelColor;
                        }
                        else
                        {
                            // All remaining codes (Overlay1Opaque and codes up to c) blend an
                            // overlay color with the source, and the result image is zeroed at
                            // this pixel.
                            byte intensity = 0;
                            Color overlayColor = OverlayColors[0]; // fist color may be default return value
                            *varResult = 0;

                            // If the code selects no entry, the defaults stay: OverlayColors[0]
                            // and intensity 0.
                            DeterminePixelColorAndIntensity(mapColor, ref intensity, ref overlayColor);

                            double opaqueness, transparency;
                            DeterminePixelOpaqueness(intensity, out opaqueness, out transparency);

                            color += ((uint)CalculateOverlayPixel(overlayColor.R, pixelColor, opaqueness, transparency)) << 16;
                            color += ((uint)CalculateOverlayPixel(overlayColor.G, pixelColor, opaqueness, transparency)) << 8;
                            color += CalculateOverlayPixel(overlayColor.B, pixelColor, opaqueness, transparency);
                        }
                        *varT = color;

                        // All four pointers move one pixel together: source and result by one
                        // byte, target and map by one 32-bit value.
                        ++varS;
                        ++varResult;
                        ++varT;
                        ++varMap;
                    }

                    // Each buffer advances by its own row length: the source by sourceRowLength,
                    // the result by strideSource, the map by width, and the target by the target
                    // width.
                    varSourcePos += sourceRowLength;
                    varResultPos += strideSource;
                    varOverlayPos += strideTarget;
                    varTargetPos += tWidth;
                }
            }
            else
            {
                // A 32-bit source uses width as its row length, like the target, and starts at the
                // same p offset.
                uint* varSource = (uint*)(varTargetExecI.GetStartPointer((int*)sourceImagePointer, strideTarget) +
                                  (p.Y * sourceRowLength + p.X));
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    int t;
                    raise = (t = y + q.Y) < 0 || t >= height;
                    uint* varS = varSource;
                    byte* varResult = varResultPos;
                    uint* varMap = (uint*)(raise ? PixelMap : (IntPtr)varOverlayPos);
                    uint* varT = varTargetPos;

                    for (int xx = roi.Left; xx < roi.Right; xx++)
                    {
                        bool pixelRaise = raise;
                        uint color = 0xff000000;

                        // Splits the source ARGB value into R, G and B for blending; its alpha is
                        // not used there.
                        byte pixelR = (byte)((*varS & 0x00ff0000) >> 16);
                        byte pixelG = (byte)((*varS & 0x0000ff00) >> 8);
                        byte pixelB = (byte)((*varS & 0x000000ff) >> 0);

                        // The map is read only when the column lies inside the image.
                        uint mapColor = 0xff000000;
                        if ((t = (xx + q.X)) < 0 || t >= width)
                        {
                            pixelRaise = true;
                        }
                        else
                        {
                            mapColor = *varMap;
                        }

                        if (mapColor > PixelMapColorOverlay1Opaque && mapColor < PixelMapColorErased && !pixelRaise)
                        {
                            color |= mapColor;
                        }
                        else if (pixelRaise || (mapColor != PixelMapColorOverlay1Opaque && (mapColor == PixelMapColorErased || mapColor > c)))
                        {
                            // Source shows: the original 32-bit value, including its alpha, is
                            // copied unchanged.
                            color = *varS;
                        }
                        else
                        {

                            byte intensity = 0;
                            Color overlayColor = OverlayColors[0]; // fist color may be default return value

                            *varResult = 0;

                            DeterminePixelColorAndIntensity(mapColor, ref intensity, ref overlayColor);

                            double opaqueness, transparency;
                            DeterminePixelOpaqueness(intensity, out opaqueness, out transparency);

                            // Each channel is blended with the same weights; alpha stays opaque
                            // from color's initial value.
                            color += ((uint)CalculateOverlayPixel(overlayColor.R, pixelR, opaqueness, transparency)) << 16;
                            color += ((uint)CalculateOverlayPixel(overlayColor.G, pixelG, opaqueness, transparency)) << 8;
                            color += CalculateOverlayPixel(overlayColor.B, pixelB, opaqueness, transparency);
                        }

                        *varT = color;

                        ++varS;
                        ++varResult;
                        ++varT;
                        ++varMap;
                    }
                    varSource += sourceRowLength;
                    varResultPos += strideSource;
                    varOverlayPos += strideTarget;
                    varTargetPos += tWidth;
                }
            }
        }

        /// <summary>
        /// The shift pair keeps the code's two lowest bits, giving an index 0..3 into
        /// OverlayColors. A valid index sets both the color and the intensity
        /// (PixelMapOverlayIntensity). An index past the array leaves the caller's defaults, except
        /// that Overlay1Opaque sets intensity 0.
        /// </summary>
        private void DeterminePixelColorAndIntensity(uint pixelColorMap, ref byte intensity, ref Color color)
        {
            int i = (int)((pixelColorMap << 30) >> 30);
            if ((i >= 0) && (i < OverlayColors.Length))
            {
                color = OverlayColors[i];
                intensity = PixelMapOverlayIntensity;
            }
            else if (pixelColorMap == PixelMapColorOverlay1Opaque)
            {
                intensity = 0;
            }
        }

        /// <summary>
        /// opaqueness = OverlayOpaqueness × (255 − intensity) / 255, capped at 255, and
        /// transparency = 1 − opaqueness. Example: OverlayOpaqueness 1 and intensity 51 give 0.8
        /// and 0.2.
        /// </summary>
        private void DeterminePixelOpaqueness(byte intensity, out double opaqueness, out double transparency)
        {
            opaqueness = Math.Min((double)255, OverlayOpaqueness * ((((double)255 - intensity) / 255)));
            transparency = ((double)1) - opaqueness;
        }
    }
}
