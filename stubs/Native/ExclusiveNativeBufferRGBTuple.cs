// Stand-in for the maker's Native buffer assembly: ExclusiveNativeBufferRGBTuple, three equal native buffers holding the red, green and blue channels.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Native
{
    /// <summary>
    /// Three <see cref="ExclusiveNativeBuffer"/>s of one size, one per channel, sized together.
    /// </summary>
    public class ExclusiveNativeBufferRGBTuple : IExclusiveNativeBufferTuple, IDisposable
    {
        public ExclusiveNativeBufferRGBTuple(int aNumber, int aWidth, int aHeight)
        {
            R = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
            G = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
            B = new ExclusiveNativeBuffer(aNumber, aWidth, aHeight);
        }

        public ExclusiveNativeBuffer R { get; private set; }

        public ExclusiveNativeBuffer G { get; private set; }

        public ExclusiveNativeBuffer B { get; private set; }

        public int ColumnsInUse
        {
            get { return R.ColumnsInUse; }
            set { R.ColumnsInUse = G.ColumnsInUse = B.ColumnsInUse = value; }
        }

        public int RowsInUse
        {
            get { return R.RowsInUse; }
            set { R.RowsInUse = G.RowsInUse = B.RowsInUse = value; }
        }

        /// <summary>
        /// An opaque colour bitmap of aDestWidth x aDestHeight from three byte-image channels (one byte a pixel, rows at Stride bytes):
        /// pixel x of row y takes byte aSrcLeftBound + x of each channel divided by aScaleFactor (at most 255).
        /// </summary>
        public static unsafe Bitmap CreateBitmapFromChannelsUnsignedByte(int aDestWidth, int aDestHeight, int aSrcLeftBound,
            ExclusiveNativeBuffer aRed, ExclusiveNativeBuffer aGreen, ExclusiveNativeBuffer aBlue, int aScaleFactor)
        {
            Bitmap bitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, aDestWidth, aDestHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            aRed.Lock();
            aGreen.Lock();
            aBlue.Lock();
            try
            {
                for (int y = 0; y < aDestHeight; y++)
                {
                    byte* red = (byte*)aRed.MemoryPtr + (long)y * aRed.Stride + aSrcLeftBound;
                    byte* green = (byte*)aGreen.MemoryPtr + (long)y * aGreen.Stride + aSrcLeftBound;
                    byte* blue = (byte*)aBlue.MemoryPtr + (long)y * aBlue.Stride + aSrcLeftBound;
                    uint* dst = (uint*)((byte*)data.Scan0 + (long)y * data.Stride);
                    for (int x = 0; x < aDestWidth; x++)
                    {
                        uint r = (uint)Math.Min(255, red[x] / aScaleFactor);
                        uint g = (uint)Math.Min(255, green[x] / aScaleFactor);
                        uint b = (uint)Math.Min(255, blue[x] / aScaleFactor);
                        dst[x] = 0xFF000000u | r << 16 | g << 8 | b;
                    }
                }
            }
            finally
            {
                aBlue.Unlock();
                aGreen.Unlock();
                aRed.Unlock();
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        public void Dispose()
        {
            R.Dispose();
            G.Dispose();
            B.Dispose();
        }
    }
}
