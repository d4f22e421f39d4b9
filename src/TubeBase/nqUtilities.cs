/*
 * Moves 32-bit-per-pixel image data between native buffers, bitmaps and debug files. Most methods
 * lock their buffers, walk raw pointers row by row, then set RowsInUse and ColumnsInUse on the
 * destination and unlock again. Ring ("snapshoot") sources are read through TopLine and
 * CircularRowsMask, so their rows come out unrolled into a linear destination. Packed XRGB pixels
 * can be split into per-channel planes, either one value per int or packed four bytes or two words
 * to a uint, and later unpacked again. The save helpers turn buffers into BMP or text files, build
 * timestamped debug folders and save the current job.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Native;
using TubeInterop;
using AuxiliaryFunctions;

namespace TubeBase
{
	/// <summary>
	/// Stateless helpers: every method works only on the buffers, pointers and paths it is given,
	/// apart from the GD and nqDirectory settings read by the save and load methods.
	/// </summary>
	public static class nqUtilities
	{

        /// <summary>
        /// Builds a 32bpp bitmap sized by the red buffer's ColumnsInUse by RowsInUse, taking each
        /// source pixel at row j, column i + aSrcLeftBound of the three channel buffers, which
        /// share the red buffer's Width as row pitch. Each channel is divided by aScaleFactor and
        /// capped at 255, so with a factor of 4 a value of 1000 gives 250 and 2000 gives 255.
        /// </summary>
        public unsafe static Bitmap CreateBitmapFromChannels(int aDestWidth, int aDestHeight, int aSrcLeftBound, ExclusiveNativeBuffer aSrcRedBuffer, ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer, int aScaleFactor)
        {
            Bitmap lBitmap;
            BitmapData lData;
            Rectangle lArea;
            // The bitmap takes its size from the red buffer's in-use area, so green and blue must
            // be at least that large.
            lBitmap = new Bitmap(aSrcRedBuffer.ColumnsInUse, aSrcRedBuffer.RowsInUse, PixelFormat.Format32bppRgb);
            lArea = new Rectangle(0, 0, aSrcRedBuffer.ColumnsInUse, aSrcRedBuffer.RowsInUse);
            // LockBits gives direct access to the pixel memory. For Format32bppRgb each row is
            // exactly Width * 4 bytes, which is why destPos can use Width as the pitch in ints.
            lData = lBitmap.LockBits(lArea, ImageLockMode.WriteOnly, lBitmap.PixelFormat);
            // The native buffers are locked for as long as their MemoryPtr is read through raw
            // pointers.
            aSrcRedBuffer.Lock();
            aSrcGreenBuffer.Lock();
            aSrcBlueBuffer.Lock();
            IntPtr lSrcRedPtr = aSrcRedBuffer.MemoryPtr;
            IntPtr lSrcGreenPtr = aSrcGreenBuffer.MemoryPtr;
            IntPtr lSrcBluePtr = aSrcBlueBuffer.MemoryPtr;
            IntPtr lDestPtr = lData.Scan0;
            int srcWidth = aSrcRedBuffer.Width;
            int redScaled, greenScaled, blueScaled;
            int* lDestRow = (int*)lDestPtr.ToPointer();
            int* lSrcRedRow = (int*)lSrcRedPtr.ToPointer();
            int* lSrcGreenRow = (int*)lSrcGreenPtr.ToPointer();
            int* lSrcBlueRow = (int*)lSrcBluePtr.ToPointer();
            int srcPos;
            int destPos;
            for (int j = 0; j < aSrcRedBuffer.RowsInUse; j++)
            {
                for (int i = 0; i < aSrcRedBuffer.ColumnsInUse; i++)
                {

                    // aSrcLeftBound shifts the read window right inside each source row, so a
                    // narrower in-use strip can be cut from a wider buffer.
                    srcPos = srcWidth * j + i + aSrcLeftBound;
                    destPos = lBitmap.Width * j + i;

                    redScaled = lSrcRedRow[srcPos] / aScaleFactor;

                    if (redScaled > 255)
                    {
                        redScaled = 255;
                    }

                    greenScaled = lSrcGreenRow[srcPos] / aScaleFactor;

                    if (greenScaled > 255)
                    {
                        greenScaled = 255;
                    }

                    blueScaled = lSrcBlueRow[srcPos] / aScaleFactor;

                    if (blueScaled > 255)
                    {
                        blueScaled = 255;
                    }
                    // Packs the channels as 0x00RRGGBB, the layout Format32bppRgb expects, with
                    // blue in the low byte. For example r=250, g=16, b=1 gives 0x00FA1001.
                    lDestRow[destPos] = (redScaled << 16) + (greenScaled << 8) + blueScaled;

                }
            }

            aSrcRedBuffer.Unlock();
            aSrcGreenBuffer.Unlock();
            aSrcBlueBuffer.Unlock();
            // UnlockBits commits the written pixels to the bitmap before it is returned.
            lBitmap.UnlockBits(lData);
            
            return lBitmap;
        }


        /// <summary>
        /// Byte-channel variant for a whole RGB tuple: the output is the tuple's full in-use size
        /// with no left offset. The work is done by the tuple's own
        /// CreateBitmapFromChannelsUnsignedByte.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(ExclusiveNativeBufferRGBTuple aSrc, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aSrc.ColumnsInUse, aSrc.RowsInUse, 0, aSrc.R, aSrc.G, aSrc.B, aScaleFactor);
        }

        /// <summary>
        /// Same as the overload above, but with an explicit destination size and source left bound,
        /// forwarded unchanged.
        /// </summary>
        public static Bitmap CreateBitmapFromChannelsByte(int aDestWidth, int aDestHeight, int aSrcLeftBound, ExclusiveNativeBufferRGBTuple aSrc, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aDestWidth, aDestHeight, aSrcLeftBound, aSrc.R, aSrc.G, aSrc.B, aScaleFactor);
        }

        /// <summary>
        /// Forwards three separate byte-channel buffers to the tuple class's static converter.
        /// </summary>
        public unsafe static Bitmap CreateBitmapFromChannelsByte(int aDestWidth, int aDestHeight,
           int aSrcLeftBound, ExclusiveNativeBuffer aSrcRedBuffer, ExclusiveNativeBuffer aSrcGreenBuffer, ExclusiveNativeBuffer aSrcBlueBuffer, int aScaleFactor)
        {
            return ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsUnsignedByte(aDestWidth, aDestHeight, aSrcLeftBound, aSrcRedBuffer, aSrcGreenBuffer, aSrcBlueBuffer, aScaleFactor);
        }

        /// <summary>
        /// Grayscale bitmap of a single channel over its full in-use area, starting at column 0.
        /// </summary>
        public static Bitmap CreateBitmapFromOneChannelByte(ExclusiveNativeBuffer aSrcBuffer, int aScaleFactor)
        {
            return aSrcBuffer.AsGrayscaleToBitmapUnsigned(aSrcBuffer.ColumnsInUse, aSrcBuffer.RowsInUse, 0, aScaleFactor, false);
        }

        /// <summary>
        /// Grayscale bitmap of one channel with caller-chosen destination size and source left
        /// offset.
        /// </summary>
        public static Bitmap CreateBitmapFromOneChannelByte(int DestWidth, int DestHeight,
           int SrcLeftBound, ExclusiveNativeBuffer aSrcBuffer, int aScaleFactor)
        {
            return aSrcBuffer.AsGrayscaleToBitmapUnsigned(DestWidth, DestHeight, SrcLeftBound, aScaleFactor, false);
        }

        /// <summary>
        /// Copies RowsInUse rows from one linear buffer into another that has the same row layout.
        /// The copy moves two 32-bit pixels per long, so a Width of 1024 ints copies 512 longs
        /// (4096 bytes) per row.
        /// </summary>
        public unsafe static void CopyBuffer(ExclusiveNativeBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer)
        {
           
            // Both buffers stay locked during the copy so their memory pointers stay valid.
            srcBuffer.Lock();
            dstBuffer.Lock();


            long Ewidth = srcBuffer.Width / 2; // copy 8 bytes per iteration rather than just 4

            IntPtr pDstPtr = dstBuffer.MemoryPtr;
            IntPtr pSrcPtr = srcBuffer.MemoryPtr;

            long* pDst = (long*)pDstPtr.ToPointer();
            long* pSrc = (long*)pSrcPtr.ToPointer();  // copy with increment of 8 bytes instead of 4 - double the speed

            for (long j = 0; j < srcBuffer.RowsInUse; j++ )
            {
                for (long i = 0; i < Ewidth; i++)
                {
                    // Source and destination use the same index, so the destination must have the
                    // same Width and at least as many rows as the source has in use.
                    long destPos = Ewidth * j + i;
                    *(pDst + destPos) = *(pSrc + destPos);
                }
            }

            // The in-use sizes are copied over so later readers see the same valid area as in the
            // source.
            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// Unrolls a ring buffer into a linear one. Destination row j comes from ring row (j +
        /// TopLine) &amp; CircularRowsMask, so rows come out oldest-first starting at TopLine.
        /// </summary>
        public unsafe static void CopyBuffer(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer)
        {
            srcBuffer.Lock();
            dstBuffer.Lock();


            long sWidth = srcBuffer.Width;

            IntPtr pDstPtr = dstBuffer.MemoryPtr;
            IntPtr pSrcPtr = srcBuffer.MemoryPtr;

            int* pDst = (int*)pDstPtr.ToPointer();
            int* pSrc = (int*)pSrcPtr.ToPointer();

            // TopLine marks the ring row shown as row 0. The mask wraps indexes, so the ring row
            // count is a power of two.
            long srcTopLine = srcBuffer.TopLine;
            long srcCircularRowsMask = srcBuffer.CircularRowsMask;
            
            for (long j = 0; j < srcBuffer.RowsInUse; j++)
            {
                for (long i = 0; i < sWidth; i++)
                {
                    // Example: with TopLine 1020 and mask 1023, output row 5 reads ring row 1025 &
                    // 1023 = 1.
                    long srcPos = sWidth * ((j + srcTopLine) & srcCircularRowsMask) + i;
                    long destPos = sWidth * j + i;
                    *(pDst + destPos) = *(pSrc + srcPos);
                }
            }

            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }

        /// <summary>
        /// Like the ring CopyBuffer, but steps rows by the source's byte Stride and copies only the
        /// in-use columns as 8-byte pixel pairs. The remaining bytes of each destination row are
        /// left as they were.
        /// </summary>
        public unsafe static void CopyBufferDataOnly(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer)
        {
            srcBuffer.Lock();
            dstBuffer.Lock();


            long srcStride = srcBuffer.Stride;
            // Rounds up to whole pairs: 5 columns give 3 ulongs, so 6 pixels are written per row.
            int ecolumnsdiv2 = (srcBuffer.ColumnsInUse + 1) >> 1; // copy 8 bytes per iteration rather than just 4
            int rowsInUse = srcBuffer.RowsInUse;

            IntPtr pDstPtr = dstBuffer.MemoryPtr;
            IntPtr pSrcPtr = srcBuffer.MemoryPtr;

            byte* pDst = (byte*)pDstPtr.ToPointer();
            byte* pSrc = (byte*)pSrcPtr.ToPointer();

            long srcTopLine = srcBuffer.TopLine;
            long srcCircularRowsMask = srcBuffer.CircularRowsMask;

            for (long j = 0; j < rowsInUse; j++)
            {
                // Each row start is computed from the ring position, so a wrap needs no special
                // case. The pointer is cast to ulong so one move carries two pixels.
                ulong* pSrcTemp = (ulong*)(pSrc + srcStride * ((j + srcTopLine) & srcCircularRowsMask));
                ulong*  pDstTemp = (ulong*)pDst;

                for (long i = 0; i < ecolumnsdiv2; i++)
                {
                    *pDstTemp++ = *pSrcTemp++;
                }

                // The destination advances by the source stride as well, so the destination rows
                // must be laid out with the same stride.
                pDst = (byte*)((nint)pDst + (nint)srcStride);
            }

            // Only the in-use counts are carried over; the data beyond ColumnsInUse in each row is
            // not part of the copy.
            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }


        /// <summary>
        /// Copies n times RowsInUse ring rows into a linear destination, plus a margin of extra
        /// lines before and after. Each row copies columnsToCopy pixels and zeros the rest up to
        /// Width.
        /// </summary>
        public unsafe static void CopyBufferNTimesLength(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer, int n, int aYShift, int numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat, int columnsToCopy)
        {
            srcBuffer.Lock();
            dstBuffer.Lock();


            long sWidth = srcBuffer.Width;

            IntPtr pSrcPtr = srcBuffer.MemoryPtr;
            IntPtr pDstPtr = dstBuffer.MemoryPtr;

            int* pSrc = (int*)pSrcPtr.ToPointer();
            int* pDst = (int*)pDstPtr.ToPointer();

            // The starting ring row is TopLine moved by aYShift through the buffer's ApplyOffset.
            long srcTopLine = srcBuffer.ApplyOffset(srcBuffer.TopLine, aYShift);
            long srcCircularRowsMask = srcBuffer.CircularRowsMask;

            // Example: n=4, RowsInUse=100 and a margin of 8 make j run from -8 to 407, which is
            // 416 rows. For negative j the destination index is negative, so writes land before
            // dstBuffer.MemoryPtr and the destination memory must reach that far back.
            for (long j = -(long)numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat; j < (long)n * srcBuffer.RowsInUse + (long)numberOfInvisibleExtraLinesToCopyBeforeAndAfterRepeat; j++)
            {
                for (long i = 0; i < columnsToCopy; i++)
                {
                    // Source rows keep advancing through the ring and wrap through the mask, so
                    // the rows read past the ring's end start again from its beginning.
                    long srcPos = sWidth * ((j + srcTopLine) & srcCircularRowsMask) + i;
                    long destPos = sWidth * j + i;
                    *(pDst + destPos) = *(pSrc + srcPos);
                }
                // Zeroing the tail keeps columns past columnsToCopy free of old data in every
                // written row.
                for (long i = columnsToCopy; i < sWidth; i++)   // clear rest of line
                {
                    long destPos = sWidth * j + i;
                    *(pDst + destPos) = 0;
                }

            }

            // The destination is marked with the source's RowsInUse, not n times it. The margin
            // rows are not counted in RowsInUse either.
            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }


        /// <summary>
        /// Copies numberOfLines ring rows, starting sourceFromLine rows past TopLine, into the
        /// destination starting at destinationFromLine, so successive calls can add lines below
        /// earlier ones.
        /// </summary>
        public unsafe static void AppendBuffer(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer, int sourceFromLine, int numberOfLines, int numberOfColumns, int destinationFromLine)
        {
            srcBuffer.Lock();
            dstBuffer.Lock();


            long sWidth = srcBuffer.Width;

            IntPtr pSrcPtr = srcBuffer.MemoryPtr;
            IntPtr pDstPtrIgnoreExtraLines = dstBuffer.MemoryPtr;

            int* pSrc = (int*)pSrcPtr.ToPointer();
            // The destination pointer is moved forward by destinationFromLine full rows in bytes
            // (4 per pixel), using the source Width as the row pitch.
            int* pDst = (int*)((byte*)pDstPtrIgnoreExtraLines.ToPointer() + (destinationFromLine * sWidth) * 4);

            // ApplyOffset moves the source start from TopLine by sourceFromLine before the mask
            // wraps each row.
            long srcTopLine = srcBuffer.ApplyOffset(srcBuffer.TopLine, sourceFromLine);
            long srcCircularRowsMask = srcBuffer.CircularRowsMask;

            for (long j = 0; j < numberOfLines; j++)
            {
                for (long i = 0; i < numberOfColumns; i++)
                {
                    long srcPos = sWidth * ((j + srcTopLine) & srcCircularRowsMask) + i;
                    long destPos = sWidth * j + i;
                    *(pDst + destPos) = *(pSrc + srcPos);
                }
                // Pixels beyond numberOfColumns are cleared in each appended row.
                for (long i = numberOfColumns; i < sWidth; i++)   // clear rest of line
                {
                    long destPos = sWidth * j + i;
                    *(pDst + destPos) = 0;
                }

            }

            // RowsInUse becomes the end of the appended block. For example, appending 50 lines at
            // row 200 gives 250, whatever was in use before.
            dstBuffer.ColumnsInUse = numberOfColumns;
            dstBuffer.RowsInUse = destinationFromLine + numberOfLines;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }


        /// <summary>
        /// Ring-to-linear copy with the start row moved by aYShift, added straight to TopLine and
        /// wrapped by the mask.
        /// </summary>
        public unsafe static void CopyBuffer(ExclusiveNativeSnapshootBuffer srcBuffer, ExclusiveNativeBuffer dstBuffer, int aYShift)
        {
            srcBuffer.Lock();
            dstBuffer.Lock();


            long sWidth = srcBuffer.Width;

            IntPtr pDstPtr = dstBuffer.MemoryPtr;
            IntPtr pSrcPtr = srcBuffer.MemoryPtr;

            int* pDst = (int*)pDstPtr.ToPointer();
            int* pSrc = (int*)pSrcPtr.ToPointer();

            // A negative shift also works through the mask in two's complement: TopLine 0 with
            // shift -3 and mask 1023 starts at ring row -3 & 1023 = 1021.
            long srcTopLine = srcBuffer.TopLine + aYShift;
            long srcCircularRowsMask = srcBuffer.CircularRowsMask;

            for (long j = 0; j < srcBuffer.RowsInUse; j++)
            {
                for (long i = 0; i < sWidth; i++)
                {
                    long srcPos = sWidth * ((j + srcTopLine) & srcCircularRowsMask) + i;
                    long destPos = sWidth * j + i;
                    *(pDst + destPos) = *(pSrc + srcPos);
                }
            }

            dstBuffer.RowsInUse = srcBuffer.RowsInUse;
            dstBuffer.ColumnsInUse = srcBuffer.ColumnsInUse;

            srcBuffer.Unlock();
            dstBuffer.Unlock();
        }


        // Splits an RGBRGB...XXX ExclusiveNativeBuffer (aInBuffer) in R-only bitmap, G-only and B-only images. 
        // This allows interpretation of the bitmaps as R-only, G-only and B-only ExclusiveNativeBuffer images. Users should provide 
        // an already open (but empty) aOutRedBuffer, aOutGreenBuffer and aOutBlueBuffer to be filled.
        public unsafe static void SplitToChannels(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutRedBuffer, ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutRedBuffer.IsLocked) throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            if (aOutGreenBuffer.IsLocked) throw new Exception("aOutGreenBuffer is locked in SplitToChannels()");
            if (aOutBlueBuffer.IsLocked) throw new Exception("aOutBlueBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();

            // All three outputs are indexed with the red buffer's Width, so they share the same
            // row pitch.
            int inWidth = aInBuffer.Width;
            int outWidth = aOutRedBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            // The processed area is the in-use size clamped to the allocated Height and Width.
            if (h > aInBuffer.Height) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width) w = aInBuffer.Width;
            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstRedPtr = aOutRedBuffer.MemoryPtr;
            IntPtr pDstGreenPtr = aOutGreenBuffer.MemoryPtr;
            IntPtr pDstBluePtr = aOutBlueBuffer.MemoryPtr;

            int* pSrc = (int*)pSrcPtr.ToPointer();
            int* pDstRed = (int*)pDstRedPtr.ToPointer();
            int* pDstGreen = (int*)pDstGreenPtr.ToPointer();
            int* pDstBlue = (int*)pDstBluePtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w; c++)
                {
                    int bb = 0, gb = 0, rb = 0; // in bmpRGB the the bits from left to rigth are [X,R,G,B]
                    // Reads pixel c of row r as an int. Channel bytes are taken with shifts and
                    // masks, so the top X byte is dropped.
                    int temp = (pSrc + r * inWidth)[c];
                    bb = temp & 0xff;
                    gb = (temp >> 8) & 0xff;
                    // Example: 0x00FA1001 splits into red 0xFA, green 0x10 and blue 0x01, each
                    // stored as a full int in its plane.
                    rb = (temp >> 16) & 0xff;

                    (pDstRed + r * outWidth)[c] = rb;
                    (pDstGreen + r * outWidth)[c] = gb;
                    (pDstBlue + r * outWidth)[c] = bb;
                }
            }

            // After the loops r equals h and c equals w. If h is 0 the inner loop never runs, so c
            // stays 0 as well.
            aOutRedBuffer.RowsInUse = r;
            aOutGreenBuffer.RowsInUse = r;
            aOutBlueBuffer.RowsInUse = r;

            aOutRedBuffer.ColumnsInUse = c;
            aOutGreenBuffer.ColumnsInUse = c;
            aOutBlueBuffer.ColumnsInUse = c;

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();

        }

        public static void SplitToCompactChannelsForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            SplitToCompactChannelsForSIMDByte(aInBuffer, aOutBuffer.R, aOutBuffer.G, aOutBuffer.B);
        }

        /// <summary>
        /// Splits XRGB pixels into three planes where each uint holds one channel byte from four
        /// neighbouring pixels, pixel 0 in the lowest byte. This gives byte-lane data for four-wide
        /// processing.
        /// </summary>
        public unsafe static void SplitToCompactChannelsForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutRedBuffer, ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutRedBuffer.IsLocked) throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            if (aOutGreenBuffer.IsLocked) throw new Exception("aOutGreenBuffer is locked in SplitToChannels()");
            if (aOutBlueBuffer.IsLocked) throw new Exception("aOutBlueBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();

            int inWidth = aInBuffer.Width;
            int outWidth = aOutRedBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            if (h > aInBuffer.Height) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width) w = aInBuffer.Width;

            // Rounds the pixel count up to whole groups of four: w=10 gives w4=3, so 12 source
            // pixels are read per row.
            int w4 = w / 4;
            while (w4 * 4 < w) w4++;

            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstRedPtr = aOutRedBuffer.MemoryPtr;
            IntPtr pDstGreenPtr = aOutGreenBuffer.MemoryPtr;
            IntPtr pDstBluePtr = aOutBlueBuffer.MemoryPtr;

            uint* pSrc = (uint*)pSrcPtr.ToPointer();
            uint* pDstRed = (uint*)pDstRedPtr.ToPointer();
            uint* pDstGreen = (uint*)pDstGreenPtr.ToPointer();
            uint* pDstBlue = (uint*)pDstBluePtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w4; c++)
                {
                    uint b0 = (pSrc + r * inWidth)[c * 4];
                    uint b1 = *(pSrc + r * inWidth + c * 4 + 1);
                    uint b2 = *(pSrc + r * inWidth + c * 4 + 2);
                    uint b3 = *(pSrc + r * inWidth + c * 4 + 3);
                    // Blue bytes of pixels 0 to 3 fill bits 0-7, 8-15, 16-23 and 24-31 in that
                    // order.
                    uint blue = ((b3 & 0xff) << 24) + ((b2 & 0xff) << 16) + ((b1 & 0xff) << 8) + (b0 & 0xff);
                    // Each green byte, found at bits 8-15 of its pixel, is shifted into its lane.
                    // For example b0=0x00112233 puts 0x22 in the low byte of green.
                    uint green = ((b3 & 0xff00) << 16) + ((b2 & 0xff00) << 8) + (b1 & 0xff00) + ((b0 >> 8) & 0xff);
                    // Red comes from bits 16-23 of each pixel. For the same b0, 0x11 goes to the
                    // low byte of red.
                    uint red = ((b3 & 0xff0000) << 8) + (b2 & 0xff0000) + ((b1 >> 8) & 0xff00) + ((b0 >> 16) & 0xff);

                    (pDstRed + r * outWidth)[c] = red;
                    (pDstGreen + r * outWidth)[c] = green;
                    (pDstBlue + r * outWidth)[c] = blue;
                }
            }

            aOutRedBuffer.RowsInUse = r;
            aOutGreenBuffer.RowsInUse = r;
            aOutBlueBuffer.RowsInUse = r;

            // ColumnsInUse is set to the rounded pixel count, 12 for w=10, while each row holds w4
            // uints.
            aOutRedBuffer.ColumnsInUse = c * 4;
            aOutGreenBuffer.ColumnsInUse = c * 4;
            aOutBlueBuffer.ColumnsInUse = c * 4;

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();

        }

        /// <summary>
        /// Same as the byte-compaction split, but only the blue plane is produced, again four
        /// pixels per uint.
        /// </summary>
        public unsafe static void ExtractBlueChannelForSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutBuffer.IsLocked) throw new Exception("aOutBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            aOutBuffer.Lock();

            int inWidth = aInBuffer.Width;
            int outWidth = aOutBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            if (h > aInBuffer.Height) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width) w = aInBuffer.Width;

            // Rounded up to whole groups of four pixels, the same way as in the three-channel
            // split.
            int w4 = w / 4;
            while (w4 * 4 < w) w4++;

            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstBluePtr = aOutBuffer.MemoryPtr;

            uint* pSrc = (uint*)pSrcPtr.ToPointer();
            uint* pDstBlue = (uint*)pDstBluePtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w4; c++)
                {
                    uint b0 = (pSrc + r * inWidth)[c * 4];
                    uint b1 = *(pSrc + r * inWidth + c * 4 + 1);
                    uint b2 = *(pSrc + r * inWidth + c * 4 + 2);
                    uint b3 = *(pSrc + r * inWidth + c * 4 + 3);
                    uint blue = ((b3 & 0xff) << 24) + ((b2 & 0xff) << 16) + ((b1 & 0xff) << 8) + (b0 & 0xff);

                    (pDstBlue + r * outWidth)[c] = blue;
                }
            }

            aOutBuffer.RowsInUse = r;
            // Recorded in pixels: c uints times four.
            aOutBuffer.ColumnsInUse = c * 4;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();

        }

        /// <summary>
        /// Packs two pixels per uint as 16-bit lanes. Each channel byte sits in the low byte of its
        /// lane, with pixel 0 in the low half.
        /// </summary>
        public unsafe static void SplitToCompactChannelsForSIMDWord(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutRedBuffer, ExclusiveNativeBuffer aOutGreenBuffer, ExclusiveNativeBuffer aOutBlueBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutRedBuffer.IsLocked) throw new Exception("aOutRedBuffer is locked in SplitToChannels()");
            if (aOutGreenBuffer.IsLocked) throw new Exception("aOutGreenBuffer is locked in SplitToChannels()");
            if (aOutBlueBuffer.IsLocked) throw new Exception("aOutBlueBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            aOutRedBuffer.Lock();
            aOutGreenBuffer.Lock();
            aOutBlueBuffer.Lock();

            int inWidth = aInBuffer.Width;
            int outWidth = aOutRedBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            if (h > aInBuffer.Height) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width) w = aInBuffer.Width;

            // Rounds up to whole pairs: 7 pixels give w2=4, so 8 source pixels are read per row.
            int w2 = w / 2;
            while (w2 * 2 < w) w2++;

            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstRedPtr = aOutRedBuffer.MemoryPtr;
            IntPtr pDstGreenPtr = aOutGreenBuffer.MemoryPtr;
            IntPtr pDstBluePtr = aOutBlueBuffer.MemoryPtr;

            uint* pSrc = (uint*)pSrcPtr.ToPointer();
            uint* pDstRed = (uint*)pDstRedPtr.ToPointer();
            uint* pDstGreen = (uint*)pDstGreenPtr.ToPointer();
            uint* pDstBlue = (uint*)pDstBluePtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w2; c++)
                {
                    uint b0 = (pSrc + r * inWidth)[c * 2];
                    uint b1 = *(pSrc + r * inWidth + c * 2 + 1);
                    // Example: b0=0x00112233 and b1=0x00445566 give blue 0x00660033, green
                    // 0x00550022 and red 0x00440011.
                    uint blue = ((b1 & 0xff) << 16) + (b0 & 0xff);
                    uint green = ((b1 & 0xff00) << 8) + ((b0 & 0xff00) >> 8);
                    uint red = (b1 & 0xff0000) + ((b0 & 0xff0000) >> 16);

                    (pDstRed + r * outWidth)[c] = red;
                    (pDstGreen + r * outWidth)[c] = green;
                    (pDstBlue + r * outWidth)[c] = blue;

                }
            }

            aOutRedBuffer.RowsInUse = r;
            aOutGreenBuffer.RowsInUse = r;
            aOutBlueBuffer.RowsInUse = r;

            // ColumnsInUse counts pixels again, c uints times two.
            aOutRedBuffer.ColumnsInUse = c * 2;
            aOutGreenBuffer.ColumnsInUse = c * 2;
            aOutBlueBuffer.ColumnsInUse = c * 2;

            aInBuffer.Unlock();
            aOutRedBuffer.Unlock();
            aOutGreenBuffer.Unlock();
            aOutBlueBuffer.Unlock();

        }

        /// <summary>
        /// Reverses the byte compaction. Each uint read from the input row gives four output ints,
        /// low byte first, so an output pixel holds the plain channel value.
        /// </summary>
        public unsafe static void UncompactChannelSIMDByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutBuffer.IsLocked) throw new Exception("aOutRedBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            aOutBuffer.Lock();

            int inWidth = aInBuffer.Width;
            int outWidth = aOutBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            // Clamps to the allocated size: any h of Height or more becomes Height, and the width
            // is handled the same way.
            if (h > aInBuffer.Height - 1) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width - 1) w = aInBuffer.Width;

            // Here ColumnsInUse is taken as a pixel count, as set by the compaction, so 12 pixels
            // give 3 uints to read.
            int w4 = (w / 4);
            while (w4 * 4 < w) w4++;
            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstPtr = aOutBuffer.MemoryPtr;

            uint* pSrc = (uint*)pSrcPtr.ToPointer();
            uint* pDst = (uint*)pDstPtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w4; c++)
                {
                    // The input is read at uint index c, while output is written at 4c to 4c+3 of
                    // the same row.
                    uint b = (pSrc + r * inWidth)[c];
                    uint b3 = (b & 0xff000000) >> 24;
                    uint b2 = (b & 0xff0000) >> 16;
                    uint b1 = (b & 0xff00) >> 8;
                    uint b0 = (b & 0xff);

                    (pDst + r * outWidth)[c * 4] = b0;
                    *(int*)(pDst + r * outWidth + c * 4 + 1) = (int)b1;
                    *(int*)(pDst + r * outWidth + c * 4 + 2) = (int)b2;
                    *(int*)(pDst + r * outWidth + c * 4 + 3) = (int)b3;
                }
            }

            aOutBuffer.RowsInUse = r;
            aOutBuffer.ColumnsInUse = c * 4;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();

        }

        /// <summary>
        /// Reverses the word compaction. Each input uint gives two output ints, taken from the low
        /// byte of each 16-bit lane.
        /// </summary>
        public unsafe static void UncompactChannelSIMDWord(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutBuffer.IsLocked) throw new Exception("aOutRedBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            aOutBuffer.Lock();

            int inWidth = aInBuffer.Width;
            int outWidth = aOutBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            if (h > aInBuffer.Height - 1) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width - 1) w = aInBuffer.Width;

            // With ColumnsInUse in pixels, rounding up to pairs gives the number of uints to read
            // per row.
            int w2 = (w / 2);
            while (w2 * 2 < w) w2++;
            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstPtr = aOutBuffer.MemoryPtr;

            uint* pSrc = (uint*)pSrcPtr.ToPointer();
            uint* pDst = (uint*)pDstPtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w2; c++)
                {
                    uint b = (pSrc + r * inWidth)[c];
                    // Only the low byte of each lane is kept, through the masks 0xff and 0xff0000.
                    // A lane value 0x0144 would come out as 0x44.
                    uint b1 = (b & 0xff0000) >> 16;
                    uint b0 = (b & 0xff);

                    (pDst + r * outWidth)[c * 2] = b0;
                    *(int*)(pDst + r * outWidth + c * 2 + 1) = (int)b1;
                }
            }

            aOutBuffer.RowsInUse = r;
            aOutBuffer.ColumnsInUse = c * 2;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();

        }


        /// <summary>
        /// Repacks word-compacted data (two pixels per uint) into byte-compacted data (four pixels
        /// per uint). Two input uints are read for each output uint. Input and output may be the
        /// same buffer.
        /// </summary>
        public unsafe static void ConvertChannelSIMDWordToByte(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            if (aInBuffer.IsLocked) throw new Exception("aBuffer is locked in SplitToChannels()");
            if (aOutBuffer.IsLocked) throw new Exception("aOutRedBuffer is locked in SplitToChannels()");

            aInBuffer.Lock();
            // When both arguments are the same buffer it is locked and unlocked only once.
            if (aInBuffer != aOutBuffer) aOutBuffer.Lock();

            int inWidth = aInBuffer.Width;
            int outWidth = aOutBuffer.Width;

            int r = 0;  // Output y position
            int c = 0;  // Output x position
            int h = aInBuffer.RowsInUse;
            if (h > aInBuffer.Height - 1) h = aInBuffer.Height;
            int w = aInBuffer.ColumnsInUse;
            if (w > aInBuffer.Width - 1) w = aInBuffer.Width;

            int w2 = (w / 2);
            while (w2 * 2 < w) w2++;

            // Output groups are counted in fours of pixels: w=10 gives w4=3 output uints, which
            // read input uints 0 to 5.
            int w4 = (w / 4);
            while (w4 * 4 < w) w4++;
            IntPtr pSrcPtr = aInBuffer.MemoryPtr;
            IntPtr pDstPtr = aOutBuffer.MemoryPtr;

            uint* pSrc = (uint*)pSrcPtr.ToPointer();
            uint* pDst = (uint*)pDstPtr.ToPointer();

            for (r = 0; r < h; r++)
            {
                for (c = 0; c < w4; c++)
                {
                    // Working in place is possible because output index c never exceeds input
                    // index 2c, so every input uint is read before it could be overwritten in the
                    // same row.
                    uint b = (pSrc + r * inWidth)[c*2];
                    uint b_next = *(pSrc + r * inWidth + c * 2 + 1);
                    uint b_hi1 = (b & 0xff0000) >> 16;
                    uint b_lo1 = (b & 0xff);
                    uint b_hi2 = (b_next & 0xff0000) >> 16;
                    uint b_lo2 = (b_next & 0xff);

                    // Example: b=0x00220011 and b_next=0x00440033 give 0x44332211, with pixels 0
                    // to 3 ordered from low byte to high byte.
                    uint b_res = ((b_hi2 & 0xff) << 24) + ((b_lo2 & 0xff) << 16) + ((b_hi1 & 0xff) << 8) + (b_lo1 & 0xff);

                    (pDst + r * outWidth)[c] = b_res;
                }

            }


            aOutBuffer.RowsInUse = r;
            aOutBuffer.ColumnsInUse = c * 4;

            aInBuffer.Unlock();
            if (aInBuffer != aOutBuffer) aOutBuffer.Unlock();

        }

        /// <summary>
        /// Writes the white-balance buffer as a BMP. Any failure in conversion or saving is caught
        /// and shown to the user in a message box instead of being thrown.
        /// </summary>
        public static void SaveWhtBalLUT(ExclusiveNativeBuffer aWhiteBalBuffer,string aPath,string whiteBalLUTFilename)
        {
            try
            {
                Bitmap lBitmap = aWhiteBalBuffer.ToBitmap(false);
                lBitmap.Save(Path.Combine(aPath, whiteBalLUTFilename), ImageFormat.Bmp);
                lBitmap.Dispose();
            }
            catch
            {
                MessageBox.Show("Debug Image " + aPath + whiteBalLUTFilename + " could not be generated");
            }
        }

        /// <summary>
        /// Saves each plane of a channel tuple, choosing the overload by the runtime type. The type
        /// with a gray plane is checked first. Null and any other tuple type are ignored.
        /// </summary>
        public static void SaveMultichannelColorBuffers(IExclusiveNativeBufferTuple aBuffer, string aPath, string aFormatFileName)
        {
            if (aBuffer != null)
            {
                if (aBuffer is ExclusiveNativeBufferGrRGBTuple)
                {
                    SaveGrRGBBuffers((ExclusiveNativeBufferGrRGBTuple)aBuffer, aPath, aFormatFileName);
                }
                else if (aBuffer is ExclusiveNativeBufferRGBTuple)
                {
                    SaveRGBBuffers((ExclusiveNativeBufferRGBTuple)aBuffer, aPath, aFormatFileName);
                }
            }
        }
        /// <summary>
        /// aFormatFileName must contain a {0} placeholder for the channel name, so "live_{0}.bmp"
        /// becomes "live_Red.bmp" and so on.
        /// </summary>
        public static void SaveRGBBuffers(ExclusiveNativeBufferRGBTuple aBuffer, string aPath, string aFormatFileName)
        {
            SaveBuffer(aBuffer.R, aPath, string.Format(aFormatFileName, "Red"));
            SaveBuffer(aBuffer.G, aPath, string.Format(aFormatFileName, "Green"));
            SaveBuffer(aBuffer.B, aPath, string.Format(aFormatFileName, "Blue"));
        }
        /// <summary>
        /// Like SaveRGBBuffers, plus a fourth file for the Gray plane.
        /// </summary>
        public static void SaveGrRGBBuffers(ExclusiveNativeBufferGrRGBTuple aBuffer, string aPath, string aFormatFileName)
        {
            SaveBuffer(aBuffer.R, aPath, string.Format(aFormatFileName, "Red"));
            SaveBuffer(aBuffer.G, aPath, string.Format(aFormatFileName, "Green"));
            SaveBuffer(aBuffer.B, aPath, string.Format(aFormatFileName, "Blue"));
            SaveBuffer(aBuffer.Gray, aPath, string.Format(aFormatFileName, "Gray"));
        }
        
        /// <summary>
        /// Overload with an explicit file name for each channel instead of a format string.
        /// </summary>
        public static void SaveRGBBuffers(ExclusiveNativeBufferRGBTuple aBuffer, string aPath, string aRFileName,
            string aGFileName, string aBFileName)
        {
            SaveBuffer(aBuffer.R, aPath, aRFileName);
            SaveBuffer(aBuffer.G, aPath, aGFileName);
            SaveBuffer(aBuffer.B, aPath, aBFileName);
        }

        /// <summary>
        /// Saves a buffer as a BMP at aPath/aFileName. A null buffer or an empty in-use area writes
        /// nothing. fromLine and toLinePlus1, when given, are passed to ToBitmap to choose the row
        /// range.
        /// </summary>
        public static void SaveBuffer(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName,
            // save only the part of te buffer that is also used in the Motion Queue
            int? fromLine = null, int? toLinePlus1 = null)
        {
            if (aBuffer != null && aBuffer.RowsInUse > 0 && aBuffer.ColumnsInUse > 0)
            {
                Bitmap lBitmap = aBuffer.ToBitmap(false, fromLine, toLinePlus1);
                lBitmap.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
                lBitmap.Dispose();
            }
        }

        /// <summary>
        /// Formats numberOfEntries ints, starting firstEntry ints past aSource, as "index: value"
        /// lines, such as "007: 42" for entry 7. Returns null for a zero pointer or a count of 0 or
        /// less.
        /// </summary>
        public unsafe static StringBuilder CreateInt32Text(IntPtr aSource, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                StringBuilder s = new StringBuilder();
                // Pointer arithmetic on int* moves 4 bytes per entry, so firstEntry counts
                // entries, not bytes.
                int* t = ((int*)(void*)aSource) + firstEntry;
                for (int i = firstEntry; i < firstEntry+numberOfEntries; i++)
                {
                    int v1 = *t;
                    string l = string.Format("{0:000}: {1}", i, v1);
                    s.AppendLine(l);
                    t += 1;
                }
                return s;
            }
            return null;
        }

        /// <summary>
        /// Byte version of CreateInt32Text. Values are also padded to three digits, so byte 5 at
        /// index 12 gives "012: 005".
        /// </summary>
        public unsafe static StringBuilder CreateByteText(IntPtr aSource, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                StringBuilder s = new StringBuilder();
                byte* t = ((byte*)(void*)aSource) + firstEntry;
                for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                {
                    int v1 = *t;
                    string l = string.Format("{0:000}: {1:000}", i, v1);
                    s.AppendLine(l);
                    t += 1;
                }
                return s;
            }
            return null;
        }

        /// <summary>
        /// Writes the text from CreateByteText to aPath/aFileName. The guard here is the same as
        /// the one in CreateByteText, so the StringBuilder is never null when it is used.
        /// </summary>
        public static void SaveByteArray(IntPtr aSource, string aPath,
          string aFileName, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                string p = Path.Combine(aPath, aFileName);
                StringBuilder s = CreateByteText(aSource, firstEntry, numberOfEntries);
                File.WriteAllText(p, s.ToString());
            }
        }

        /// <summary>
        /// Int32 counterpart of SaveByteArray, with the same guard and output layout.
        /// </summary>
        public static void SaveInt32Array(IntPtr aSource, string aPath,
           string aFileName, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                string p = Path.Combine(aPath, aFileName);
                StringBuilder s = CreateInt32Text(aSource, firstEntry, numberOfEntries);
                File.WriteAllText(p, s.ToString());
            }
        }

		/// <summary>
		/// Dumps 16-bit char entries as their numeric codes, padded to three digits, in the same
		/// "index: value" text layout.
		/// </summary>
		public unsafe static void SaveCharArray(IntPtr aSource, string aPath,
            string aFileName, int firstEntry, int numberOfEntries)
        {
            if ((aSource != IntPtr.Zero) && (numberOfEntries > 0))
            {
                string p = Path.Combine(aPath, aFileName);
                StringBuilder s = new StringBuilder();
                // char is 2 bytes in C#, so firstEntry and each step move 2 bytes.
                char* t = ((char*)(void*)aSource) + firstEntry;
                for (int i = firstEntry; i < firstEntry + numberOfEntries; i++)
                {
                    int v1 = *t;
                    string l = string.Format("{0:000}: {1:000}", i, v1);
                    s.AppendLine(l);
                    t += 1;
                }
                File.WriteAllText(p, s.ToString());
            }
        }

        /// <summary>
        /// Saves a buffer through its grayscale bitmap conversion. Unlike SaveBuffer there is no
        /// check for null or an empty buffer.
        /// </summary>
        public static void SaveBufferAsGrayscaleByte(ExclusiveNativeBuffer aBuffer, string aPath, string aFileName)
        {
            Bitmap lBitmap = aBuffer.AsGrayscaleToBitmap(false);
            lBitmap.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
            lBitmap.Dispose();
        }

        /// <summary>
        /// Combines three channel buffers into one colour BMP over the red buffer's in-use area,
        /// dividing values by aScaleFactor as CreateBitmapFromChannels does.
        /// </summary>
        public static void SaveChannels(ExclusiveNativeBuffer aRedBuffer, ExclusiveNativeBuffer aGreenBuffer, ExclusiveNativeBuffer aBlueBuffer, int aScaleFactor, string aPath, string aFileName)
        {
            Bitmap lBitmap = CreateBitmapFromChannels(aRedBuffer.ColumnsInUse, aRedBuffer.RowsInUse, 0, aRedBuffer, aGreenBuffer, aBlueBuffer, aScaleFactor);
            lBitmap.Save(Path.Combine(aPath, aFileName), ImageFormat.Bmp);
            lBitmap.Dispose();
        }

        public static void SaveLiveAverages(string aPath, int aRegX, int aRegY, ExclusiveNativeBuffer aRedBuffer, ExclusiveNativeBuffer aGreenBuffer, ExclusiveNativeBuffer aBlueBuffer, int aScaleFactor)
        {
            // The name keeps {0} for the channel and adds the register position, the in-use size
            // and the UTC time. For example SX3, SY5, 1024 by 200 gives
            // "live_Red_SX3_SY5_NX1024_NY200_<HHmmss>.bmp".
            string fileNameFormat = ("live_{0}" + "_SX" + aRegX.ToString() + "_SY" + aRegY.ToString() + "_NX" + aRedBuffer.ColumnsInUse.ToString()
                + "_NY" + aRedBuffer.RowsInUse.ToString() + "_" + DateTime.UtcNow.ToString("HHmmss") + ".bmp");

            SaveBuffer(aRedBuffer, aPath, string.Format(fileNameFormat, "Red"));
            SaveBuffer(aGreenBuffer, aPath, string.Format(fileNameFormat, "Green"));
            SaveBuffer(aBlueBuffer, aPath, string.Format(fileNameFormat, "Blue"));
            // A fourth "Combined" file holds the three channels merged into one colour image.
            SaveChannels(aRedBuffer, aGreenBuffer, aBlueBuffer, aScaleFactor, aPath, string.Format(fileNameFormat, "Combined"));
        }

        /// <summary>
        /// Tuple overload: unpacks the live-average, min and max tuples into separate channel
        /// buffers. Min and max are passed in alternating order, as the other overload expects.
        /// </summary>
        public static void EmergencySaveImages(bool aIsFineInspection, int aRegX, int aRegY, int aScaleFactor, ExclusiveNativeBuffer aReferenceBuffer, ExclusiveNativeBuffer aDefectBuffer, ExclusiveNativeSnapshootBuffer aLiveBuffer, ExclusiveNativeBufferRGBTuple aLiveAverageBuffer, ExclusiveNativeBufferRGBTuple aMinRefBuffer, ExclusiveNativeBufferRGBTuple aMaxRefBuffer, ExclusiveNativeBuffer aInspectionZonesBuffer,ExclusiveNativeBuffer aCannyFeatureBuffer)
        {
            EmergencySaveImages(aIsFineInspection, aRegX, aRegY, aScaleFactor, aReferenceBuffer, aDefectBuffer, aLiveBuffer,
                aLiveAverageBuffer.R, aLiveAverageBuffer.G, aLiveAverageBuffer.B,
                aMinRefBuffer.R, aMaxRefBuffer.R, aMinRefBuffer.G, aMaxRefBuffer.G, aMinRefBuffer.B, aMaxRefBuffer.B,
                aInspectionZonesBuffer, aCannyFeatureBuffer);

        }

        /// <summary>
        /// Dumps all inspection buffers, the settings and ring-buffer state into a new timestamped
        /// folder under the debug directory.
        /// </summary>
        public static void EmergencySaveImages(bool aIsFineInspection, int aRegX, int aRegY, int aScaleFactor, ExclusiveNativeBuffer aReferenceBuffer, ExclusiveNativeBuffer aDefectBuffer, ExclusiveNativeSnapshootBuffer aLiveBuffer,
            ExclusiveNativeBuffer aLiveAverageRedBuffer, ExclusiveNativeBuffer aLiveAverageGreenBuffer, ExclusiveNativeBuffer aLiveAverageBlueBuffer,
            ExclusiveNativeBuffer aMinRefRedBuffer, ExclusiveNativeBuffer aMaxRefRedBuffer, ExclusiveNativeBuffer aMinRefGreenBuffer, ExclusiveNativeBuffer aMaxRefGreenBuffer,
            ExclusiveNativeBuffer aMinRefBlueBuffer, ExclusiveNativeBuffer aMaxRefBlueBuffer, ExclusiveNativeBuffer aInspectionZonesBuffer, ExclusiveNativeBuffer aCannyFeatureBuffer)
        {
            DateTime lNow = DateTime.UtcNow;
            string lString = lNow.ToString("yyyyMMdd-HHmmss");
            string lPath = Path.Combine(nqDirectory.pathDebug, lString);
            int index = 1;
            // If the timestamp folder already exists, a counter is appended. It is added to the
            // current path each round, so a second clash turns "name1" into "name12".
            while (Directory.Exists(lPath))
            {
                lPath = string.Format("{0}{1}", lPath, index);
                index++;
            }
            DirectoryInfo lDirInfo = Directory.CreateDirectory(lPath);
            string lFullPath = lDirInfo.FullName;
            SaveBuffer(aReferenceBuffer, lFullPath, nqFile.ReferenceFileName);
            // In fine inspection the defect buffer is saved through the grayscale conversion
            // instead of the plain bitmap conversion.
            if (aIsFineInspection)
            {
                SaveBufferAsGrayscaleByte(aDefectBuffer, lFullPath, nqFile.DefectFileName);
            }
            else
            {
                SaveBuffer(aDefectBuffer, lFullPath, nqFile.DefectFileName);
            }
            // The ring-type live buffer is saved through the same SaveBuffer used for linear
            // buffers.
            SaveBuffer(aLiveBuffer, lFullPath, nqFile.LiveFileName);
            SaveLiveAverages(lFullPath, aRegX, aRegY, aLiveAverageRedBuffer, aLiveAverageGreenBuffer, aLiveAverageBlueBuffer, aScaleFactor);
            SaveBuffer(aMinRefRedBuffer, lFullPath, nqFile.MinRedFileName);
            SaveBuffer(aMinRefGreenBuffer, lFullPath, nqFile.MinGreenFileName);
            SaveBuffer(aMinRefBlueBuffer, lFullPath, nqFile.MinBlueFileName);
            SaveBuffer(aMaxRefRedBuffer, lFullPath, nqFile.MaxRedFileName);
            SaveBuffer(aMaxRefGreenBuffer, lFullPath, nqFile.MaxGreenFileName);
            SaveBuffer(aMaxRefBlueBuffer, lFullPath, nqFile.MaxBlueFileName);
            SaveChannels(aMinRefRedBuffer, aMinRefGreenBuffer, aMinRefBlueBuffer, aScaleFactor, lFullPath, nqFile.MinCombinedFileName);
            SaveChannels(aMaxRefRedBuffer, aMaxRefGreenBuffer, aMaxRefBlueBuffer, aScaleFactor, lFullPath, nqFile.MaxCombinedFileName);
            SaveBuffer(aInspectionZonesBuffer, lFullPath, nqFile.InspectionZonesFileName);

            // The Canny feature buffer is optional and is skipped when null.
            if (aCannyFeatureBuffer != null) SaveBuffer(aCannyFeatureBuffer, lFullPath, nqFile.HRInspectionFeatureMapFileName);

            // The settings are saved next to the images so the dump can be examined together with
            // the configuration it ran with.
            GD.SaveAllSettings(lFullPath, true);

			// Info.txt records the live ring's TopLine and NextLine, which are needed to read the
			// saved live image in ring order.
			string lInfoFileName = Path.Combine(lFullPath, "Info.txt");
			FileStream lInfoFileStream = new FileStream(lInfoFileName, FileMode.Create);
			StreamWriter lInfoSW = new StreamWriter(lInfoFileStream);
			lInfoSW.WriteLine("Info.txt");
			lInfoSW.WriteLine(string.Format("aLiveBuffer.TopLine={0}", aLiveBuffer.TopLine));
            lInfoSW.WriteLine(string.Format("aLiveBuffer.NextLine={0}", aLiveBuffer.NextLine));
			lInfoSW.Close();
		}

        /// <summary>
        /// Saves the current job into a folder named after the loaded job under the jobs directory,
        /// creating the folder if needed, then writes all settings there.
        /// </summary>
        public static void SaveJob()
        {
            string lPath = Path.Combine(nqDirectory.pathJobs, GD.Production.CurrentlyLoadedJobName);
            Directory.CreateDirectory(lPath);
            if (GD.Memory.mReference != null && GD.Memory.mReference.RowsInUse > 0 && GD.Memory.mReference.ColumnsInUse > 0)
            {
                // The reference is saved from the negative margin line up to 4 times RowsInUse
                // plus the margin, so the extra lines before and after are included.
                SaveBuffer(GD.Memory.mReference, lPath, nqFile.ReferenceFileName, 
                    -GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat, 
                    4*GD.Memory.mReference.RowsInUse+GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat);
            }
            GD.SaveAllSettings(lPath, true);
        }


        /// <summary>
        /// Loads a raw file into a new buffer whose width comes from StripeWidthPerCamera, at 4
        /// bytes per pixel, with as many whole lines as the file size allows.
        /// </summary>
        public static ExclusiveNativeBuffer FromFile(string aFileName)
        {
            var fileHandle = Kernel32.OpenFile(aFileName, out var openStruct, Kernel32.OpenFileStyle.Read);
            Kernel32.GetFileSizeEx(fileHandle, out long lFileSize);
            int lNumberOfBytes = (int)lFileSize;
            int lWidth = GD.Settings.StripeWidthPerCamera;
            int lLinewidth = lWidth * 4;
            // Example: an 8,388,608-byte file with width 2048 (8192 bytes per line) gives 1024
            // lines. Leftover bytes that do not fill a line are not read.
            int lNumberOfLines = lNumberOfBytes / lLinewidth;
            var lBuffer = new ExclusiveNativeBuffer(0, lWidth, lNumberOfLines, false);
            // The buffer is locked while ReadFile writes through MemoryPtr.
            lBuffer.Lock();
            Kernel32.ReadFile(fileHandle, lBuffer.MemoryPtr, (uint)(lLinewidth * lNumberOfLines), out uint numBytesRead, IntPtr.Zero);
            lBuffer.Unlock();

            Kernel32.CloseHandle(new IntPtr(fileHandle));

            // The whole allocated area is marked as in use after the load.
            lBuffer.RowsInUse = lBuffer.Height;
            lBuffer.ColumnsInUse = lBuffer.Width;
            return lBuffer;
        }

        /// <summary>
        /// Loads a raw file and converts its first aRows rows to a bitmap. The using block disposes
        /// the native buffer, and only the returned bitmap survives.
        /// </summary>
        public static Bitmap BitmapFromFile(string aFileName, int aRows)
        {
            using (ExclusiveNativeBuffer lBuffer = FromFile(aFileName))
            {
                lBuffer.RowsInUse = aRows;
                return lBuffer.ToBitmap(false);
            }
        }
	}
}
