/*
 * Checks the masked colour filters of nqFastBitmapFilter on a 24-bit Bitmap and on an
 * ExclusiveNativeBuffer. Each filter places a mask at an offset and changes only the target pixels
 * under white mask pixels. It clamps channels to 0..255 and returns the number of pixels it
 * changed.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Native;
using Xunit;

namespace TubeBase.Tests
{
    public class BitmapFilterTests
    {
        /// <summary>
        /// Builds a bitmap of the given format and paints every pixel with SetPixel. With a
        /// transparent colour the result is a mask that acts only where pixels are later set to
        /// white.
        /// </summary>
        private static Bitmap Filled(int width, int height, Color color, PixelFormat format = PixelFormat.Format32bppArgb)
        {
            var bitmap = new Bitmap(width, height, format);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, color);
            return bitmap;
        }

        [Fact]
        public void MaskedFiltersChangeOnlyThePixelsUnderTheMask()
        {
            using (var image = Filled(5, 4, Color.FromArgb(255, 100, 100, 100), PixelFormat.Format24bppRgb)) // rows of 15 bytes padded to 16
            using (var mask = Filled(2, 2, Color.FromArgb(0, 0, 0, 0)))
            {
                mask.SetPixel(0, 0, Color.White);
                mask.SetPixel(1, 1, Color.White);

                // The mask sits at (1,1), so its white pixels (0,0) and (1,1) hit image pixels
                // (1,1) and (2,2). The factors apply to red, green and blue in that order, turning
                // 100 into 50, 100 and 200, while (2,1) lies under a transparent mask pixel and
                // keeps 100.
                Assert.Equal(2, nqFastBitmapFilter.MaskedRGBMultColorFilter(image, mask, 1, 1, 0.5, 1.0, 2.0));
                Assert.Equal(Color.FromArgb(255, 50, 100, 200).ToArgb(), image.GetPixel(1, 1).ToArgb());
                Assert.Equal(Color.FromArgb(255, 50, 100, 200).ToArgb(), image.GetPixel(2, 2).ToArgb());
                Assert.Equal(Color.FromArgb(255, 100, 100, 100).ToArgb(), image.GetPixel(2, 1).ToArgb());

                // The offsets are added and then clamped: red 50 + 250 = 300 gives 255, green 100
                // - 150 = -50 gives 0, and blue stays 200.
                Assert.Equal(2, nqFastBitmapFilter.MaskedRGBAddColorFilter(image, mask, 1, 1, 250, -150, 0));
                Assert.Equal(Color.FromArgb(255, 255, 0, 200).ToArgb(), image.GetPixel(1, 1).ToArgb());

                nqFastBitmapFilter.MaskedRGBMultColorFilter(image, mask, 1, 1, 1.0, 1.0, 2.0);
                Assert.Equal(Color.FromArgb(255, 255, 0, 255).ToArgb(), image.GetPixel(1, 1).ToArgb()); // 400 is clamped to 255
            }
        }

        [Fact]
        public void MaskedOverlayOnANativeBufferKeepsTheMaskInsideTheBuffer()
        {
            using (var buffer = new ExclusiveNativeBuffer(0, 4, 4))
            using (var mask = Filled(3, 3, Color.White))
            {
                // Memory is written only between Lock and Unlock. The 4 x 4 buffer holds one
                // 32-bit ARGB value per pixel with rows 16 bytes apart, so pixel (x,y) sits at
                // byte offset (y * 4 + x) * 4.
                buffer.Lock();
                for (int i = 0; i < 16; i++) Marshal.WriteInt32(buffer.MemoryPtr, i * 4, Color.Gray.ToArgb());
                buffer.Unlock();

                // the mask reaches one pixel beyond the right and bottom edges: only its 2 x 2 part inside counts
                Assert.Equal(4, nqFastBitmapFilter.MaskedRGBOverlayColorFilter(buffer, mask, 2, 2, Color.Red));
                buffer.Lock();
                // Pixel (3,3) lies under the mask and is no longer gray, while (1,1) lies above
                // and left of the mask origin and keeps its gray.
                Assert.NotEqual(Color.Gray.ToArgb(), Marshal.ReadInt32(buffer.MemoryPtr, (3 * 4 + 3) * 4));
                Assert.Equal(Color.Gray.ToArgb(), Marshal.ReadInt32(buffer.MemoryPtr, (1 * 4 + 1) * 4));
                buffer.Unlock();
            }
        }
    }
}
