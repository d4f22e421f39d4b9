// Stand-in for the maker's Native buffer assembly: ExclusiveNativeBuffer, an image buffer of 32-bit cells in unmanaged memory with an exclusive lock, and the defect-stream decoders.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace Native
{
    /// <summary>
    /// Unmanaged image buffer of <see cref="Width"/> x <see cref="Height"/> 32-bit cells (BGRA pixels), rows packed at <see cref="Stride"/> bytes.
    /// The part in use is <see cref="ColumnsInUse"/> x <see cref="RowsInUse"/>. <see cref="Lock"/> gives the calling thread exclusive use
    /// (re-entrant) until the matching <see cref="Unlock"/>.
    /// </summary>
    public class ExclusiveNativeBuffer : IDisposable
    {
        private readonly object mSync = new object();
        private IntPtr mMemory;
        private int mLockCount;

        public ExclusiveNativeBuffer(int aNumber, int aWidth, int aHeight, bool aIsCircular = false)
        {
            if (aWidth < 0 || aHeight < 0)
            {
                throw new ArgumentOutOfRangeException(aWidth < 0 ? nameof(aWidth) : nameof(aHeight));
            }
            Number = aNumber;
            Width = aWidth;
            Height = aHeight;
            IsCircular = aIsCircular;
            ColumnsInUse = aWidth;
            RowsInUse = aHeight;
            mMemory = Marshal.AllocHGlobal((IntPtr)Math.Max(1L, (long)Stride * aHeight));
            Clear();
        }

        ~ExclusiveNativeBuffer()
        {
            Free();
        }

        /// <summary>Number given at construction (the camera/buffer number of the caller).</summary>
        public int Number { get; private set; }

        /// <summary>Number of 32-bit cells per row.</summary>
        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>Bytes per row.</summary>
        public int Stride { get { return Width * BytesPerPixel; } }

        public int BytesPerPixel { get { return sizeof(int); } }

        public bool IsCircular { get; private set; }

        /// <summary>For a circular buffer: the mask that wraps a row number into the buffer (Height is a power of two); -1 otherwise.</summary>
        public long CircularRowsMask { get { return IsCircular ? Height - 1 : -1; } }

        /// <summary>Row of the buffer where the image's first line is (moves as a circular buffer is filled); 0 for a plain buffer.</summary>
        public int TopLine { get; set; }

        public int ColumnsInUse { get; set; }

        public int RowsInUse { get; set; }

        public IntPtr MemoryPtr
        {
            get
            {
                if (mMemory == IntPtr.Zero) throw new ObjectDisposedException(nameof(ExclusiveNativeBuffer));
                return mMemory;
            }
        }

        public long SizeInBytes { get { return (long)Stride * Height; } }

        public bool IsLocked { get { return Volatile.Read(ref mLockCount) > 0; } }

        /// <summary>Waits until no other thread holds the buffer, then holds it for the calling thread.</summary>
        public void Lock()
        {
            Monitor.Enter(mSync);
            mLockCount++;
        }

        /// <summary>Releases one <see cref="Lock"/> of the calling thread.</summary>
        public void Unlock()
        {
            if (!Monitor.IsEntered(mSync))
            {
                throw new SynchronizationLockException("ExclusiveNativeBuffer.Unlock called by a thread that does not hold the lock.");
            }
            mLockCount--;
            Monitor.Exit(mSync);
        }

        /// <summary>Releases one lock if the calling thread holds one; returns whether it did.</summary>
        public bool TryUnlock()
        {
            if (!Monitor.IsEntered(mSync))
            {
                return false;
            }
            Unlock();
            return true;
        }

        /// <summary>Sets every byte to 0.</summary>
        public void Clear()
        {
            Clear(0);
        }

        /// <summary>Sets every byte to <paramref name="aValue"/>.</summary>
        public void Clear(byte aValue)
        {
            uint cell = aValue * 0x01010101u;
            Fill((int)cell);
        }

        /// <summary>Sets every 32-bit cell to <paramref name="aValue"/>.</summary>
        public unsafe void Fill(int aValue)
        {
            int* p = (int*)MemoryPtr;
            long count = (long)Width * Height;
            for (long i = 0; i < count; i++)
            {
                p[i] = aValue;
            }
        }

        /// <summary>Copies the used part into a new 32 bpp ARGB bitmap; with <paramref name="aUseAlpha"/> false every pixel is made opaque.</summary>
        public Bitmap ToBitmap(bool aUseAlpha = false)
        {
            return CellsToBitmap(cell => aUseAlpha ? cell : cell | 0xFF000000u);
        }

        /// <summary>Copies the used part into a new 32 bpp ARGB bitmap showing each cell's low byte as a gray pixel; with
        /// <paramref name="aUseAlpha"/> the cell's top byte is kept as alpha, otherwise every pixel is opaque.</summary>
        public Bitmap AsGrayscaleToBitmap(bool aUseAlpha = false)
        {
            return CellsToBitmap(cell =>
            {
                uint gray = cell & 0xFFu;
                uint alpha = aUseAlpha ? cell & 0xFF000000u : 0xFF000000u;
                return alpha | gray << 16 | gray << 8 | gray;
            });
        }

        /// <summary>The used part as a new 32 bpp ARGB bitmap, each pixel made from its 32-bit cell by aPixel.</summary>
        private unsafe Bitmap CellsToBitmap(Func<uint, uint> aPixel)
        {
            int columns = Math.Min(ColumnsInUse, Width);
            int rows = Math.Min(RowsInUse, Height);
            Bitmap bitmap = new Bitmap(columns, rows, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Lock();
            try
            {
                for (int y = 0; y < rows; y++)
                {
                    uint* src = (uint*)((byte*)MemoryPtr + (long)y * Stride);
                    uint* dst = (uint*)((byte*)data.Scan0 + (long)y * data.Stride);
                    for (int x = 0; x < columns; x++)
                    {
                        dst[x] = aPixel(src[x]);
                    }
                }
            }
            finally
            {
                Unlock();
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>Draws a rectangle frame into the buffer used as a byte image ("compact": one byte a pixel, rows at <see cref="Stride"/>
        /// bytes, <see cref="ColumnsInUse"/> x <see cref="RowsInUse"/> pixels): aRectangle grown by aEnlargement on each side, the frame
        /// aThickness pixels wide inwards, clipped to the used area.</summary>
        public unsafe void DrawRectangleCompact(Rectangle aRectangle, int aEnlargement, int aThickness, byte aGrayValue)
        {
            Rectangle outer = Rectangle.Inflate(aRectangle, aEnlargement, aEnlargement);
            Rectangle inner = Rectangle.Inflate(outer, -aThickness, -aThickness);
            Rectangle clip = Rectangle.Intersect(outer, new Rectangle(0, 0, Math.Min(ColumnsInUse, Stride), Math.Min(RowsInUse, Height)));
            Lock();
            try
            {
                for (int y = clip.Top; y < clip.Bottom; y++)
                {
                    byte* row = (byte*)MemoryPtr + (long)y * Stride;
                    for (int x = clip.Left; x < clip.Right; x++)
                    {
                        if (inner.Width <= 0 || inner.Height <= 0 || !inner.Contains(x, y))
                        {
                            row[x] = aGrayValue;
                        }
                    }
                }
            }
            finally
            {
                Unlock();
            }
        }

        /// <summary>Creates a buffer of the bitmap's size holding its pixels as 32-bit BGRA cells.</summary>
        public static unsafe ExclusiveNativeBuffer CreateFromBitmap(Bitmap aBitmap)
        {
            ExclusiveNativeBuffer buffer = new ExclusiveNativeBuffer(0, aBitmap.Width, aBitmap.Height, false);
            BitmapData data = aBitmap.LockBits(new Rectangle(0, 0, aBitmap.Width, aBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < aBitmap.Height; y++)
                {
                    Buffer.MemoryCopy((byte*)data.Scan0 + (long)y * data.Stride, (byte*)buffer.MemoryPtr + (long)y * buffer.Stride, buffer.Stride, (long)aBitmap.Width * buffer.BytesPerPixel);
                }
            }
            finally
            {
                aBitmap.UnlockBits(data);
            }
            return buffer;
        }

        /// <summary>Copies the bitmap's pixels (as 32-bit BGRA cells) into the top-left of the buffer; the copied part becomes the part in use.</summary>
        public unsafe void FromBitmap(Bitmap aBitmap)
        {
            int columns = Math.Min(aBitmap.Width, Width);
            int rows = Math.Min(aBitmap.Height, Height);
            BitmapData data = aBitmap.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Lock();
            try
            {
                for (int y = 0; y < rows; y++)
                {
                    Buffer.MemoryCopy((byte*)data.Scan0 + (long)y * data.Stride, (byte*)MemoryPtr + (long)y * Stride, Stride, (long)columns * BytesPerPixel);
                }
                ColumnsInUse = columns;
                RowsInUse = rows;
            }
            finally
            {
                Unlock();
                aBitmap.UnlockBits(data);
            }
        }

        /// <summary>A new zeroed buffer of the same number, size and kind.</summary>
        public ExclusiveNativeBuffer CloneEmpty()
        {
            return new ExclusiveNativeBuffer(Number, Width, Height, IsCircular);
        }

        /// <summary>As <see cref="ToBitmap(bool)"/> for the rows aFromLine (default 0) to aToLinePlus1 (default <see cref="RowsInUse"/>), kept inside the buffer.</summary>
        public Bitmap ToBitmap(bool aUseAlpha, int? aFromLine, int? aToLinePlus1)
        {
            int from = Math.Max(0, Math.Min(aFromLine ?? 0, Height));
            int to = Math.Max(from, Math.Min(aToLinePlus1 ?? RowsInUse, Height));
            using (ExclusiveNativeBuffer rows = new ExclusiveNativeBuffer(Number, Width, to - from))
            {
                CopyRowsTo(rows, from, to - from);
                rows.ColumnsInUse = ColumnsInUse;
                return rows.ToBitmap(aUseAlpha);
            }
        }

        private unsafe void CopyRowsTo(ExclusiveNativeBuffer aTarget, int aFromRow, int aRows)
        {
            Lock();
            try
            {
                Buffer.MemoryCopy((byte*)MemoryPtr + (long)aFromRow * Stride, (void*)aTarget.MemoryPtr, aTarget.SizeInBytes, (long)aRows * Stride);
            }
            finally
            {
                Unlock();
            }
        }

        /// <summary>
        /// The buffer used as a byte image (one byte a pixel, rows at <see cref="Stride"/> bytes) as an opaque gray bitmap of
        /// aDestWidth x aDestHeight: pixel x of row y shows byte aSrcLeftBound + x divided by aScaleFactor (at most 255).
        /// </summary>
        public unsafe Bitmap AsGrayscaleToBitmapUnsigned(int aDestWidth, int aDestHeight, int aSrcLeftBound, int aScaleFactor, bool aUseAlpha)
        {
            Bitmap bitmap = new Bitmap(aDestWidth, aDestHeight, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, aDestWidth, aDestHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Lock();
            try
            {
                for (int y = 0; y < aDestHeight; y++)
                {
                    byte* src = (byte*)MemoryPtr + (long)y * Stride + aSrcLeftBound;
                    uint* dst = (uint*)((byte*)data.Scan0 + (long)y * data.Stride);
                    for (int x = 0; x < aDestWidth; x++)
                    {
                        uint gray = (uint)Math.Min(255, src[x] / aScaleFactor);
                        dst[x] = 0xFF000000u | gray << 16 | gray << 8 | gray;
                    }
                }
            }
            finally
            {
                Unlock();
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }


        #region defect streams

        // A defect stream (the visual data of one defect blob in a defect file) is NumberOfRleBlocks 4-byte run blocks, then
        // one BGR triple per defect pixel in run order. A run block is a ushort skip (background pixels before the run) and a
        // ushort length (defect pixels in the run), counted in raster order over the blob's width x height box, each block
        // going on from the end of the previous one. A blob pixel (column, row) lands on the buffer pixel
        // (x + column + regX, y + row + regY); pixels outside the buffer are skipped.

        /// <summary>Copies aLength bytes from aSource to aDestination.</summary>
        public static unsafe void CopyMemory(IntPtr aDestination, IntPtr aSource, int aLength)
        {
            Buffer.MemoryCopy((void*)aSource, (void*)aDestination, aLength, aLength);
        }

        /// <summary>Writes the blob's live BGR pixels as opaque 32-bit cells.</summary>
        public void ReconstructBgrDefectStream(IntPtr aStream, int aX, int aY, int aWidth, int aHeight, int aNumberOfRleBlocks, int aRegX, int aRegY)
        {
            ReconstructDefectStream(aStream, aX + aRegX, aY + aRegY, aWidth, aHeight, aNumberOfRleBlocks, DefectStreamTarget.Bgr, 0);
        }

        /// <summary>Writes aGrayValue for every defect pixel into the buffer used as a compact byte mask: one byte a pixel, rows at Stride bytes, ColumnsInUse pixels a row.</summary>
        public void ReconstructByteMaskDefectStream(IntPtr aStream, int aX, int aY, int aWidth, int aHeight, int aNumberOfRleBlocks, int aRegX, int aRegY, byte aGrayValue)
        {
            ReconstructDefectStream(aStream, aX + aRegX, aY + aRegY, aWidth, aHeight, aNumberOfRleBlocks, DefectStreamTarget.ByteMask, aGrayValue);
        }

        /// <summary>Marks every defect pixel as an opaque red 32-bit cell.</summary>
        public void ReconstructBgraMaskDefectStream(IntPtr aStream, int aX, int aY, int aWidth, int aHeight, int aNumberOfRleBlocks, int aRegX, int aRegY)
        {
            ReconstructDefectStream(aStream, aX + aRegX, aY + aRegY, aWidth, aHeight, aNumberOfRleBlocks, DefectStreamTarget.BgraMask, 0);
        }

        private enum DefectStreamTarget { Bgr, ByteMask, BgraMask }

        private unsafe void ReconstructDefectStream(IntPtr aStream, int aLeft, int aTop, int aWidth, int aHeight, int aNumberOfRleBlocks,
            DefectStreamTarget aTarget, byte aGrayValue)
        {
            if (aWidth <= 0 || aHeight <= 0)
            {
                return;
            }
            int columns = aTarget == DefectStreamTarget.ByteMask ? Math.Min(ColumnsInUse, Width) : Width;
            byte* memory = (byte*)MemoryPtr;
            ushort* block = (ushort*)aStream;
            byte* bgr = (byte*)aStream + aNumberOfRleBlocks * 4;
            long position = 0;
            long size = (long)aWidth * aHeight;
            for (int b = 0; b < aNumberOfRleBlocks; b++)
            {
                position += block[2 * b];
                int length = block[2 * b + 1];
                for (int i = 0; i < length; i++, position++, bgr += 3)
                {
                    int bx = aLeft + (int)(position % aWidth);
                    int by = aTop + (int)(position / aWidth);
                    if (position >= size || bx < 0 || by < 0 || bx >= columns || by >= Height)
                    {
                        continue;
                    }
                    switch (aTarget)
                    {
                        case DefectStreamTarget.Bgr:
                            *((uint*)(memory + (long)by * Stride) + bx) = 0xFF000000u | ((uint)bgr[2] << 16) | ((uint)bgr[1] << 8) | bgr[0];
                            break;
                        case DefectStreamTarget.ByteMask:
                            *(memory + (long)by * Stride + bx) = aGrayValue;
                            break;
                        default:
                            *((uint*)(memory + (long)by * Stride) + bx) = 0xFFFF0000u;
                            break;
                    }
                }
            }
        }

        #endregion defect streams

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free()
        {
            IntPtr memory = Interlocked.Exchange(ref mMemory, IntPtr.Zero);
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
            }
        }
    }
}
