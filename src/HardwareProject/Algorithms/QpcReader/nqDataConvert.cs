/*
 * Moves image rows between byte layouts and copies locked bitmaps into native buffers. Shuffle
 * picks a per-row routine from nqDataFormat: a straight 4-byte copy, a swap of bytes 0 and 2 that
 * keeps four bytes per pixel, or a conversion between four-byte and three-byte pixels; each
 * returns how many output bytes it wrote. BitmapToBufferWithPixelFormat locks the bitmap and the
 * buffer, copies each row into the buffer's own row width, optionally zeroing the top byte of
 * every pixel, and then records the columns and rows in use.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;

namespace TubeBase
{
    public static class nqDataConvert
    {
        /// <summary>
        /// aWidth counts pixels, not bytes, and both arrays must hold every byte the chosen routine
        /// touches; a format with no case writes nothing and returns 0.
        /// </summary>
        public static int Shuffle(byte[] aInput, byte[] aOutput, int aWidth, nqDataFormat aFormat, bool aReverse)
        {
            switch (aFormat)
            {
                case nqDataFormat.dfBGRA:
                    {
                        return Copy(aInput, aOutput, aWidth);
                    }
                case nqDataFormat.dfRGBA:
                    {
                        return ShuffleRGBA(aInput, aOutput, aWidth, aReverse);
                    }
                case nqDataFormat.dfRGB:
                    {
                        return ShuffleRGB(aInput, aOutput, aWidth, aReverse);
                    }
            }

            return 0;
        }

        private static int Copy(byte[] aInput, byte[] aOutput, int aWidth)
        {
            int Index = 0;
            for (int i = 0; i < aWidth; i++)
            {
                aOutput[Index] = aInput[Index];
                aOutput[Index + 1] = aInput[Index + 1];
                aOutput[Index + 2] = aInput[Index + 2];
                aOutput[Index + 3] = aInput[Index + 3];
                Index += 4;
            }

            return Index;
       }


        /// <summary>
        /// Both branches write the same bytes, swapping bytes 0 and 2 and keeping 1 and 3; input
        /// and output step 4 bytes per pixel and the return is 4 × aWidth.
        /// </summary>
        private static int ShuffleRGBA(byte[] aInput, byte[] aOutput, int aWidth, bool aReverse)
        {
            int Index = 0;
            if (!aReverse)
            {
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[Index] = aInput[Index + 2];
                    aOutput[Index + 1] = aInput[Index + 1];
                    aOutput[Index + 2] = aInput[Index];
                    aOutput[Index + 3] = aInput[Index + 3];
                    Index += 4;
                }
            }
            else
            {
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[Index + 2] = aInput[Index];
                    aOutput[Index + 1] = aInput[Index + 1];
                    aOutput[Index] = aInput[Index + 2];
                    aOutput[Index + 3] = aInput[Index + 3];
                    Index += 4;
                }
            }

            return Index;
        }

        /// <summary>
        /// Forward reads 4-byte pixels and writes 3-byte ones, swapping bytes 0 and 2 and dropping
        /// byte 3; reverse reads 3-byte pixels and writes 4-byte ones with byte 3 set to 255. For
        /// aWidth 10, forward reads 40 bytes and returns 30, reverse reads 30 and returns 40.
        /// </summary>
        private static int ShuffleRGB(byte[] aInput, byte[] aOutput, int aWidth, bool aReverse)
        {

            int Index = 0;
            int OutputRGB = 0;
            if (!aReverse)
            {
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[OutputRGB] = aInput[Index + 2];
                    aOutput[OutputRGB + 1] = aInput[Index + 1];
                    aOutput[OutputRGB + 2] = aInput[Index];
                    Index += 4;
                    OutputRGB += 3;
                }
            }
            else
            {
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[OutputRGB + 2] = aInput[Index];
                    aOutput[OutputRGB + 1] = aInput[Index + 1];
                    aOutput[OutputRGB] = aInput[Index + 2];
                    aOutput[OutputRGB + 3] = 255;
                    Index += 3;
                    OutputRGB += 4;
                }
            }

            return OutputRGB;
        }

        public static unsafe void BitmapToBufferWithPixelFormat(Bitmap aBitmap, Native.ExclusiveNativeBuffer aBuffer, PixelFormat aPixelFormat, bool aClearAlpha)
        {
            // The buffer must be at least as large as the bitmap in both dimensions; pixels move
            // as 32-bit values, so each takes 4 bytes in both.
            if ((aBuffer.Width < aBitmap.Width) || (aBuffer.Height < aBitmap.Height))
                throw new Exception("One of destination buffer dimensions is less than source bitmap dimension.");

            Rectangle aRect = new Rectangle(0, 0, aBitmap.Width, aBitmap.Height);
            BitmapData aBitmapData = aBitmap.LockBits(aRect, ImageLockMode.ReadOnly, aPixelFormat);

            long BitmapWidth = aBitmap.Width;
            long BufferWidth = aBuffer.Width;

            ulong BitmapLongLineWidth = (ulong)(aBitmap.Width / 2);  
            ulong BufferLongLineWidth = (ulong)(aBuffer.Width / 2);

            // With both widths even, each row is a whole number of 64-bit words and two pixels
            // move per step; a width of 641 in either falls back to the 32-bit loop.
            bool widthsAreEven = ((((long)BitmapLongLineWidth) * 2) == aBitmap.Width) && 
                                    ((((long)BufferLongLineWidth) * 2) == aBuffer.Width);

            aBuffer.Lock();
            IntPtr InputBuffer = aBitmapData.Scan0;
            IntPtr OutputBuffer = aBuffer.MemoryPtr;
            if (widthsAreEven)
            {
                // The mask zeroes the top byte of each 32-bit half, byte 3 of each little-endian
                // pixel; the all-ones mask leaves data unchanged.
                ulong ClearAlphaMask = aClearAlpha ? 0x00FFFFFF00FFFFFFUL : 0xFFFFFFFFFFFFFFFFUL;

                ulong* bitmapInput = (ulong*)InputBuffer.ToPointer();
                ulong* bitmapOutput = (ulong*)OutputBuffer.ToPointer();

                for (ulong y = 0; y < (ulong)aBitmap.Height; y++)
                {
                    for (ulong x = 0; x < BitmapLongLineWidth; x++)
                    {
                        // Source rows step by the bitmap width and destination rows by the buffer
                        // width, so the bitmap lands at the left of each buffer row: for widths
                        // 640 and 1024, row 2, word 5 reads word 645 and writes word 1029.
                        ulong BitmapMemOffset = (BitmapLongLineWidth * y + x); 
                        ulong BufferMemOffset = (BufferLongLineWidth * y + x);

                        ulong bp = bitmapInput[BitmapMemOffset];
                        bp &= ClearAlphaMask;
                        bitmapOutput[BufferMemOffset] = bp;
                    }
                }
            }
            else
            {
                // 0xFFFFFF keeps the low three bytes of each pixel and zeroes byte 3.
                uint ClearAlphaMask = aClearAlpha ? 0xFFFFFF : 0xFFFFFFFF;

                uint* bitmapInput = (uint*)InputBuffer.ToPointer();
                uint* bitmapOutput = (uint*)OutputBuffer.ToPointer();

                for (long y = 0; y < aBitmap.Height; y++)
                {
                    for (long x = 0; x < BitmapWidth; x++)
                    {
                        long BitmapMemOffset = (BitmapWidth * y + x); 
                        long BufferMemOffset = (BufferWidth * y + x);

                        uint bp = bitmapInput[BitmapMemOffset];
                        bp &= ClearAlphaMask;
                        bitmapOutput[BufferMemOffset] = bp;
                    }
                }   
            }
            // These record which part of the possibly larger buffer now holds bitmap data.
            aBuffer.ColumnsInUse = aBitmap.Width;
            aBuffer.RowsInUse = aBitmap.Height;

            aBuffer.Unlock();

            aBitmap.UnlockBits(aBitmapData);
        }
    }
}
