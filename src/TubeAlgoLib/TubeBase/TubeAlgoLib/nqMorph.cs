/*
 * Applies 3x3 neighbourhood filters to images held in native buffers: per-pixel maximum
 * (dilation), per-pixel minimum (erosion) and box averages. Two pixel models appear. Packed colour
 * ints have their low three bytes split, filtered byte by byte and repacked. Raw ints are compared
 * or summed as whole values. The two-buffer methods read one buffer and write another: a
 * nine-pixel window covers the interior, and six- or four-pixel windows cover border rows, columns
 * and corners so that no read leaves the used area; they then copy the input's used row and column
 * counts onto the output. Dilate and Erode instead rewrite packed pixels in place from a managed
 * snapshot, while the loop methods alternate between the output and a scratch buffer so the final
 * pass lands in the output.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace TubeBase
{
    /// <summary>
    /// Holds no fields, so calls share no state beyond the buffers passed in; every method locks
    /// each buffer it touches before reading its MemoryPtr and unlocks it before returning
    /// normally.
    /// </summary>
    public static class nqMorph
    {
        #region Dilate
        /// <summary>
        /// This method works with very basic algorithm (hence its speed): max filter over the 3x3 neighbourhood, done separately
        /// for the red, green and blue parts of each inner pixel and written back into the same buffer.
        /// </summary>
        /// <param name="aInBuffer">Buffer that is filtered in place.</param>
        public unsafe static void Dilate(Native.ExclusiveNativeBuffer aInBuffer)
        {
            // The buffer is locked before MemoryPtr is read, and the pointer is used only until
            // the Unlock at the end of the method.
            aInBuffer.Lock();

            IntPtr ptrIn = aInBuffer.MemoryPtr;

            // Width is used as the row step in ints, while RowsInUse and ColumnsInUse bound the
            // loops, so a row can hold more ints than the columns actually filtered.
            int stride = aInBuffer.Width;
            int height = aInBuffer.RowsInUse;
            int width = aInBuffer.ColumnsInUse;

            // o writes straight into native memory; all reads go through the managed copy a, made
            // once before any pixel changes.
            int* o = (int*)ptrIn.ToPointer();
            int[] a = new int[stride * height];
            // Without this snapshot, the maximum written at (row, col) would be read back as the
            // left neighbour of (row, col + 1) and the upper neighbour of the next row, so bright
            // values would smear right and down across the whole image in one pass.
            Marshal.Copy(ptrIn, a, 0, stride * height);

            int tmp;

            // Suffix scheme for the nine samples: C is the centre, N2/N1/N0 the row above from
            // left to right, P0/P1 the left and right neighbours, P2 and P3 the lower-left and
            // lower-right, and the unsuffixed red/green/blue the pixel directly below.
            int redC;
            int greenC;
            int blueC;

            int redN2;
            int greenN2;
            int blueN2;

            int redN1;
            int greenN1;
            int blueN1;

            int redN0;
            int greenN0;
            int blueN0;

            int redP0;
            int greenP0;
            int blueP0;

            int redP1;
            int greenP1;
            int blueP1;

            int redP2;
            int greenP2;
            int blueP2;

            int redP3;
            int greenP3;
            int blueP3;

            int red;
            int green;
            int blue;

            // Starting at 1 and stopping one short of each end skips the outer ring, so row 0, the
            // last used row, column 0 and the last used column keep their input values; with fewer
            // than three rows or columns nothing is written.
            for (int row = 1; row < height - 1; row++)
            {
                for (int col = 1; col < width - 1; col++)
                {
                    // Byte 0 is read as blue, byte 1 as green and byte 2 as red, and the top byte
                    // is dropped; for example 0x00C08040 yields blue 0x40, green 0x80 and red
                    // 0xC0.
                    tmp = a[stride * row + col];
                    blueC = tmp & 0xFF;
                    greenC = (tmp >> 8) & 0xFF;
                    redC = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row - 1) + col - 1];
                    blueN2 = tmp & 0xFF;
                    greenN2 = (tmp >> 8) & 0xFF;
                    redN2 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row - 1) + col];
                    blueN1 = tmp & 0xFF;
                    greenN1 = (tmp >> 8) & 0xFF;
                    redN1 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row - 1) + col + 1];
                    blueN0 = tmp & 0xFF;
                    greenN0 = (tmp >> 8) & 0xFF;
                    redN0 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * row + col - 1];
                    blueP0 = tmp & 0xFF;
                    greenP0 = (tmp >> 8) & 0xFF;
                    redP0 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * row + col + 1];
                    blueP1 = tmp & 0xFF;
                    greenP1 = (tmp >> 8) & 0xFF;
                    redP1 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row + 1) + col - 1];
                    blueP2 = tmp & 0xFF;
                    greenP2 = (tmp >> 8) & 0xFF;
                    redP2 = (tmp >> 16) & 0xFF;

                    // The pixel directly below goes into the unsuffixed variables and joins the
                    // maximum only in the second Max step of each channel.
                    tmp = a[stride * (row + 1) + col];
                    blue = tmp & 0xFF;
                    green = (tmp >> 8) & 0xFF;
                    red = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row + 1) + col + 1];
                    blueP3 = tmp & 0xFF;
                    greenP3 = (tmp >> 8) & 0xFF;
                    redP3 = (tmp >> 16) & 0xFF;

                    // The eight suffixed samples are reduced by a pairwise Max tree and the ninth
                    // is folded in on the next line; each channel is handled on its own, so
                    // neighbours 0x00FF0000 and 0x000000FF produce 0x00FF00FF, a colour neither
                    // pixel had.
                    redC = Math.Max(Math.Max(Math.Max(redC, redN2), Math.Max(redN1, redN0)), Math.Max(Math.Max(redP0, redP1), Math.Max(redP2, redP3)));
                    redC = Math.Max(redC, red);

                    greenC = Math.Max(Math.Max(Math.Max(greenC, greenN2), Math.Max(greenN1, greenN0)), Math.Max(Math.Max(greenP0, greenP1), Math.Max(greenP2, greenP3)));
                    greenC = Math.Max(greenC, green);

                    blueC = Math.Max(Math.Max(Math.Max(blueC, blueN2), Math.Max(blueN1, blueN0)), Math.Max(Math.Max(blueP0, blueP1), Math.Max(blueP2, blueP3)));
                    blueC = Math.Max(blueC, blue);

                    // Each channel is at most 0xFF, so the shifts cannot overlap; the top byte of
                    // every rewritten pixel becomes 0, whatever it held before.
                    int val = redC << 16 | greenC << 8 | blueC;

                    // The result goes to native memory through o, leaving a untouched so later
                    // pixels still see original neighbours.
                    o[stride * row + col] = val;
                }
            }

            // Unlock is reached only after both loops finish.
            aInBuffer.Unlock();
        }

        /// <summary>
        /// Runs DilateRawChannel aTimes times, passing the image back and forth between aOutBuffer
        /// and aTmpLoopBuffer so the final result always ends in aOutBuffer and aInBuffer is only
        /// read. Repeating a 3x3 maximum k times gives the maximum over a (2k+1)x(2k+1) window
        /// clipped to the image, e.g. 5x5 for aTimes = 2. aTmpLoopBuffer is overwritten and must
        /// have the same layout as the other two.
        /// </summary>
        public static void DilateRawChannelLoop(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer, Native.ExclusiveNativeBuffer aTmpLoopBuffer,
            int aTimes)
        {
            // Zero or negative counts are rejected before any buffer is touched.
            if (aTimes < 1)
            {
                throw new ArgumentOutOfRangeException("aTimes", "Parameter aTimes must have a value of 1 or bigger");
            }

            // A single pass writes directly to the output and never touches the scratch buffer.
            if (aTimes == 1)
            {
                DilateRawChannel(aInBuffer, aOutBuffer);
                return;
            }

            // The first target is picked by parity so that the passes alternate and the last one
            // writes aOutBuffer: for aTimes = 2 the passes go in to tmp, then tmp to out.
            bool even = (aTimes % 2 == 0);

            if (even)
            {
                DilateRawChannel(aInBuffer, aTmpLoopBuffer);
            }
            else
            {
                DilateRawChannel(aInBuffer, aOutBuffer);
            }

            // After the flip, even tells the loop whether the latest result sits in the scratch
            // buffer (false) or in the output (true).
            even = !even;

            // Trace for aTimes = 3: the first pass goes in to out; i = 2 sees even true and runs
            // out to tmp; i = 3 sees even false and runs tmp to out, so the result is in
            // aOutBuffer.
            for (int i = 2; i <= aTimes; i++)
            {
                if (!even)
                {
                    DilateRawChannel(aTmpLoopBuffer, aOutBuffer);
                }
                else
                {
                    DilateRawChannel(aOutBuffer, aTmpLoopBuffer);
                }
                even = !even;
            }
        }

        /// <summary>
        /// Dilates the R, G and B planes independently, each plane being a raw buffer of whole
        /// ints; each input/output pair must meet the DilateRawChannel requirements.
        /// </summary>
        public static void DilateRawRGBChannels(Native.ExclusiveNativeBufferRGBTuple aInBuffer, Native.ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            DilateRawChannel(aInBuffer.R, aOutBuffer.R);
            DilateRawChannel(aInBuffer.G, aOutBuffer.G);
            DilateRawChannel(aInBuffer.B, aOutBuffer.B);
        }

        /// <summary>
        /// Writes each output pixel as the largest whole int in its 3x3 neighbourhood clipped to
        /// the used area, and sets the output's used extent to match the input. Reads come only
        /// from aInBuffer, so the write order does not matter; this holds only while the two
        /// buffers are distinct, because one buffer passed twice would feed already-written maxima
        /// into later pixels. The edge and corner code reads row rowsInUse - 2 and column colInUse
        /// - 2, so at least two used rows and columns are needed.
        /// </summary>
        public unsafe static void DilateRawChannel(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer)
        {
            // Both buffers are locked before their pointers are read, and both are unlocked
            // together at the end.
            aInBuffer.Lock();
            aOutBuffer.Lock();

            IntPtr ptrInRaw = aInBuffer.MemoryPtr;
            IntPtr ptrOutRaw = aOutBuffer.MemoryPtr;

            // Stride and used extent come from the input only; the same stride indexes the output,
            // so the output must be laid out with at least that row step and that many rows.
            int stride = aInBuffer.Width;
            int rowsInUse = aInBuffer.RowsInUse;
            int colInUse = aInBuffer.ColumnsInUse;

            // Pixels are compared as whole signed ints, not byte by byte: a value with the top bit
            // set, such as 0xFF000000, is negative and loses against 0.
            int* pPixelsIn = (int*)ptrInRaw.ToPointer();
            int* pPixelsOut = (int*)ptrOutRaw.ToPointer();

            int p0, p1, p2, p3, p4, p5, p6, p7, p8, pConvoluted;
            int i, j;

            // The interior pass covers rows and columns 1 through count - 2; the border passes
            // below fill the ring it skips.
            for (i = 1; i < rowsInUse - 1; i++)
            {
                for (j = 1; j < colInUse - 1; j++)
                {
                    p0 = pPixelsIn[stride * i + j];
                    p1 = pPixelsIn[stride * (i - 1) + j - 1];
                    p2 = pPixelsIn[stride * (i - 1) + j];
                    p3 = pPixelsIn[stride * (i - 1) + j + 1];
                    p4 = pPixelsIn[stride * i + j - 1];
                    p5 = pPixelsIn[stride * i + j + 1];
                    p6 = pPixelsIn[stride * (i + 1) + j - 1];
                    p7 = pPixelsIn[stride * (i + 1) + j];
                    p8 = pPixelsIn[stride * (i + 1) + j + 1];

                    // Eight samples go through a pairwise Max tree and the pixel directly below is
                    // folded in on the next line, so all nine count.
                    pConvoluted = Math.Max(Math.Max(Math.Max(p0, p1), Math.Max(p2, p3)), Math.Max(Math.Max(p4, p5), Math.Max(p6, p8)));
                    pConvoluted = Math.Max(pConvoluted, p7);

                    pPixelsOut[stride * i + j] = pConvoluted;
                }
            }

            //edges, first horizontal lines, top and bottom
            int g0, g1, g2, g3, g4, g5, gConvoluted;

            // The top row has no row above, so its window is three pixels in row 0 and three in
            // row 1; the columns run from 1 to colInUse - 2 because the corner code handles both
            // ends.
            for (j = 1; j < colInUse - 1; j++)
            {
                g0 = pPixelsIn[j];
                g1 = pPixelsIn[j - 1];
                g2 = pPixelsIn[j + 1];
                g3 = pPixelsIn[stride + j - 1];
                g4 = pPixelsIn[stride + j];
                g5 = pPixelsIn[stride + j + 1];

                gConvoluted = Math.Max(Math.Max(Math.Max(g0, g1), Math.Max(g2, g3)), Math.Max(g4, g5));
                pPixelsOut[j] = gConvoluted;
            }

            int f0, f1, f2, f3, f4, f5, fConvoluted;

            // The bottom row uses its own row plus the row above it, rowsInUse - 2, again
            // excluding the two corner columns.
            for (j = 1; j < colInUse - 1; j++)
            {
                f0 = pPixelsIn[stride * (rowsInUse - 1) + j];
                f1 = pPixelsIn[stride * (rowsInUse - 2) + j - 1];
                f2 = pPixelsIn[stride * (rowsInUse - 2) + j];
                f3 = pPixelsIn[stride * (rowsInUse - 2) + j + 1];
                f4 = pPixelsIn[stride * (rowsInUse - 1) + j - 1];
                f5 = pPixelsIn[stride * (rowsInUse - 1) + j + 1];

                fConvoluted = Math.Max(Math.Max(Math.Max(f0, f1), Math.Max(f2, f3)), Math.Max(f4, f5));
                pPixelsOut[stride * (rowsInUse - 1) + j] = fConvoluted;
            }

            //edges, then vertical lines, left and right
            int e0, e1, e2, e3, e4, e5, eConvoluted;

            // The left column has no left neighbour, so its window is column 0 and column 1 across
            // the rows above, at and below; rows 0 and rowsInUse - 1 are left to the corner code.
            for (i = 1; i < rowsInUse - 1; i++)
            {
                e0 = pPixelsIn[stride * i];
                e1 = pPixelsIn[stride * (i - 1)];
                e2 = pPixelsIn[stride * (i - 1) + 1];
                e3 = pPixelsIn[stride * i + 1];
                e4 = pPixelsIn[stride * (i + 1)];
                e5 = pPixelsIn[stride * (i + 1) + 1];

                eConvoluted = Math.Max(Math.Max(Math.Max(e0, e1), Math.Max(e2, e3)), Math.Max(e4, e5));
                pPixelsOut[stride * i] = eConvoluted;
            }

            int dg0, dg1, dg2, dg3, dg4, dg5, dConvoluted;

            // The right column mirrors the left one, using columns colInUse - 2 and colInUse - 1
            // for rows 1 through rowsInUse - 2.
            for (i = 1; i < rowsInUse - 1; i++)
            {
                dg0 = (pPixelsIn[stride * i + (colInUse - 1)]);
                dg1 = (pPixelsIn[stride * (i - 1) + colInUse - 2]);
                dg2 = (pPixelsIn[stride * (i - 1) + (colInUse - 1)]);
                dg3 = (pPixelsIn[stride * i + (colInUse - 2)]);
                dg4 = (pPixelsIn[stride * (i + 1) + (colInUse - 2)]);
                dg5 = (pPixelsIn[stride * (i + 1) + (colInUse - 1)]);

                dConvoluted = Math.Max(Math.Max(Math.Max(dg0, dg1), Math.Max(dg2, dg5)), Math.Max(Math.Max(dg3, dg4), dg5));
                pPixelsOut[stride * i + (colInUse - 1)] = dConvoluted;
            }

            //corners
            int c0, c1, c2, c3, cConvoluted;

            //upper left
            c0 = pPixelsIn[0];
            // Each corner window is the 2x2 block of the corner pixel and its three in-image
            // neighbours.
            c1 = pPixelsIn[1];
            c2 = pPixelsIn[stride];
            c3 = pPixelsIn[stride + 1];

            cConvoluted = Math.Max(Math.Max(c0, c1), Math.Max(c2, c3));
            pPixelsOut[0] = cConvoluted;

            //lower left
            c0 = pPixelsIn[stride * (rowsInUse - 1)];
            // Lower left combines the last row and the row above it, columns 0 and 1.
            c1 = pPixelsIn[stride * (rowsInUse - 2)];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + 1];

            cConvoluted = Math.Max(Math.Max(c0, c1), Math.Max(c2, c3));
            pPixelsOut[stride * (rowsInUse - 1)] = cConvoluted;

            //upper rigth
            c0 = pPixelsIn[colInUse - 1];
            // Upper right combines rows 0 and 1 at columns colInUse - 2 and colInUse - 1.
            c1 = pPixelsIn[colInUse - 2];
            c2 = pPixelsIn[stride + colInUse - 2];
            c3 = pPixelsIn[stride + colInUse - 1];

            cConvoluted = Math.Max(Math.Max(c0, c1), Math.Max(c2, c3));
            pPixelsOut[colInUse - 1] = cConvoluted;

            //lower right
            c0 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 1];
            // Lower right combines the last two used rows and the last two used columns.
            c1 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 2];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 2];

            cConvoluted = Math.Max(Math.Max(c0, c1), Math.Max(c2, c3));
            pPixelsOut[stride * (rowsInUse - 1) + colInUse - 1] = cConvoluted;

            // The output takes the input's used extent so later passes, such as the next round in
            // DilateRawChannelLoop, filter the same area.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>
        /// Convenience overload that writes into a buffer returned by aInBuffer.CloneEmpty and
        /// hands that buffer to the caller.
        /// </summary>
        public static Native.ExclusiveNativeBuffer DilateRawChannel(Native.ExclusiveNativeBuffer aInBuffer)
        {
            Native.ExclusiveNativeBuffer result = aInBuffer.CloneEmpty();
            DilateRawChannel(aInBuffer, result);

            return result;
        }
        #endregion

        #region Erode
        public unsafe static void Erode(Native.ExclusiveNativeBuffer aInBuffer)
        {
            // Mirror of Dilate with Math.Min: the buffer is locked before MemoryPtr is read and
            // the packed pixels are rewritten in place.
            aInBuffer.Lock();

            IntPtr ptrIn = aInBuffer.MemoryPtr;

            // Width is the row step in ints; RowsInUse and ColumnsInUse bound the filtered area.
            int stride = aInBuffer.Width;
            int height = aInBuffer.RowsInUse;
            int width = aInBuffer.ColumnsInUse;

            int* o = (int*)ptrIn.ToPointer();
            // The snapshot is needed for the same reason as in Dilate: without it a minimum
            // written at one pixel would be read back as a neighbour of the next and dark values
            // would spread through the image in one pass.
            int[] a = new int[stride * height];
            Marshal.Copy(ptrIn, a, 0, stride * height);

            int tmp;

            int redC;
            int greenC;
            int blueC;

            int redN2;
            int greenN2;
            int blueN2;

            int redN1;
            int greenN1;
            int blueN1;

            int redN0;
            int greenN0;
            int blueN0;

            int redP0;
            int greenP0;
            int blueP0;

            int redP1;
            int greenP1;
            int blueP1;

            int redP2;
            int greenP2;
            int blueP2;

            int redP3;
            int greenP3;
            int blueP3;

            int red;
            int green;
            int blue;

            // The outer ring is never written and keeps its input values; images with fewer than
            // three rows or columns are left unchanged.
            for (int row = 1; row < height - 1; row++)
            {
                for (int col = 1; col < width - 1; col++)
                {
                    // Same unpacking as Dilate: byte 0 is blue, byte 1 green, byte 2 red, and the
                    // top byte is ignored.
                    tmp = a[stride * row + col];
                    blueC = tmp & 0xFF;
                    greenC = (tmp >> 8) & 0xFF;
                    redC = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row - 1) + col - 1];
                    blueN2 = (tmp) & 0xFF;
                    greenN2 = (tmp >> 8) & 0xFF;
                    redN2 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row - 1) + col];
                    blueN1 = (tmp) & 0xFF;
                    greenN1 = (tmp >> 8) & 0xFF;
                    redN1 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row - 1) + col + 1];
                    blueN0 = (tmp) & 0xFF;
                    greenN0 = (tmp >> 8) & 0xFF;
                    redN0 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * row + col - 1];
                    blueP0 = (tmp) & 0xFF;
                    greenP0 = (tmp >> 8) & 0xFF;
                    redP0 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * row + col + 1];
                    blueP1 = (tmp) & 0xFF;
                    greenP1 = (tmp >> 8) & 0xFF;
                    redP1 = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row + 1) + col - 1];
                    blueP2 = (tmp) & 0xFF;
                    greenP2 = (tmp >> 8) & 0xFF;
                    redP2 = (tmp >> 16) & 0xFF;

                    // The pixel directly below is kept in the unsuffixed variables and folded in
                    // by the second Min of each channel.
                    tmp = a[stride * (row + 1) + col];
                    blue = (tmp) & 0xFF;
                    green = (tmp >> 8) & 0xFF;
                    red = (tmp >> 16) & 0xFF;

                    tmp = a[stride * (row + 1) + col + 1];
                    blueP3 = (tmp) & 0xFF;
                    greenP3 = (tmp >> 8) & 0xFF;
                    redP3 = (tmp >> 16) & 0xFF;

                    // Each channel takes its own minimum, so neighbours 0x00FF00FF and 0x0000FF00
                    // give 0x00000000 even though neither pixel was black.
                    redC = Math.Min(Math.Min(Math.Min(redC, redN2), Math.Min(redN1, redN0)), Math.Min(Math.Min(redP0, redP1), Math.Min(redP2, redP3)));
                    redC = Math.Min(redC, red);

                    greenC = Math.Min(Math.Min(Math.Min(greenC, greenN2), Math.Min(greenN1, greenN0)), Math.Min(Math.Min(greenP0, greenP1), Math.Min(greenP2, greenP3)));
                    greenC = Math.Min(greenC, green);

                    blueC = Math.Min(Math.Min(Math.Min(blueC, blueN2), Math.Min(blueN1, blueN0)), Math.Min(Math.Min(blueP0, blueP1), Math.Min(blueP2, blueP3)));
                    blueC = Math.Min(blueC, blue);

                    // The repacked value always has a top byte of 0.
                    int val = redC << 16 | greenC << 8 | blueC;

                    // The write goes through o into native memory while a keeps the original
                    // values for the remaining pixels.
                    o[stride * row + col] = val;
                }
            }

            aInBuffer.Unlock();
        }

        /// <summary>
        /// Runs ErodeRawChannel aTimes times, alternating between aOutBuffer and aTmpLoopBuffer so
        /// the last pass writes aOutBuffer; aInBuffer is only read and the scratch buffer's
        /// contents are overwritten. k passes equal a minimum over a (2k+1)x(2k+1) window clipped
        /// to the image.
        /// </summary>
        public static void ErodeRawChannelLoop(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer, Native.ExclusiveNativeBuffer aTmpLoopBuffer,
            int aTimes)
        {
            if (aTimes < 1)
            {
                throw new ArgumentOutOfRangeException("aTimes", "Parameter aTimes must have a value of 1 or bigger");
            }

            // With one pass the scratch buffer is never used.
            if (aTimes == 1)
            {
                ErodeRawChannel(aInBuffer, aOutBuffer);
                return;
            }

            // Parity picks the first target: with an even count the first pass goes to tmp, so an
            // even number of alternations ends in out; e.g. aTimes = 4 runs in to tmp, tmp to out,
            // out to tmp, tmp to out.
            bool even = (aTimes % 2 == 0);

            if (even)
            {
                ErodeRawChannel(aInBuffer, aTmpLoopBuffer);
            }
            else
            {
                ErodeRawChannel(aInBuffer, aOutBuffer);
            }

            even = !even;

            // Each round reads the buffer the previous round wrote and targets the other one, then
            // flips even to track which one now holds the result.
            for (int i = 2; i <= aTimes; i++)
            {
                if (!even)
                {
                    ErodeRawChannel(aTmpLoopBuffer, aOutBuffer);
                }
                else
                {
                    ErodeRawChannel(aOutBuffer, aTmpLoopBuffer);
                }
                even = !even;
            }
        }

        /// <summary>
        /// Erodes the R, G and B planes independently; each pair must meet the ErodeRawChannel
        /// requirements.
        /// </summary>
        public static void ErodeRawRGBChannels(Native.ExclusiveNativeBufferRGBTuple aInBuffer, Native.ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            ErodeRawChannel(aInBuffer.R, aOutBuffer.R);
            ErodeRawChannel(aInBuffer.G, aOutBuffer.G);
            ErodeRawChannel(aInBuffer.B, aOutBuffer.B);
        }

        /// <summary>
        /// Writes each output pixel as the smallest whole signed int in its 3x3 neighbourhood
        /// clipped to the used area. Reads come only from aInBuffer, so the two buffers must be
        /// distinct for the result not to depend on write order. At least two used rows and columns
        /// are required, because the border code reads row rowsInUse - 2 and column colInUse - 2.
        /// </summary>
        public unsafe static void ErodeRawChannel(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer)
        {
            aInBuffer.Lock();
            aOutBuffer.Lock();

            IntPtr ptrInRaw = aInBuffer.MemoryPtr;
            IntPtr ptrOutRaw = aOutBuffer.MemoryPtr;

            // The input's stride is used for both pointers, so the output must share its row step.
            int stride = aInBuffer.Width;
            int rowsInUse = aInBuffer.RowsInUse;
            int colInUse = aInBuffer.ColumnsInUse;

            int* pPixelsIn = (int*)ptrInRaw.ToPointer();
            int* pPixelsOut = (int*)ptrOutRaw.ToPointer();

            int p0, p1, p2, p3, p4, p5, p6, p7, p8, pConvoluted;
            int i, j;

            // The interior loop handles rows and columns 1 through count - 2; the ring is filled
            // by the passes that follow.
            for (i = 1; i < rowsInUse - 1; i++)
            {
                for (j = 1; j < colInUse - 1; j++)
                {
                    p0 = (pPixelsIn[stride * i + j]);
                    p1 = (pPixelsIn[stride * (i - 1) + j - 1]);
                    p2 = (pPixelsIn[stride * (i - 1) + j]);
                    p3 = (pPixelsIn[stride * (i - 1) + j + 1]);
                    p4 = (pPixelsIn[stride * i + j - 1]);
                    p5 = (pPixelsIn[stride * i + j + 1]);
                    p6 = (pPixelsIn[stride * (i + 1) + j - 1]);
                    p7 = (pPixelsIn[stride * (i + 1) + j]);
                    p8 = (pPixelsIn[stride * (i + 1) + j + 1]);

                    // As whole signed ints, a pixel with the top bit set is negative and wins
                    // every Min.
                    pConvoluted = Math.Min(Math.Min(Math.Min(p0, p1), Math.Min(p2, p3)), Math.Min(Math.Min(p4, p5), Math.Min(p6, p8)));
                    pConvoluted = Math.Min(pConvoluted, p7);

                    pPixelsOut[stride * i + j] = pConvoluted;
                }
            }

            //edges, first horizontal lines, top and bottom
            int g0, g1, g2, g3, g4, g5, gConvoluted;

            // Top row: six-pixel window from rows 0 and 1, with corner columns excluded.
            for (j = 1; j < colInUse - 1; j++)
            {
                g0 = pPixelsIn[j];
                g1 = pPixelsIn[j - 1];
                g2 = pPixelsIn[j + 1];
                g3 = pPixelsIn[stride + j - 1];
                g4 = pPixelsIn[stride + j];
                g5 = pPixelsIn[stride + j + 1];

                gConvoluted = Math.Min(Math.Min(Math.Min(g0, g1), Math.Min(g2, g3)), Math.Min(g4, g5));
                pPixelsOut[j] = gConvoluted;
            }

            int f0, f1, f2, f3, f4, f5, fConvoluted;

            // Bottom row: its own row plus row rowsInUse - 2.
            for (j = 1; j < colInUse - 1; j++)
            {
                f0 = pPixelsIn[stride * (rowsInUse - 1) + j];
                f1 = pPixelsIn[stride * (rowsInUse - 2) + j - 1];
                f2 = pPixelsIn[stride * (rowsInUse - 2) + j];
                f3 = pPixelsIn[stride * (rowsInUse - 2) + j + 1];
                f4 = pPixelsIn[stride * (rowsInUse - 1) + j - 1];
                f5 = pPixelsIn[stride * (rowsInUse - 1) + j + 1];

                fConvoluted = Math.Min(Math.Min(Math.Min(f0, f1), Math.Min(f2, f3)), Math.Min(f4, f5));
                pPixelsOut[stride * (rowsInUse - 1) + j] = fConvoluted;
            }

            //edges, then vertical lines, left and right
            int e0, e1, e2, e3, e4, e5, eConvoluted;

            // Left column: columns 0 and 1 across three rows.
            for (i = 1; i < rowsInUse - 1; i++)
            {
                e0 = pPixelsIn[stride * i];
                e1 = pPixelsIn[stride * (i - 1)];
                e2 = pPixelsIn[stride * (i - 1) + 1];
                e3 = pPixelsIn[stride * i + 1];
                e4 = pPixelsIn[stride * (i + 1)];
                e5 = pPixelsIn[stride * (i + 1) + 1];

                eConvoluted = Math.Min(Math.Min(Math.Min(e0, e1), Math.Min(e2, e3)), Math.Min(e4, e5));
                pPixelsOut[stride * i] = eConvoluted;
            }

            int dg0, dg1, dg2, dg3, dg4, dg5, dConvoluted;

            // Right column: columns colInUse - 2 and colInUse - 1 across three rows.
            for (i = 1; i < rowsInUse - 1; i++)
            {
                dg0 = (pPixelsIn[stride * i + (colInUse - 1)]);
                dg1 = (pPixelsIn[stride * (i - 1) + colInUse - 2]);
                dg2 = (pPixelsIn[stride * (i - 1) + (colInUse - 1)]);
                dg3 = (pPixelsIn[stride * i + (colInUse - 2)]);
                dg4 = (pPixelsIn[stride * (i + 1) + (colInUse - 2)]);
                dg5 = (pPixelsIn[stride * (i + 1) + (colInUse - 1)]);

                dConvoluted = Math.Min(Math.Min(Math.Min(dg0, dg1), Math.Min(dg2, dg5)), Math.Min(Math.Min(dg3, dg4), dg5));
                pPixelsOut[stride * i + (colInUse - 1)] = dConvoluted;
            }

            //corners
            int c0, c1, c2, c3, cConvoluted;

            //upper left
            c0 = pPixelsIn[0];
            // Each corner takes the minimum of its 2x2 in-image block.
            c1 = pPixelsIn[1];
            c2 = pPixelsIn[stride];
            c3 = pPixelsIn[stride + 1];

            cConvoluted = Math.Min(Math.Min(c0, c1), Math.Min(c2, c3));
            pPixelsOut[0] = cConvoluted;

            //lower left
            c0 = pPixelsIn[stride * (rowsInUse - 1)];
            // Lower left: last two used rows at columns 0 and 1.
            c1 = pPixelsIn[stride * (rowsInUse - 2)];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + 1];

            cConvoluted = Math.Min(Math.Min(c0, c1), Math.Min(c2, c3));
            pPixelsOut[stride * (rowsInUse - 1)] = cConvoluted;

            //upper rigth
            c0 = pPixelsIn[colInUse - 1];
            // Upper right: rows 0 and 1 at the last two used columns.
            c1 = pPixelsIn[colInUse - 2];
            c2 = pPixelsIn[stride + colInUse - 2];
            c3 = pPixelsIn[stride + colInUse - 1];

            cConvoluted = Math.Min(Math.Min(c0, c1), Math.Min(c2, c3));
            pPixelsOut[colInUse - 1] = cConvoluted;

            //lower right
            c0 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 1];
            // Lower right: last two used rows and last two used columns.
            c1 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 2];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 2];

            cConvoluted = Math.Min(Math.Min(c0, c1), Math.Min(c2, c3));
            pPixelsOut[stride * (rowsInUse - 1) + colInUse - 1] = cConvoluted;

            // The output's used extent is copied from the input so a following pass sees the same
            // area.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>
        /// Allocating overload: fills a buffer returned by CloneEmpty and returns it.
        /// </summary>
        public static Native.ExclusiveNativeBuffer ErodeRawChannel(Native.ExclusiveNativeBuffer aInBuffer)
        {
            Native.ExclusiveNativeBuffer result = aInBuffer.CloneEmpty();
            ErodeRawChannel(aInBuffer, result);

            return result;
        }
        #endregion

        #region average filter
        #region experimental
        /// <summary>
        /// Averages the R, G and B planes independently through the whole-int overload below.
        /// </summary>
        public static void AverageRawChannel(Native.ExclusiveNativeBufferRGBTuple aInBuffer, Native.ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            AverageRawChannel(aInBuffer.R, aOutBuffer.R);
            AverageRawChannel(aInBuffer.G, aOutBuffer.G);
            AverageRawChannel(aInBuffer.B, aOutBuffer.B);
        }

        /// <summary>
        /// Box average over whole ints: each output is the integer sum of its clipped neighbourhood
        /// divided by the number of pixels in it, which is 9 inside, 6 on edges and 4 at corners.
        /// Because the sum does not split bytes, it fits buffers holding one value per int, while
        /// packed colour pixels go through AverageRawImage. The input stride indexes both buffers,
        /// and at least two used rows and columns are required.
        /// </summary>
        public unsafe static void AverageRawChannel(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer)
        {
            aInBuffer.Lock();
            aOutBuffer.Lock();

            IntPtr ptrInRaw = aInBuffer.MemoryPtr;
            IntPtr ptrOutRaw = aOutBuffer.MemoryPtr;

            int stride = aInBuffer.Width;
            int rowsInUse = aInBuffer.RowsInUse;
            int colInUse = aInBuffer.ColumnsInUse;

            int* pPixelsIn = (int*)ptrInRaw.ToPointer();
            int* pPixelsOut = (int*)ptrOutRaw.ToPointer();

            int p0, p1, p2, p3, p4, p5, p6, p7, p8, pConvoluted;
            int i, j;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                for (j = 1; j < colInUse - 1; j++)
                {
                    p0 = (pPixelsIn[stride * i + j]);
                    p1 = (pPixelsIn[stride * (i - 1) + j - 1]);
                    p2 = (pPixelsIn[stride * (i - 1) + j]);
                    p3 = (pPixelsIn[stride * (i - 1) + j + 1]);
                    p4 = (pPixelsIn[stride * i + j - 1]);
                    p5 = (pPixelsIn[stride * i + j + 1]);
                    p6 = (pPixelsIn[stride * (i + 1) + j - 1]);
                    p7 = (pPixelsIn[stride * (i + 1) + j]);
                    p8 = (pPixelsIn[stride * (i + 1) + j + 1]);

                    // Integer division truncates toward zero: eight 10s and one 20 sum to 100, and
                    // 100 / 9 gives 11.
                    pConvoluted = p0 + p1 + p2 + p3 + p4 + p5 + p6 + p8 + p7;
                    pConvoluted /= 9;

                    pPixelsOut[stride * i + j] = pConvoluted;
                }
            }

            //edges, first horizontal lines, top and bottom
            int g0, g1, g2, g3, g4, g5, gConvoluted;

            for (j = 1; j < colInUse - 1; j++)
            {
                g0 = pPixelsIn[j];
                g1 = pPixelsIn[j - 1];
                g2 = pPixelsIn[j + 1];
                g3 = pPixelsIn[stride + j - 1];
                g4 = pPixelsIn[stride + j];
                g5 = pPixelsIn[stride + j + 1];

                // Dividing by the six pixels actually in the window keeps edge pixels at full
                // brightness: six values of 12 average to 12, where a divisor of 9 would give 8.
                gConvoluted = g0 + g1 + g2 + g3 + g4 + g5;
                gConvoluted /= 6;

                pPixelsOut[j] = gConvoluted;
            }

            int f0, f1, f2, f3, f4, f5, fConvoluted;

            for (j = 1; j < colInUse - 1; j++)
            {
                f0 = pPixelsIn[stride * (rowsInUse - 1) + j];
                f1 = pPixelsIn[stride * (rowsInUse - 2) + j - 1];
                f2 = pPixelsIn[stride * (rowsInUse - 2) + j];
                f3 = pPixelsIn[stride * (rowsInUse - 2) + j + 1];
                f4 = pPixelsIn[stride * (rowsInUse - 1) + j - 1];
                f5 = pPixelsIn[stride * (rowsInUse - 1) + j + 1];

                // The bottom row uses its own row and the row above it, divided by 6 in the same
                // way.
                fConvoluted = f0 + f1 + f2 + f3 + f4 + f5;

                fConvoluted /= 6;
                pPixelsOut[stride * (rowsInUse - 1) + j] = fConvoluted;
            }

            //edges, then vertical lines, left and right
            int e0, e1, e2, e3, e4, e5, eConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                e0 = pPixelsIn[stride * i];
                e1 = pPixelsIn[stride * (i - 1)];
                e2 = pPixelsIn[stride * (i - 1) + 1];
                e3 = pPixelsIn[stride * i + 1];
                e4 = pPixelsIn[stride * (i + 1)];
                e5 = pPixelsIn[stride * (i + 1) + 1];

                // The left column averages columns 0 and 1 over three rows.
                eConvoluted = e0 + e1 + e2 + e3 + e4 + e5;
                eConvoluted /= 6;

                pPixelsOut[stride * i] = eConvoluted;
            }

            int dg0, dg1, dg2, dg3, dg4, dg5, dConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                dg0 = (pPixelsIn[stride * i + (colInUse - 1)]);
                dg1 = (pPixelsIn[stride * (i - 1) + colInUse - 2]);
                dg2 = (pPixelsIn[stride * (i - 1) + (colInUse - 1)]);
                dg3 = (pPixelsIn[stride * i + (colInUse - 2)]);
                dg4 = (pPixelsIn[stride * (i + 1) + (colInUse - 2)]);
                dg5 = (pPixelsIn[stride * (i + 1) + (colInUse - 1)]);

                // The right column averages the last two used columns over three rows.
                dConvoluted = dg0 + dg1 + dg2 + dg3 + dg4 + dg5;
                dConvoluted /= 6;

                pPixelsOut[stride * i + (colInUse - 1)] = dConvoluted;
            }

            //corners
            int c0, c1, c2, c3, cConvoluted;

            //upper left
            c0 = pPixelsIn[0];
            c1 = pPixelsIn[1];
            c2 = pPixelsIn[stride];
            c3 = pPixelsIn[stride + 1];

            // Corners divide by 4, the size of their 2x2 window.
            cConvoluted = c0 + c1 + c2 + c3;
            cConvoluted /= 4;

            pPixelsOut[0] = cConvoluted;

            //lower left
            c0 = pPixelsIn[stride * (rowsInUse - 1)];
            c1 = pPixelsIn[stride * (rowsInUse - 2)];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + 1];

            // Lower left: last two used rows at columns 0 and 1, averaged over 4.
            cConvoluted = c0 + c1 + c2 + c3;
            cConvoluted /= 4;

            pPixelsOut[stride * (rowsInUse - 1)] = cConvoluted;

            //upper rigth
            c0 = pPixelsIn[colInUse - 1];
            c1 = pPixelsIn[colInUse - 2];
            c2 = pPixelsIn[stride + colInUse - 2];
            c3 = pPixelsIn[stride + colInUse - 1];

            // Upper right: rows 0 and 1 at the last two used columns, averaged over 4.
            cConvoluted = c0 + c1 + c2 + c3;
            cConvoluted /= 4;

            pPixelsOut[colInUse - 1] = cConvoluted;

            //lower right
            c0 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 1];
            c1 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 2];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 2];

            // Lower right: last two used rows and columns, averaged over 4.
            cConvoluted = c0 + c1 + c2 + c3;
            cConvoluted /= 4;

            pPixelsOut[stride * (rowsInUse - 1) + colInUse - 1] = cConvoluted;

            // The output takes the input's used extent.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>
        /// Averages nine packed pixels channel by channel. Bytes 0, 1 and 2 are summed in separate
        /// accumulators, so no carry crosses into the next channel, and each sum is divided by 9.
        /// The `&gt;&gt; 8` and `&gt;&gt; 16` are arithmetic shifts on int, but the 0xFF mask
        /// removes any sign bits.
        /// </summary>
        private static int SeparatedAverage9(int val1, int val2, int val3, int val4, int val5, int val6, int val7, int val8, int val9)
        {
            int res1 = 0;
            int res2 = 0;
            int res3 = 0;

            res1 += (val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 += (val5 & 0xFF);
            res2 += ((val5 >> 8) & 0xFF);
            res3 += ((val5 >> 16) & 0xFF);

            res1 += (val6 & 0xFF);
            res2 += ((val6 >> 8) & 0xFF);
            res3 += ((val6 >> 16) & 0xFF);

            res1 += (val7 & 0xFF);
            res2 += ((val7 >> 8) & 0xFF);
            res3 += ((val7 >> 16) & 0xFF);

            res1 += (val8 & 0xFF);
            res2 += ((val8 >> 8) & 0xFF);
            res3 += ((val8 >> 16) & 0xFF);

            res1 += (val9 & 0xFF);
            res2 += ((val9 >> 8) & 0xFF);
            res3 += ((val9 >> 16) & 0xFF);

            // The largest possible sum is 9 x 255 = 2295, and 2295 / 9 = 255, so each quotient
            // fits in one byte; e.g. one 0x00FF0000 pixel and eight black ones give red 255 / 9 =
            // 28, i.e. 0x001C0000.
            res1 /= 9;
            res2 /= 9;
            res3 /= 9;

            // The masks keep each channel in its own byte and leave the top byte 0.
            return ((res1 & 0xFF) | ((res2 << 8) & 0xFF00) | ((res3 << 16) & 0xFF0000));
        }

        /// <summary>
        /// Unsigned variant of SeparatedAverage9 for pixels read through uint pointers; every
        /// channel value is at most 0xFF, so the signed and unsigned accumulators give the same
        /// sums.
        /// </summary>
        private static uint SeparatedAverage9u(uint val1, uint val2, uint val3, uint val4, uint val5, uint val6, uint val7, uint val8, uint val9)
        {
            int res1 = 0;
            uint res2 = 0;
            uint res3 = 0;

            res1 += (int)(val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (int)(val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (int)(val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (int)(val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 += (int)(val5 & 0xFF);
            res2 += ((val5 >> 8) & 0xFF);
            res3 += ((val5 >> 16) & 0xFF);

            res1 += (int)(val6 & 0xFF);
            res2 += ((val6 >> 8) & 0xFF);
            res3 += ((val6 >> 16) & 0xFF);

            res1 += (int)(val7 & 0xFF);
            res2 += ((val7 >> 8) & 0xFF);
            res3 += ((val7 >> 16) & 0xFF);

            res1 += (int)(val8 & 0xFF);
            res2 += ((val8 >> 8) & 0xFF);
            res3 += ((val8 >> 16) & 0xFF);

            res1 += (int)(val9 & 0xFF);
            res2 += ((val9 >> 8) & 0xFF);
            res3 += ((val9 >> 16) & 0xFF);

            // The blue sum is at most 2295, so the cast to uint keeps its value before the
            // division.
            uint res1u = (uint)res1;
            res1u /= 9;
            res2 /= 9;
            res3 /= 9;

            return ((res1u & 0xFF) | ((res2 << 8) & 0xFF00) | ((res3 << 16) & 0xFF0000));
        }

        /// <summary>
        /// Per-channel average of six packed pixels, as used for edge windows; the largest sum per
        /// channel is 6 x 255 = 1530, and 1530 / 6 = 255 still fits in a byte.
        /// </summary>
        private static int SeparatedAverage6(int val1, int val2, int val3, int val4, int val5, int val6)
        {
            int res1 = 0;
            int res2 = 0;
            int res3 = 0;

            res1 += (val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 += (val5 & 0xFF);
            res2 += ((val5 >> 8) & 0xFF);
            res3 += ((val5 >> 16) & 0xFF);

            res1 += (val6 & 0xFF);
            res2 += ((val6 >> 8) & 0xFF);
            res3 += ((val6 >> 16) & 0xFF);

            // Truncating division: channel sums of 100 over six pixels give 16.
            res1 /= 6;
            res2 /= 6;
            res3 /= 6;

            return ((res1 & 0xFF) | ((res2 << 8) & 0xFF00) | ((res3 << 16) & 0xFF0000));
        }

        /// <summary>
        /// Unsigned six-pixel variant; the cast of the blue accumulator loses nothing because its
        /// sum stays below 1531.
        /// </summary>
        private static uint SeparatedAverage6u(uint val1, uint val2, uint val3, uint val4, uint val5, uint val6)
        {
            int res1 = 0;
            uint res2 = 0;
            uint res3 = 0;

            res1 += (int)(val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (int)(val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (int)(val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (int)(val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 += (int)(val5 & 0xFF);
            res2 += ((val5 >> 8) & 0xFF);
            res3 += ((val5 >> 16) & 0xFF);

            res1 += (int)(val6 & 0xFF);
            res2 += ((val6 >> 8) & 0xFF);
            res3 += ((val6 >> 16) & 0xFF);

            uint res1u = (uint)res1;
            res1u /= 6;
            res2 /= 6;
            res3 /= 6;

            return ((res1u & 0xFF) | ((res2 << 8) & 0xFF00) | ((res3 << 16) & 0xFF0000));
        }

        /// <summary>
        /// Per-channel average of four packed pixels for the corner windows; the top byte of the
        /// result is 0.
        /// </summary>
        private static int SeparatedAverage4(int val1, int val2, int val3, int val4)
        {
            int res1 = 0;
            int res2 = 0;
            int res3 = 0;

            res1 += (val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            // For example blue values 10, 11, 12 and 13 sum to 46, which truncates to 11.
            res1 /= 4;
            res2 /= 4;
            res3 /= 4;

            return ((res1 & 0xFF) | ((res2 << 8) & 0xFF00) | ((res3 << 16) & 0xFF0000));
        }

        /// <summary>
        /// Unsigned four-pixel variant used by the snapshot filter's corners.
        /// </summary>
        private static uint SeparatedAverage4u(uint val1, uint val2, uint val3, uint val4)
        {
            int res1 = 0;
            uint res2 = 0;
            uint res3 = 0;

            res1 += (int)(val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (int)(val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (int)(val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (int)(val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            uint res1u = (uint)res1;
            res1u /= 4;
            res2 /= 4;
            res3 /= 4;

            return ((res1u & 0xFF) | ((res2 << 8) & 0xFF00) | ((res3 << 16) & 0xFF0000));
        }

        /// <summary>
        /// Same per-channel nine-pixel average as SeparatedAverage9, but each channel result is
        /// masked with 0xF8, which clears its three low bits so it becomes a multiple of 8.
        /// </summary>
        private static int SeparatedAverage9AndNot8(int val1, int val2, int val3, int val4, int val5, int val6, int val7, int val8, int val9)
        {
            int res1 = 0;
            int res2 = 0;
            int res3 = 0;

            res1 += (val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 += (val5 & 0xFF);
            res2 += ((val5 >> 8) & 0xFF);
            res3 += ((val5 >> 16) & 0xFF);

            res1 += (val6 & 0xFF);
            res2 += ((val6 >> 8) & 0xFF);
            res3 += ((val6 >> 16) & 0xFF);

            res1 += (val7 & 0xFF);
            res2 += ((val7 >> 8) & 0xFF);
            res3 += ((val7 >> 16) & 0xFF);

            res1 += (val8 & 0xFF);
            res2 += ((val8 >> 8) & 0xFF);
            res3 += ((val8 >> 16) & 0xFF);

            res1 += (val9 & 0xFF);
            res2 += ((val9 >> 8) & 0xFF);
            res3 += ((val9 >> 16) & 0xFF);

            res1 /= 9;
            res2 /= 9;
            res3 /= 9;

            // Example: a channel average of 0x47 (71) becomes 0x40 (64), and 0xFF becomes 0xF8;
            // the top byte stays 0.
            return ((res1 & 0xF8) | ((res2 << 8) & 0xF800) | ((res3 << 16) & 0xF80000));
        }

        /// <summary>
        /// Six-pixel average with each channel's three low bits cleared, used for edge windows.
        /// </summary>
        private static int SeparatedAverage6AndNot8(int val1, int val2, int val3, int val4, int val5, int val6)
        {
            int res1 = 0;
            int res2 = 0;
            int res3 = 0;

            res1 += (val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 += (val5 & 0xFF);
            res2 += ((val5 >> 8) & 0xFF);
            res3 += ((val5 >> 16) & 0xFF);

            res1 += (val6 & 0xFF);
            res2 += ((val6 >> 8) & 0xFF);
            res3 += ((val6 >> 16) & 0xFF);

            res1 /= 6;
            res2 /= 6;
            res3 /= 6;

            // A channel average of 7 or less therefore becomes 0.
            return ((res1 & 0xF8) | ((res2 << 8) & 0xF800) | ((res3 << 16) & 0xF80000));
        }

        /// <summary>
        /// Four-pixel average with each channel's three low bits cleared, used for corner windows.
        /// </summary>
        private static int SeparatedAverage4AndNot8(int val1, int val2, int val3, int val4)
        {
            int res1 = 0;
            int res2 = 0;
            int res3 = 0;

            res1 += (val1 & 0xFF);
            res2 += ((val1 >> 8) & 0xFF);
            res3 += ((val1 >> 16) & 0xFF);

            res1 += (val2 & 0xFF);
            res2 += ((val2 >> 8) & 0xFF);
            res3 += ((val2 >> 16) & 0xFF);

            res1 += (val3 & 0xFF);
            res2 += ((val3 >> 8) & 0xFF);
            res3 += ((val3 >> 16) & 0xFF);

            res1 += (val4 & 0xFF);
            res2 += ((val4 >> 8) & 0xFF);
            res3 += ((val4 >> 16) & 0xFF);

            res1 /= 4;
            res2 /= 4;
            res3 /= 4;

            return ((res1 & 0xF8) | ((res2 << 8) & 0xF800) | ((res3 << 16) & 0xF80000));
        }

        /// <summary>
        /// Per-channel box average over packed pixels where each channel result is rounded down to
        /// a multiple of 8; interior, edge and corner windows use 9, 6 and 4 pixels as in
        /// AverageRawImage. The input stride indexes both buffers, the two buffers must differ, and
        /// at least two used rows and columns are required.
        /// </summary>
        public unsafe static void AverageRawAndNot8Image(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer)
        {
            aInBuffer.Lock();
            aOutBuffer.Lock();

            IntPtr ptrInRaw = aInBuffer.MemoryPtr;
            IntPtr ptrOutRaw = aOutBuffer.MemoryPtr;

            int stride = aInBuffer.Width;
            int rowsInUse = aInBuffer.RowsInUse;
            int colInUse = aInBuffer.ColumnsInUse;

            int* pPixelsIn = (int*)ptrInRaw.ToPointer();
            int* pPixelsOut = (int*)ptrOutRaw.ToPointer();

            int p0, p1, p2, p3, p4, p5, p6, p7, p8, pConvoluted;
            int i, j;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                for (j = 1; j < colInUse - 1; j++)

                {
                    p0 = (pPixelsIn[stride * i + j]);

                    p1 = (pPixelsIn[stride * (i - 1) + j - 1]);
                    p2 = (pPixelsIn[stride * (i - 1) + j]);
                    p3 = (pPixelsIn[stride * (i - 1) + j + 1]);
                    p4 = (pPixelsIn[stride * i + j - 1]);
                    p5 = (pPixelsIn[stride * i + j + 1]);
                    p6 = (pPixelsIn[stride * (i + 1) + j - 1]);
                    // Here p7 holds the lower-right pixel and p8 the one directly below, the other
                    // way round from the sibling methods; a sum does not depend on argument order,
                    // so the result is the same.
                    p7 = (pPixelsIn[stride * (i + 1) + j + 1]);
                    p8 = (pPixelsIn[stride * (i + 1) + j]);

                    // All nine window pixels are passed, and the helper both averages and clears
                    // the low three bits of each channel.
                    pConvoluted = SeparatedAverage9AndNot8(p0, p1, p2, p3, p4, p5, p6, p7, p8);

                    pPixelsOut[stride * i + j] = pConvoluted;
                }
            }

            //edges, first horizontal lines, top and bottom
            int g0, g1, g2, g3, g4, g5, gConvoluted;

            for (j = 1; j < colInUse - 1; j++)
            {
                g0 = pPixelsIn[j];
                g1 = pPixelsIn[j - 1];
                g2 = pPixelsIn[j + 1];
                g3 = pPixelsIn[stride + j - 1];
                g4 = pPixelsIn[stride + j];
                g5 = pPixelsIn[stride + j + 1];

                // Top-row window: row 0 and row 1 at columns j - 1 through j + 1.
                gConvoluted = SeparatedAverage6AndNot8(g0, g1, g2, g3, g4, g5);

                pPixelsOut[j] = gConvoluted;
            }

            int f0, f1, f2, f3, f4, f5, fConvoluted;

            for (j = 1; j < colInUse - 1; j++)
            {
                f0 = pPixelsIn[stride * (rowsInUse - 1) + j];
                f1 = pPixelsIn[stride * (rowsInUse - 2) + j - 1];
                f2 = pPixelsIn[stride * (rowsInUse - 2) + j];
                f3 = pPixelsIn[stride * (rowsInUse - 2) + j + 1];
                f4 = pPixelsIn[stride * (rowsInUse - 1) + j - 1];
                f5 = pPixelsIn[stride * (rowsInUse - 1) + j + 1];

                // Bottom-row window: the last used row plus the one above it.
                fConvoluted = SeparatedAverage6AndNot8(f0, f1, f2, f3, f4, f5);

                pPixelsOut[stride * (rowsInUse - 1) + j] = fConvoluted;
            }

            //edges, then vertical lines, left and right
            int e0, e1, e2, e3, e4, e5, eConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                e0 = pPixelsIn[stride * i];
                e1 = pPixelsIn[stride * (i - 1)];
                e2 = pPixelsIn[stride * (i - 1) + 1];
                e3 = pPixelsIn[stride * i + 1];
                e4 = pPixelsIn[stride * (i + 1)];
                e5 = pPixelsIn[stride * (i + 1) + 1];

                // Left-column window: columns 0 and 1 over rows i - 1 through i + 1.
                eConvoluted = SeparatedAverage6AndNot8(e0, e1, e2, e3, e4, e5);

                pPixelsOut[stride * i] = eConvoluted;
            }

            int dg0, dg1, dg2, dg3, dg4, dg5, dConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                dg0 = (pPixelsIn[stride * i + (colInUse - 1)]);
                dg1 = (pPixelsIn[stride * (i - 1) + colInUse - 2]);
                dg2 = (pPixelsIn[stride * (i - 1) + (colInUse - 1)]);
                dg3 = (pPixelsIn[stride * i + (colInUse - 2)]);
                dg4 = (pPixelsIn[stride * (i + 1) + (colInUse - 2)]);
                dg5 = (pPixelsIn[stride * (i + 1) + (colInUse - 1)]);

                // Right-column window: the last two used columns over three rows.
                dConvoluted = SeparatedAverage6AndNot8(dg0, dg1, dg2, dg3, dg4, dg5);

                pPixelsOut[stride * i + (colInUse - 1)] = dConvoluted;
            }

            //corners
            int c0, c1, c2, c3, cConvoluted;

            //upper left
            c0 = pPixelsIn[0];
            c1 = pPixelsIn[1];
            c2 = pPixelsIn[stride];
            c3 = pPixelsIn[stride + 1];

            // Corner windows are the 2x2 in-image blocks.
            cConvoluted = SeparatedAverage4AndNot8(c0, c1, c2, c3);

            pPixelsOut[0] = cConvoluted;

            //lower left
            c0 = pPixelsIn[stride * (rowsInUse - 1)];
            c1 = pPixelsIn[stride * (rowsInUse - 2)];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + 1];

            // Lower-left corner: last two used rows at columns 0 and 1.
            cConvoluted = SeparatedAverage4AndNot8(c0, c1, c2, c3);

            pPixelsOut[stride * (rowsInUse - 1)] = cConvoluted;

            //upper rigth
            c0 = pPixelsIn[colInUse - 1];
            c1 = pPixelsIn[colInUse - 2];
            c2 = pPixelsIn[stride + colInUse - 2];
            c3 = pPixelsIn[stride + colInUse - 1];

            // Upper-right corner: rows 0 and 1 at the last two used columns.
            cConvoluted = SeparatedAverage4AndNot8(c0, c1, c2, c3);

            pPixelsOut[colInUse - 1] = cConvoluted;

            //lower right
            c0 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 1];
            c1 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 2];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 2];

            // Lower-right corner: last two used rows and columns.
            cConvoluted = SeparatedAverage4AndNot8(c0, c1, c2, c3);

            pPixelsOut[stride * (rowsInUse - 1) + colInUse - 1] = cConvoluted;

            // The output's used extent is set from the input.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>
        /// Per-channel box average of packed colour pixels: each of the three low bytes is averaged
        /// over the clipped 3x3 window (9, 6 or 4 pixels), and the result's top byte is 0. Unlike
        /// AverageRawChannel, channels never bleed into each other through carries. The input
        /// stride indexes both buffers, and at least two used rows and columns are required.
        /// </summary>
        public unsafe static void AverageRawImage(Native.ExclusiveNativeBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer)
        {
            aInBuffer.Lock();
            aOutBuffer.Lock();

            IntPtr ptrInRaw = aInBuffer.MemoryPtr;
            IntPtr ptrOutRaw = aOutBuffer.MemoryPtr;

            int stride = aInBuffer.Width;
            int rowsInUse = aInBuffer.RowsInUse;
            int colInUse = aInBuffer.ColumnsInUse;

            int* pPixelsIn = (int*)ptrInRaw.ToPointer();
            int* pPixelsOut = (int*)ptrOutRaw.ToPointer();

            int p0, p1, p2, p3, p4, p5, p6, p7, p8, pConvoluted;
            int i, j;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                for (j = 1; j < colInUse - 1; j++)
                {
                    p0 = (pPixelsIn[stride * i + j]);

                    p1 = (pPixelsIn[stride * (i - 1) + j - 1]);
                    p2 = (pPixelsIn[stride * (i - 1) + j]);
                    p3 = (pPixelsIn[stride * (i - 1) + j + 1]);
                    p4 = (pPixelsIn[stride * i + j - 1]);
                    p5 = (pPixelsIn[stride * i + j + 1]);
                    p6 = (pPixelsIn[stride * (i + 1) + j - 1]);
                    p7 = (pPixelsIn[stride * (i + 1) + j]);
                    p8 = (pPixelsIn[stride * (i + 1) + j + 1]);

                    // p8 and p7 are passed in swapped positions, which has no effect on a sum.
                    pConvoluted = SeparatedAverage9(p0, p1, p2, p3, p4, p5, p6, p8, p7);
                    pPixelsOut[stride * i + j] = pConvoluted;
                }
            }

            //edges, first horizontal lines, top and bottom
            int g0, g1, g2, g3, g4, g5, gConvoluted;

            for (j = 1; j < colInUse - 1; j++)
            {
                g0 = pPixelsIn[j];
                g1 = pPixelsIn[j - 1];
                g2 = pPixelsIn[j + 1];
                g3 = pPixelsIn[stride + j - 1];
                g4 = pPixelsIn[stride + j];
                g5 = pPixelsIn[stride + j + 1];

                // Top-row pixels average their six in-image neighbours, themselves included.
                gConvoluted = SeparatedAverage6(g0, g1, g2, g3, g4, g5);
                pPixelsOut[j] = gConvoluted;
            }

            int f0, f1, f2, f3, f4, f5, fConvoluted;

            for (j = 1; j < colInUse - 1; j++)
            {
                f0 = pPixelsIn[stride * (rowsInUse - 1) + j];
                f1 = pPixelsIn[stride * (rowsInUse - 2) + j - 1];
                f2 = pPixelsIn[stride * (rowsInUse - 2) + j];
                f3 = pPixelsIn[stride * (rowsInUse - 2) + j + 1];
                f4 = pPixelsIn[stride * (rowsInUse - 1) + j - 1];
                f5 = pPixelsIn[stride * (rowsInUse - 1) + j + 1];

                // Bottom-row pixels use the last used row and the one above it.
                fConvoluted = SeparatedAverage6(f0, f1, f2, f3, f4, f5);
                pPixelsOut[stride * (rowsInUse - 1) + j] = fConvoluted;
            }

            //edges, then vertical lines, left and right
            int e0, e1, e2, e3, e4, e5, eConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                e0 = pPixelsIn[stride * i];
                e1 = pPixelsIn[stride * (i - 1)];
                e2 = pPixelsIn[stride * (i - 1) + 1];
                e3 = pPixelsIn[stride * i + 1];
                e4 = pPixelsIn[stride * (i + 1)];
                e5 = pPixelsIn[stride * (i + 1) + 1];

                // Left-column pixels use columns 0 and 1.
                eConvoluted = SeparatedAverage6(e0, e1, e2, e3, e4, e5);
                pPixelsOut[stride * i] = eConvoluted;
            }

            int dg0, dg1, dg2, dg3, dg4, dg5, dConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                dg0 = (pPixelsIn[stride * i + (colInUse - 1)]);
                dg1 = (pPixelsIn[stride * (i - 1) + colInUse - 2]);
                dg2 = (pPixelsIn[stride * (i - 1) + (colInUse - 1)]);
                dg3 = (pPixelsIn[stride * i + (colInUse - 2)]);
                dg4 = (pPixelsIn[stride * (i + 1) + (colInUse - 2)]);
                dg5 = (pPixelsIn[stride * (i + 1) + (colInUse - 1)]);

                // Right-column pixels use the last two used columns.
                dConvoluted = SeparatedAverage6(dg0, dg1, dg2, dg3, dg4, dg5);
                pPixelsOut[stride * i + (colInUse - 1)] = dConvoluted;
            }

            //corners
            int c0, c1, c2, c3, cConvoluted;

            //upper left
            c0 = pPixelsIn[0];
            c1 = pPixelsIn[1];
            c2 = pPixelsIn[stride];
            c3 = pPixelsIn[stride + 1];

            // Upper-left corner averages its 2x2 block.
            cConvoluted = SeparatedAverage4(c0, c1, c2, c3);
            pPixelsOut[0] = cConvoluted;

            //lower left
            c0 = pPixelsIn[stride * (rowsInUse - 1)];
            c1 = pPixelsIn[stride * (rowsInUse - 2)];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + 1];

            // Lower-left corner averages the last two used rows at columns 0 and 1.
            cConvoluted = SeparatedAverage4(c0, c1, c2, c3);
            pPixelsOut[stride * (rowsInUse - 1)] = cConvoluted;

            //upper rigth
            c0 = pPixelsIn[colInUse - 1];
            c1 = pPixelsIn[colInUse - 2];
            c2 = pPixelsIn[stride + colInUse - 2];
            c3 = pPixelsIn[stride + colInUse - 1];

            // Upper-right corner averages rows 0 and 1 at the last two used columns.
            cConvoluted = SeparatedAverage4(c0, c1, c2, c3);
            pPixelsOut[colInUse - 1] = cConvoluted;

            //lower right
            c0 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 1];
            c1 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 2];
            c2 = pPixelsIn[stride * (rowsInUse - 2) + colInUse - 1];
            c3 = pPixelsIn[stride * (rowsInUse - 1) + colInUse - 2];

            // Lower-right corner averages the last two used rows and columns.
            cConvoluted = SeparatedAverage4(c0, c1, c2, c3);
            pPixelsOut[stride * (rowsInUse - 1) + colInUse - 1] = cConvoluted;

            // The output's used extent is copied from the input.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;

            aInBuffer.Unlock();
            aOutBuffer.Unlock();
        }

        /// <summary>
        /// Per-channel box average read from a buffer whose rows wrap around: logical row r lives
        /// in physical row (r + TopLine) &amp; CircularRowsMask, and each row is read from column
        /// aRegX onward. Results are written to aOutBuffer in plain row order starting at row 0 and
        /// column 0, indexed with the input's stride. Windows are clipped at the logical border
        /// exactly as in AverageRawImage, with 9, 6 and 4 pixels.
        /// </summary>
        public unsafe static void AverageRawSnapshootImage(Native.ExclusiveNativeSnapshootBuffer aInBuffer, Native.ExclusiveNativeBuffer aOutBuffer, int aRegX)
        {
            ((Native.ExclusiveNativeBuffer)aInBuffer).Lock();
            aOutBuffer.Lock();

            IntPtr ptrInRaw = ((Native.ExclusiveNativeBuffer)aInBuffer).MemoryPtr;
            IntPtr ptrOutRaw = aOutBuffer.MemoryPtr;

            // Shifting Stride right by 2 divides it by 4, the size of a uint, and the result is
            // used as the element stride for both the input and output pointers.
            int stride = ((Native.ExclusiveNativeBuffer)aInBuffer).Stride >> 2;
            int rowsInUse = ((Native.ExclusiveNativeBuffer)aInBuffer).RowsInUse;
            int colInUse = ((Native.ExclusiveNativeBuffer)aInBuffer).ColumnsInUse;
            // Row numbers are wrapped with a bitwise AND rather than a modulo, so logical rows
            // reach the physical rows selected by the mask bits.
            int circularRowsMask = (int)((Native.ExclusiveNativeBuffer)aInBuffer).CircularRowsMask;
            // topLine is the offset added to every logical row before wrapping.
            int topLine = ((Native.ExclusiveNativeBuffer)aInBuffer).TopLine;

            uint* pPixelsIn = (uint*)ptrInRaw.ToPointer();
            uint* pPixelsOut = (uint*)ptrOutRaw.ToPointer();
            uint* pLine;

            int srow;
            int i, j;
            uint p0, p1, p2, p3, p4, p5, p6, p7, p8, pConvoluted;

            for (i = 1; i < rowsInUse - 1; i++)
            {
                // Wrap example: with mask 7 and topLine 6, logical row 3 maps to (3 + 6) & 7 = 1,
                // so it is read from physical row 1, offset by aRegX columns.
                srow = (stride * ((i + topLine) & circularRowsMask)) + aRegX;
                pLine = pPixelsIn + srow;
                // The rows above and below are wrapped separately, because after wrapping they
                // need not sit one stride away from the current row in memory.
                uint* pUp = pPixelsIn + (stride * ((i - 1 + topLine) & circularRowsMask)) + aRegX;
                uint* pDown = pPixelsIn + (stride * ((i + 1 + topLine) & circularRowsMask)) + aRegX;

                for (j = 1; j < colInUse - 1; j++)
                {
                    // Column offsets are relative to each row pointer, which already includes
                    // aRegX.
                    uint* pLine2 = pLine + j;
                    p0 = (*pLine2);
                    p1 = (*(pUp + j - 1));
                    p2 = (*(pUp + j));
                    p3 = (*(pUp + j + 1));
                    p4 = (*(pLine2 - 1));
                    p5 = (*(pLine2 + 1));
                    p6 = (*(pDown + j - 1));
                    p7 = (*(pDown + j));
                    p8 = (*(pDown + j + 1));

                    // p8 and p7 are passed swapped, which does not change the sum.
                    pConvoluted = SeparatedAverage9u(p0, p1, p2, p3, p4, p5, p6, p8, p7);
                    // The output index has neither topLine nor aRegX in it, so the result is
                    // unwrapped and unshifted.
                    pPixelsOut[stride * i + j] = pConvoluted;
                }
            }

            //edges, first horizontal lines, top
            srow = (stride * ((0 + topLine) & circularRowsMask)) + aRegX;
            pLine = pPixelsIn + srow;
            // pSecondLine, the wrapped logical row 1, is also used by the upper corners later, so
            // this section must run before them.
            uint* pSecondLine = pPixelsIn + (stride * ((1 + topLine) & circularRowsMask)) + aRegX;

            int j1;
            uint g0, g1, g2, g3, g4, g5, gConvoluted;
            for (j1 = 1; j1 < colInUse - 1; j1++)
            {
                uint* pLine2 = pLine + j1;
                g0 = (*pLine2);
                g1 = (*(pLine2 - 1));
                g2 = (*(pLine2 + 1));
                g3 = (*(pSecondLine + j1 - 1));
                g4 = (*(pSecondLine + j1));
                g5 = (*(pSecondLine + j1 + 1));

                // The top-row window is three pixels each from logical rows 0 and 1, averaged over
                // 6 per channel.
                gConvoluted = SeparatedAverage6u(g0, g1, g2, g3, g4, g5);

                pPixelsOut[j1] = gConvoluted;
            }

            //edges, bottom
            srow = (stride * ((rowsInUse - 1 + topLine) & circularRowsMask)) + aRegX;
            pLine = pPixelsIn + srow;
            // pSecondLastLine, the wrapped logical row rowsInUse - 2, is reused by the lower
            // corners.
            uint* pSecondLastLine = pPixelsIn + (stride * ((rowsInUse - 2 + topLine) & circularRowsMask)) + aRegX;

            int j2;
            uint f0, f1, f2, f3, f4, f5, fConvoluted;
            for (j2 = 1; j2 < colInUse - 1; j2++)
            {
                uint* pLine2 = pLine + j2;
                f0 = (*pLine2);
                f1 = (*(pSecondLastLine + j2 - 1));
                f2 = (*(pSecondLastLine + j2));
                f3 = (*(pSecondLastLine + j2 + 1));
                f4 = (*(pLine2 - 1));
                f5 = (*(pLine2 + 1));

                // The bottom row averages its own row and the wrapped row above it over 6 per
                // channel.
                fConvoluted = SeparatedAverage6u(f0, f1, f2, f3, f4, f5);

                pPixelsOut[stride * (rowsInUse - 1) + j2] = fConvoluted;
            }

            //edges, vertical lines, left
            int i1;
            uint e0, e1, e2, e3, e4, e5, eConvoluted;

            for (i1 = 1; i1 < rowsInUse - 1; i1++)
            {
                // Every row in the left-column pass recomputes its own wrapped pointers rather
                // than reusing the interior pass's.
                srow = (stride * ((i1 + topLine) & circularRowsMask)) + aRegX;
                pLine = pPixelsIn + srow;
                uint* pUp = pPixelsIn + (stride * ((i1 - 1 + topLine) & circularRowsMask)) + aRegX;
                uint* pDown = pPixelsIn + (stride * ((i1 + 1 + topLine) & circularRowsMask)) + aRegX;

                uint* pLine2 = pLine;
                e0 = (*pLine2);
                e1 = (*pUp);
                e2 = (*(pUp + 1));
                e3 = (*(pLine2 + 1));
                e4 = (*pDown);
                e5 = (*(pDown + 1));

                // The left window is columns 0 and 1 of the rows above, at and below.
                eConvoluted = SeparatedAverage6u(e0, e1, e2, e3, e4, e5);

                pPixelsOut[stride * i1] = eConvoluted;
            }

            //edges, vertical lines, right
            int i2;
            uint dg0, dg1, dg2, dg3, dg4, dg5, dConvoluted;

            for (i2 = 1; i2 < rowsInUse - 1; i2++)
            {
                srow = (stride * ((i2 + topLine) & circularRowsMask)) + aRegX;
                pLine = pPixelsIn + srow;
                uint* pUp = pPixelsIn + (stride * ((i2 - 1 + topLine) & circularRowsMask)) + aRegX;
                uint* pDown = pPixelsIn + (stride * ((i2 + 1 + topLine) & circularRowsMask)) + aRegX;

                // The right column starts at offset colInUse - 1 from the row pointer, which
                // already includes aRegX.
                uint* pLine2 = pLine + (colInUse - 1);
                dg0 = (*pLine2);
                dg1 = (*(pUp + colInUse - 2));
                dg2 = (*(pUp + colInUse - 1));
                dg3 = (*(pLine2 - 1));
                dg4 = (*(pDown + colInUse - 2));
                dg5 = (*(pDown + colInUse - 1));

                // The right window is the last two used columns of three wrapped rows.
                dConvoluted = SeparatedAverage6u(dg0, dg1, dg2, dg3, dg4, dg5);

                pPixelsOut[stride * i2 + (colInUse - 1)] = dConvoluted;
            }

            //corners
            //upper left
            srow = (stride * ((0 + topLine) & circularRowsMask)) + aRegX;
            pLine = pPixelsIn + srow;

            uint c0, c1, c2, c3, cConvoluted;
            // The upper-left block pairs logical row 0 with the pSecondLine pointer left over from
            // the top-edge section.
            uint* pLine2_a = pLine;
            c0 = (*pLine2_a);
            c1 = (*(pLine2_a + 1));
            c2 = (*pSecondLine);
            c3 = (*(pSecondLine + 1));

            // The corner averages its four pixels per channel.
            cConvoluted = SeparatedAverage4u(c0, c1, c2, c3);

            pPixelsOut[0] = cConvoluted;

            //lower left
            srow = (stride * ((rowsInUse - 1 + topLine) & circularRowsMask)) + aRegX;
            pLine = pPixelsIn + srow;

            uint l0, l1, l2, l3, lConvoluted;
            // The lower-left block pairs the last logical row with pSecondLastLine from the
            // bottom-edge section.
            uint* pLine2_b = pLine;
            l0 = (*pLine2_b);
            l1 = (*pSecondLastLine);
            l2 = (*(pSecondLastLine + 1));
            l3 = (*(pLine2_b + 1));

            lConvoluted = SeparatedAverage4u(l0, l1, l2, l3);

            pPixelsOut[stride * (rowsInUse - 1)] = lConvoluted;

            //upper rigth
            srow = (stride * ((0 + topLine) & circularRowsMask)) + aRegX;
            pLine = pPixelsIn + srow;

            uint r0, r1, r2, r3, rConvoluted;
            // The upper-right block takes the last two used columns of logical rows 0 and 1.
            uint* pLine2_c = pLine + (colInUse - 1);
            r0 = (*pLine2_c);
            r1 = (*(pLine2_c - 1));
            r2 = (*(pSecondLine + colInUse - 2));
            r3 = (*(pSecondLine + colInUse - 1));

            rConvoluted = SeparatedAverage4u(r0, r1, r2, r3);

            pPixelsOut[colInUse - 1] = rConvoluted;

            //lower right
            srow = (stride * ((rowsInUse - 1 + topLine) & circularRowsMask)) + aRegX;
            pLine = pPixelsIn + srow;

            uint s0, s1, s2, s3, sConvoluted;
            // The lower-right block takes the last two used columns of the last two logical rows.
            uint* pLine2_d = pLine + (colInUse - 1);
            s0 = (*pLine2_d);
            s1 = (*(pSecondLastLine + colInUse - 2));
            s2 = (*(pSecondLastLine + colInUse - 1));
            s3 = (*(pLine2_d - 1));

            sConvoluted = SeparatedAverage4u(s0, s1, s2, s3);

            pPixelsOut[stride * (rowsInUse - 1) + colInUse - 1] = sConvoluted;

            // The output gets the input's used rows and columns; TopLine and the wrap mask are not
            // carried over, because the output is already in plain order.
            aOutBuffer.RowsInUse = ((Native.ExclusiveNativeBuffer)aInBuffer).RowsInUse;
            aOutBuffer.ColumnsInUse = ((Native.ExclusiveNativeBuffer)aInBuffer).ColumnsInUse;
            ((Native.ExclusiveNativeBuffer)aInBuffer).Unlock();
            aOutBuffer.Unlock();
        }
        #endregion
        #endregion

        #region init methods
        /// <summary>
        /// Returns a new buffer from aInBuffer.CloneEmpty holding the whole-int 3x3 box average of
        /// aInBuffer, computed by AverageRawChannel with clipped windows at the border.
        /// </summary>
        public static Native.ExclusiveNativeBuffer InterpolateRawChannel(Native.ExclusiveNativeBuffer aInBuffer)
        {
            Native.ExclusiveNativeBuffer result = aInBuffer.CloneEmpty();
            AverageRawChannel(aInBuffer, result);

            return result;
        }
        #endregion
    }
}
