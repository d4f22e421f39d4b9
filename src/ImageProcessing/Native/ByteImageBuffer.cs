using System;
using Native;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Image Buffer that is working flat, i.e. every row working independently (width is of byte dimension), height is of pixel dimension.
    /// </summary>
    public class ByteImageBuffer
    {
        /// <summary>
        /// Row width in bytes, taken as the native buffer's Width times four, so the native Width
        /// counts 4-byte elements. Stride and Width both return this value.
        /// </summary>
        private int bytesPerRow;

        /// <summary>
        /// Image Buffer that is working flat, i.e. every row working per pixel. Width (=bytes) is per byte, height is per pixel.
        /// </summary>
        /// <param name="buffer">Native buffer with appropriate width that is used.</param>
        /// <param name="rowsInUse">Number of rows that are used at beginning.</param>
        public ByteImageBuffer(ExclusiveNativeBuffer buffer, int rowsInUse)
        {
            // The in-use extent is written back onto the passed buffer, so the caller's buffer is
            // changed, and all of its columns are marked in use.
            buffer.RowsInUse = rowsInUse;
            buffer.ColumnsInUse = buffer.Width;
            Buffer = buffer;
            // Example: a native Width of 100 gives 400 bytes per row.
            bytesPerRow = buffer.Width * sizeof(int);
        }

        /// <summary>
        /// Buffer that contains the latest image
        /// </summary>
        public ExclusiveNativeBuffer Buffer { get; private set; }

        /// <summary>
        /// Number of bytes per row
        /// </summary>
        public int Stride { get { return bytesPerRow; } }
       
        /// <summary>
        /// Width of a row in bytes
        /// </summary>
        public int Width { get { return bytesPerRow; } }

        /// <summary>
        /// Number of rows in use
        /// </summary>
        public int Height { get { return Buffer.RowsInUse; } }

        /// <summary>
        /// Pointer to the bitmap's memory
        /// </summary>
        public IntPtr MemoryPtr { get { return Buffer.MemoryPtr; } }

        /// <summary>
        /// Clears the Backbuffer
        /// </summary>
        public void Clear()
        {
            Buffer.Clear();
        }

        /// <summary>
        /// Clears the Backbuffer with a specified byte value.
        /// </summary>
        /// <param name="clearByte">Value to be set for each byte.</param>
        public void Clear(byte clearByte)
        {
            Buffer.Clear(clearByte);
        }

        /// <summary>
        /// Locks the underlying buffer so that it can be used for direct byte manipulation.
        /// </summary>
        public void Lock()
        {
            Buffer.Lock();
        }

        /// <summary>
        /// Unlocks the underlying buffer.
        /// </summary>
        public void Unlock()
        {
            Buffer.Unlock();
        }

        /// <summary>
        /// Converts the buffer to an Image. Locks the buffer before gathering the information if it is not locked yet.
        /// </summary>
        /// <returns>Image of this buffer</returns>
        public Image ToImage()
        {
            // The prior lock state is kept: the buffer is unlocked again only if this call locked
            // it.
            bool isLocked = Buffer.IsLocked;
            if (!isLocked) Buffer.Lock();
            // Width here is the byte count, not the native element count.
            Image image = new Image(Buffer.MemoryPtr, Width, Height, true, "tempImageFromBuffer");
            if (!isLocked) Buffer.Unlock();
            return image;
        }
    }
}
