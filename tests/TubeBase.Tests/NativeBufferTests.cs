/*
 * Tests ExclusiveNativeBuffer and the types built over it on tiny images, reading cells straight
 * from unmanaged memory at y*Stride + x*4. The cases are fill and clear, the thread-bound lock,
 * bitmap round trips, a byte view of the buffer, the three rewinder buffers, the pattern search in
 * three modes, and a bitmap copy that drops alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Native;
using TubeBase.ImageProcessing;
using TubeBase.PatternMatching;
using Xunit;

namespace TubeBase.Tests
{
    public class NativeBufferTests
    {
        /// <summary>
        /// This gives a deterministic 24-bit value for any coordinate, negative ones included, so
        /// each window of the template is distinct and a shifted copy matches only at its shift.
        /// </summary>
        private static int Noise(int x, int y) { return ((x * 73856093) ^ (y * 19349663)) & 0xFFFFFF; }

        private static int Cell(ExclusiveNativeBuffer b, int x, int y) { return Marshal.ReadInt32(b.MemoryPtr, y * b.Stride + x * 4); }

        [Fact]
        public void NativeBufferFillsLocksAndRoundTripsABitmap()
        {
            using (var buffer = new ExclusiveNativeBuffer(0, 8, 4, false))
            {
                buffer.Fill(0x00112233);
                Assert.Equal(0x00112233, Cell(buffer, 7, 3));
                // Clear repeats one byte into all four bytes of a cell (0x80 gives 0x80808080),
                // while Fill writes a whole int.
                buffer.Clear(0x80);
                Assert.Equal(unchecked((int)0x80808080), Cell(buffer, 0, 0));

                buffer.Lock();
                Assert.True(buffer.IsLocked);
                bool unlockedByOtherThread = true;
                // TryUnlock from another thread returns false; only the thread that locked the
                // buffer unlocks it, as the Unlock below shows.
                var other = new Thread(() => unlockedByOtherThread = buffer.TryUnlock());
                other.Start();
                other.Join();
                Assert.False(unlockedByOtherThread);
                buffer.Unlock();
                Assert.False(buffer.IsLocked);
            }

            using (var bitmap = new Bitmap(5, 3, PixelFormat.Format32bppArgb))
            {
                bitmap.SetPixel(4, 2, Color.FromArgb(255, 10, 20, 30));
                bitmap.SetPixel(1, 0, Color.FromArgb(255, 200, 100, 50));
                using (var buffer = ExclusiveNativeBuffer.CreateFromBitmap(bitmap))
                using (var back = buffer.ToBitmap(false))
                {
                    // CreateFromBitmap sets the columns in use to the bitmap width.
                    Assert.Equal(5, buffer.ColumnsInUse);
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), Cell(buffer, 4, 2));
                    Assert.Equal(new Size(5, 3), back.Size);
                    Assert.Equal(Color.FromArgb(255, 200, 100, 50), back.GetPixel(1, 0));
                }
            }
        }

        [Fact]
        public void ByteImageBufferShowsTheBufferAsAGrayImage()
        {
            using (var buffer = new ExclusiveNativeBuffer(0, 4, 3, false))
            {
                // The 4x3 int buffer is seen as bytes: the image is 4×4 = 16 bytes wide and 2 rows
                // tall, matching the second argument. Stride+5 addresses row 1, byte 5, which must
                // show 7, while byte 6 keeps 200.
                var bytes = new ByteImageBuffer(buffer, 2);
                bytes.Clear(200);
                Marshal.WriteByte(bytes.MemoryPtr, bytes.Stride + 5, 7);
                using (var image = bytes.ToImage())
                {
                    Assert.True(image.IsGray);
                    Assert.Equal(new Size(16, 2), image.Bitmap.Size);
                    BitmapData data = image.Lock();
                    Assert.Equal(7, Marshal.ReadByte(data.Scan0, data.Stride + 5));
                    Assert.Equal(200, Marshal.ReadByte(data.Scan0, data.Stride + 6));
                    image.Unlock(data);
                }
                // The buffer is unlocked again once the image is disposed.
                Assert.False(buffer.IsLocked);
            }
        }

        [Fact]
        public void RewinderImageBufferAllocatesResizesAndFreesItsThreeBuffers()
        {
            var rewinder = new RewinderImageBuffer(10, 20);
            // The rows in use are the second argument plus 102: 20 gives 122 here, and after
            // UpdateSize(16, 8) the height is 8+102 = 110.
            Assert.Equal(122, rewinder.DefectMaskImageBuffer.RowsInUse);
            Assert.Equal(10, rewinder.ReferenceImageBuffer.ColumnsInUse);
            rewinder.UpdateSize(16, 8);
            Assert.Equal(110, rewinder.DefectImageBuffer.Height);
            Assert.Equal(16, rewinder.DefectImageBuffer.Width);
            rewinder.Dispose();
            // Dispose sets the buffer references to null.
            Assert.Null(rewinder.ReferenceImageBuffer);
        }

        [Theory]
        [InlineData(FastPatternSearch.SearchMode.IntSAD)]
        [InlineData(FastPatternSearch.SearchMode.IntZSAD)]
        [InlineData(FastPatternSearch.SearchMode.ByteSAD)]
        public void FastPatternSearchFindsThePatternAtItsShift(FastPatternSearch.SearchMode mode)
        {
            using (var template = new ExclusiveNativeBuffer(0, 40, 30, false))
            using (var live = new ExclusiveNativeBuffer(0, 40, 30, false))
            {
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                    {
                        Marshal.WriteInt32(template.MemoryPtr, y * template.Stride + x * 4, Noise(x, y));
                        // Live pixel (x,y) holds the template value at (x-3, y+2), so the pattern
                        // cut at (12,10) reappears at (15,8). The search reports a shift of (+3,
                        // -2) with a perfect quality of 1.0.
                        Marshal.WriteInt32(live.MemoryPtr, y * live.Stride + x * 4, Noise(x - 3, y + 2));
                    }
                var search = new FastPatternSearch(template, new Rectangle(12, 10, 12, 8));
                PatternMatchingResult result = search.Run(live, mode);
                Assert.Equal(3, result.BestMatchX);
                Assert.Equal(-2, result.BestMatchY);
                // Quality is compared to 6 decimal places.
                Assert.Equal(1.0, result.Quality, 6);
            }
        }

        [Fact]
        public void BitmapToBufferCopiesPixelsAndClearsAlpha()
        {
            using (var bitmap = new Bitmap(3, 2, PixelFormat.Format32bppArgb))
            using (var buffer = new ExclusiveNativeBuffer(0, 4, 2, false))
            {
                bitmap.SetPixel(2, 1, Color.FromArgb(255, 1, 2, 3));
                // With the last argument true, the alpha byte comes back 0, leaving 0x010203.
                nqDataConvert.BitmapToBufferWithPixelFormat(bitmap, buffer, PixelFormat.Format32bppArgb, true);
                Assert.Equal(0x010203, Cell(buffer, 2, 1));
                // The columns in use follow the bitmap width 3, not the buffer width 4.
                Assert.Equal(3, buffer.ColumnsInUse);
                // A 5-wide bitmap does not fit the 4-wide buffer, so the call throws.
                Assert.Throws<Exception>(() => nqDataConvert.BitmapToBufferWithPixelFormat(new Bitmap(5, 2), buffer, PixelFormat.Format32bppArgb, true));
            }
        }
    }
}
