/*
 * Recolours pixels of a Bitmap or an ExclusiveNativeBuffer, accessed through nqLockBitmap,
 * wherever a mask Bitmap has a pixel other than ZeroColor. Each internal worker locks source and
 * mask and clips the mask, placed at (aMaskOffX, aMaskOffY), to the source bounds. It then changes
 * the selected source pixels by multiplying, adding, alpha-blending or copying the mask colour.
 * Finally it unlocks in reverse order and returns how many pixels it changed. The public overloads
 * only wrap their arguments in nqLockBitmap and differ in whether the destination is a Bitmap or a
 * native buffer.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace TubeBase
{
    public static class nqFastBitmapFilter
    {
        /// <summary>
        /// Multiplies every pixel's R, G and B by the given factors and keeps alpha. Unlike the
        /// masked filters the result is not clamped, so the factors have to keep each product
        /// within 0..255.
        /// </summary>
        private static void RGBColorFilter(System.Drawing.Bitmap aSrc, double r, double g, double b)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            srcBuffer.LockBits();

            byte a, rc, gc, bc;
            Color color;

            for (int y = 0; y < srcBuffer.Height; ++y)
            {
                for (int x = 0; x < srcBuffer.Width; ++x)
                {
                    color = srcBuffer.GetPixel(x, y);
                    a = color.A;
                    rc = (byte)(color.R * r);
                    gc = (byte)(color.G * g);
                    bc = (byte)(color.B * b);
                    srcBuffer.SetPixel(x, y, Color.FromArgb(a, rc, gc, bc));
                }
            }
            srcBuffer.UnlockBits();
        }

        /// <summary>
        /// Mask pixels equal to this transparent black are skipped by all masked filters; because
        /// it is a public mutable static, reassigning it changes that test for every filter.
        /// </summary>
        public static Color ZeroColor = Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// Scales mask-selected pixels and caps each product at 255, so R 200 × 1.5 = 300 becomes
        /// 255, while factors below 1 darken.
        /// </summary>
        internal static int _MaskedRGBMultColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask, int aMaskOffX, int aMaskOffY, double r, double g, double b)
        {
            aSrc.LockBits();
            aMask.LockBits();

            byte a, rc, gc, bc;
            Color color;
            int c = 0;

            // Clips the mask so that mask pixel (x, y) maps to source (x + offX, y + offY) inside
            // the source. With a 50-row mask, a 100-row source and offY 70, rows 0..29 are used
            // (source 70..99); with offY −10, rows 10..49 are used (source 0..39).
            int maskHeight = Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maskWidth = Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            // Negative offsets skip the leading mask rows and columns that would land above or
            // left of the source.
            int rowStart = Math.Max(0, -aMaskOffY);
            int colStart = Math.Max(0, -aMaskOffX);
            for (int y = rowStart; y < maskHeight; ++y)
            {
                for (int x = colStart; x < maskWidth; ++x)
                {
                    // Only the mask selects pixels; the source pixel's own colour is never tested.
                    if (aMask.GetPixel(x, y) != ZeroColor)
                    {
                        ++c;
                        color = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                        a = color.A;
                        rc = (byte)Math.Min(255.0, color.R * r);
                        gc = (byte)Math.Min(255.0, color.G * g);
                        bc = (byte)Math.Min(255.0, color.B * b);
                        aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(a, rc, gc, bc));
                    }
                }
            }
            aMask.UnlockBits();
            aSrc.UnlockBits();
            // Count of source pixels changed, which is also the number of non-zero mask pixels
            // inside the clipped area.
            return c;
        }

        /// <param name="aSrc">Destination image to multiply color component</param>
        /// <param name="r">Color multiply factor for red color component</param>
        /// <param name="g">Color multiply factor for green color component</param>
        /// <param name="b">Color multiply factor for blue color component</param>
        public static int MaskedRGBMultColorFilter(Bitmap aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, double r, double g, double b)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBMultColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, r, g, b);
        }

        /// <summary>
        /// Same multiply filter with a native buffer as destination; nqLockBitmap hides the
        /// difference from the worker.
        /// </summary>
        public static int MaskedRGBMultColorFilter(Native.ExclusiveNativeBuffer aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, double r, double g, double b)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBMultColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, r, g, b);
        }

        /// <summary>
        /// Adds signed offsets per channel and clamps each result to 0..255, so R 250 + 20 gives
        /// 255 and G 10 − 30 gives 0. The sums are kept in int so they cannot wrap the way byte
        /// arithmetic would.
        /// </summary>
        internal static int _MaskedRGBAddColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask, int aMaskOffX, int aMaskOffY, int r, int g, int b)
        {
            aSrc.LockBits();
            aMask.LockBits();

            int af, rc, gc, bc;
            Color color;
            int c = 0;

            int maskHeight = Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maskWidth = Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int rowStart = Math.Max(0, -aMaskOffY);
            int colStart = Math.Max(0, -aMaskOffX);
            for (int y = rowStart; y < maskHeight; ++y)
            {
                for (int x = colStart; x < maskWidth; ++x)
                {
                    if (aMask.GetPixel(x, y) != ZeroColor)
                    {
                        ++c;
                        color = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                        af = color.A;
                        rc = color.R + r;
                        rc = rc < 0 ? 0 : rc > 255 ? 255 : rc;
                        gc = color.G + g;
                        gc = gc < 0 ? 0 : gc > 255 ? 255 : gc;
                        bc = color.B + b;
                        bc = bc < 0 ? 0 : bc > 255 ? 255 : bc;
                        aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(af, rc, gc, bc));
                    }
                }
            }
            aMask.UnlockBits();
            aSrc.UnlockBits();
            return c;
        }

        /// <param name="aSrc">Destination image to add color component</param>
        /// <param name="r">Color add factor for red color component</param>
        /// <param name="g">Color add factor for green color component</param>
        /// <param name="b">Color add factor for blue color component</param>
        public static int MaskedRGBAddColorFilter(Bitmap aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, int r, int g, int b)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBAddColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, r, g, b);
        }

        /// <summary>
        /// Native-buffer variant of the additive filter, with the same clamping and count.
        /// </summary>
        public static int MaskedRGBAddColorFilter(Native.ExclusiveNativeBuffer aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, int r, int g, int b)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBAddColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, r, g, b);
        }

        /// <summary>
        /// Alpha-blends overlayColor into red and green only, weighted by overlayColor.A / 255, and
        /// keeps the source blue. The three-argument Color.FromArgb makes the result fully opaque
        /// whatever the source alpha was.
        /// </summary>
        internal static int _MaskedRGBOverlayColorFilterKeepBlueChannel(nqLockBitmap aSrc, nqLockBitmap aMask, int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            aSrc.LockBits();
            aMask.LockBits();

            int c = 0;

            int maskHeight = Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maskWidth = Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int rowStart = Math.Max(0, -aMaskOffY);
            int colStart = Math.Max(0, -aMaskOffX);
            for (int y = rowStart; y < maskHeight; ++y)
            {
                for (int x = colStart; x < maskWidth; ++x)
                {
                    if (aMask.GetPixel(x, y) != ZeroColor)
                    {
                        ++c;
                        Color color = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                        // Example: A 128 gives an overlay weight of about 0.502, so source R 100
                        // with overlay R 255 gives 0.498×100 + 0.502×255 ≈ 177.8, truncated to
                        // 177.
                        double factorOverlayColor = overlayColor.A / 255.0;
                        double factorSrcColor = 1.0 - factorOverlayColor;
                        int rc = (int) (factorSrcColor*color.R + factorOverlayColor*overlayColor.R);
                        int gc = (int) (factorSrcColor*color.G + factorOverlayColor*overlayColor.G);

                        aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(rc, gc, (int)color.B));
                    }
                }
            }
            aMask.UnlockBits();
            aSrc.UnlockBits();
            return c;
        }

        /// <summary>
        /// Same blend applied to all three channels: A 0 keeps the source colours and A 255
        /// replaces them with the overlay colour, and the result is opaque in both cases.
        /// </summary>
        internal static int _MaskedRGBOverlayColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask, int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            aSrc.LockBits();
            aMask.LockBits();

            int c = 0;

            int maskHeight = Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maskWidth = Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int rowStart = Math.Max(0, -aMaskOffY);
            int colStart = Math.Max(0, -aMaskOffX);
            for (int y = rowStart; y < maskHeight; ++y)
            {
                for (int x = colStart; x < maskWidth; ++x)
                {
                    if (aMask.GetPixel(x, y) != ZeroColor)
                    {
                        ++c;
                        Color color = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                        double factorOverlayColor = overlayColor.A/255.0;
                        double factorSrcColor = 1.0 - factorOverlayColor;
                        int rc = (int)(factorSrcColor*color.R + factorOverlayColor*overlayColor.R);
                        int gc = (int)(factorSrcColor*color.G + factorOverlayColor*overlayColor.G);
                        int bc = (int)(factorSrcColor*color.B + factorOverlayColor*overlayColor.B);

                        aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(rc, gc, bc));
                    }
                }
            }
            aMask.UnlockBits();
            aSrc.UnlockBits();
            return c;
        }

        public static int MaskedRGBOverlayColorFilter(Bitmap aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBOverlayColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, overlayColor);
        }

        public static int MaskedRGBOverlayColorFilterKeepBlueChannel(Bitmap aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBOverlayColorFilterKeepBlueChannel(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, overlayColor);
        }

        /// <summary>
        /// Native-buffer variant of the full three-channel overlay.
        /// </summary>
        public static int MaskedRGBOverlayColorFilter(Native.ExclusiveNativeBuffer aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBOverlayColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, overlayColor);
        }

        /// <summary>
        /// Native-buffer variant of the overlay that leaves blue untouched.
        /// </summary>
        public static int MaskedRGBOverlayColorFilterKeepBlueChannel(Native.ExclusiveNativeBuffer aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBOverlayColorFilterKeepBlueChannel(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY, overlayColor);
        }

        /// <summary>
        /// Copies each non-zero mask pixel's full ARGB colour, alpha included, into the source at
        /// the offset position.
        /// </summary>
        internal static int _MaskedRGBSetColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask, int aMaskOffX, int aMaskOffY)
        {
            aSrc.LockBits();
            aMask.LockBits();

            Color color;
            int c = 0;

            int maskHeight = Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maskWidth = Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int rowStart = Math.Max(0, -aMaskOffY);
            int colStart = Math.Max(0, -aMaskOffX);
            for (int y = rowStart; y < maskHeight; ++y)
            {
                for (int x = colStart; x < maskWidth; ++x)
                {
                    // The mask colour is read once and used both for the zero test and as the
                    // value written.
                    color = aMask.GetPixel(x, y);
                    if (color != ZeroColor)
                    {
                        ++c;
                        aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, color);
                    }
                }
            }
            aMask.UnlockBits();
            aSrc.UnlockBits();
            return c;
        }
        
        /// <param name="aSrc">Destination image to set color component</param>
        public static int MaskedRGBSetColorFilter(Bitmap aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBSetColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY);
        }

        /// <summary>
        /// Native-buffer variant of the copy filter; the returned count is the number of pixels
        /// overwritten.
        /// </summary>
        public static int MaskedRGBSetColorFilter(Native.ExclusiveNativeBuffer aSrc, Bitmap aMask, int aMaskOffX, int aMaskOffY)
        {
            nqLockBitmap srcBuffer = new nqLockBitmap(aSrc);
            nqLockBitmap maskBuffer = new nqLockBitmap(aMask);
            return _MaskedRGBSetColorFilter(srcBuffer, maskBuffer, aMaskOffX, aMaskOffY);
        }
    }
}
