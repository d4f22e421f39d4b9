/*
 * Holds a test image in unmanaged memory with rows packed without padding, so Stride is width ×
 * bytesPerPixel. The byte indexer, GetInt and SetInt address the same buffer directly, with no
 * bounds checks. Dispose frees the memory, so Pointer must not be used afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace TubeBase.Tests
{
    /// <summary>An image in unmanaged memory, as the image tasks take it: one byte a pixel, or bytesPerPixel bytes (4 for colour and label images).</summary>
    public sealed class GrayImage : IDisposable
    {
        public GrayImage(int width, int height, byte fill = 255, int bytesPerPixel = 1)
        {
            Width = width;
            Height = height;
            Stride = width * bytesPerPixel;
            Pointer = Marshal.AllocHGlobal(Stride * height);
            // Every byte is set, so a four-byte image filled with 255 reads -1 from each int cell.
            for (int i = 0; i < Stride * height; i++) Marshal.WriteByte(Pointer, i, fill);
        }

        public int Width { get; }
        public int Height { get; }
        public int Stride { get; }
        public IntPtr Pointer { get; }

        /// <summary>
        /// x is not scaled by bytesPerPixel, so on a four-byte image this indexer addresses single
        /// bytes.
        /// </summary>
        public byte this[int x, int y]
        {
            get { return Marshal.ReadByte(Pointer, y * Stride + x); }
            set { Marshal.WriteByte(Pointer, y * Stride + x, value); }
        }

        /// <summary>
        /// x is scaled by 4, so this is only meaningful for four-byte images.
        /// </summary>
        public int GetInt(int x, int y) { return Marshal.ReadInt32(Pointer, y * Stride + x * 4); }

        public void SetInt(int x, int y, int value) { Marshal.WriteInt32(Pointer, y * Stride + x * 4, value); }

        /// <summary>
        /// Uses the byte indexer, so on a four-byte image the width counts bytes.
        /// </summary>
        public void FillRect(int left, int top, int width, int height, byte value)
        {
            for (int y = top; y < top + height; y++)
                for (int x = left; x < left + width; x++)
                    this[x, y] = value;
        }

        public int Count(byte value)
        {
            int n = 0;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (this[x, y] == value) n++;
            return n;
        }

        public void Dispose() { Marshal.FreeHGlobal(Pointer); }
    }
}
