/*
 * Finds, in an image, the column band and the row band of a fixed width where local gray-level
 * variation is strongest, and either draws them on a bitmap or returns their start positions. The
 * scoring pipelines first prepare a gray image, using dilation or a shrink step through the
 * ImageErosionDilation or TubeSpeedAlgorithms routines. They then score every pixel inside a
 * margin by log-scaled differences from its 3x3 neighbours, adding each score to a per-column
 * total and a per-row total. A sliding-window search picks the band with the largest total; the
 * variants with pad arguments search from both ends and average the two results when they overlap,
 * either in DrawAreas or directly in the double-precision methods. Bitmaps and native buffers are
 * locked while their memory is read through pointers, and the class keeps no state between calls
 * beyond its constants.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using ImageErosionDilation;

namespace nqEdgeDetect
{
    /// <summary>
    /// All members are static, so each method can be called on its own; every per-call array or
    /// native buffer is created inside the call, or passed in and cleared by it.
    /// </summary>
    public class nqEdgeMath
    {
        /// <summary>
        /// Subtracted from the whole-number base-2 logarithm when the lookup tables are built, so
        /// small values collapse to zero; with 2, a value of 5 maps to 0 and 255 (floor log2 = 7)
        /// maps to 5. The shrink-based variants subtract one less.
        /// </summary>
        private const int logCrop = 2;
        /// <summary>
        /// Border margin, in pixels, that the Bitmap-based variants skip on every side; it must be
        /// at least 1 because the 3x3 neighbourhood reads one row and one column beyond the centre
        /// pixel.
        /// </summary>
        private const int logCropShrink = 1;
        private const double logCropShrink_double = 1.0;
        /// <summary>
        /// Passed unchanged as the last argument of fastDilationSignedByte in the two
        /// dilation-based native pipelines.
        /// </summary>
        private const int connectivityDilate = 24;
        /// <summary>
        /// Produces a new bitmap the same size as the original in which each of R, G and B is
        /// replaced by a third of R+G+B, using a GDI+ colour matrix applied during DrawImage; alpha
        /// passes through the fourth row unchanged. The target comes from the default Bitmap
        /// constructor, so it is 32 bits per pixel ARGB, which the byte-pointer loops rely on when
        /// they step four bytes per pixel. Example: (R,G,B) = (30, 60, 90) becomes about (60, 60,
        /// 60).
        /// </summary>
        public static System.Drawing.Bitmap MakeGrayscale3(System.Drawing.Bitmap original)
        {
            //create a blank bitmap the same size as original
            System.Drawing.Bitmap newBitmap = new System.Drawing.Bitmap(original.Width, original.Height);

            //get a graphics object from the new image
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newBitmap);

            //create the grayscale ColorMatrix
            System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix(
               new float[][] 
      {
         new float[] {.33333F, .33333F, .33333F, 0, 0},
         new float[] {.33333F, .33333F, .33333F, 0, 0},
         new float[] {.33333F, .33333F, .33333F, 0, 0},
         new float[] {0, 0, 0, 1, 0},
         new float[] {0, 0, 0, 0, 1}
      });

            //create some image attributes
            System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();

            // Each row of a ColorMatrix gives one input channel's contribution to every output
            // channel; with all three colour rows at one third, every output colour channel
            // receives the same mean, so R, G and B end up equal and any one of them can later be
            // read as the gray level.
            attributes.SetColorMatrix(colorMatrix);

            // The destination and source rectangles have the same size, so pixels map one to one
            // with no scaling.
            g.DrawImage(original, new System.Drawing.Rectangle(0, 0, original.Width, original.Height),
               0, 0, original.Width, original.Height, System.Drawing.GraphicsUnit.Pixel, attributes);

            //dispose the Graphics object
            g.Dispose();
            return newBitmap;

        }
        /// <summary>
        /// Redraws the image into a new Format32bppRgb bitmap so that native buffer creation
        /// downstream receives a four-bytes-per-pixel layout whatever the input format; the empty
        /// ImageAttributes applies no colour change.
        /// </summary>
        public static System.Drawing.Bitmap Make32Bpp(System.Drawing.Bitmap original)
        {
            System.Drawing.Bitmap bmp32 = new System.Drawing.Bitmap (original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp32);
             System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();
             g.DrawImage(original, new System.Drawing.Rectangle(0, 0, original.Width, original.Height),
                0, 0, original.Width, original.Height, System.Drawing.GraphicsUnit.Pixel, attributes);

            //dispose the Graphics object
            g.Dispose();
            return bmp32;

        }
        /// <summary>
        /// Copies a 32-bit image pixel by pixel while OR-ing each pixel with 0xffff00ff. In the
        /// little-endian BGRA layout a pixel read as UInt32 is 0xAARRGGBB, so alpha, red and blue
        /// are forced to 255 and only the green byte keeps its source value; e.g. 0xff404040
        /// becomes 0xffff40ff. The source must use four bytes per pixel because each pixel is read
        /// as one UInt32.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale1(System.Drawing.Bitmap original)
        {

            System.Drawing.Imaging.BitmapData bitmapData1;
            System.Drawing.Imaging.BitmapData bitmapData2;
            System.Drawing.Rectangle rect;
            System.Drawing.Bitmap result;

            rect = new System.Drawing.Rectangle(0, 0, original.Width, original.Height);

            result = new System.Drawing.Bitmap(original.Width, original.Height);
            // The destination is locked write-only because its old contents are never read; both
            // locks are released before the result is returned.
            bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, result.PixelFormat);

            bitmapData2 = original.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, original.PixelFormat);
            for (int y = 0; y < original.Height; ++y)
            {
                // Rows are located through Stride rather than Width*4 because GDI+ may pad each
                // scan line.
                UInt32* srcRow = (UInt32*)(bitmapData2.Scan0 + bitmapData2.Stride * y);
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);

                for (int x = 0; x < original.Width; ++x)
                {
                    *dstRow = *srcRow|0xffff00ff;
                    ++dstRow;
                    ++srcRow;
                }
            }
            original.UnlockBits(bitmapData2);
            result.UnlockBits(bitmapData1);
            return result;
        }
        /// <summary>
        /// Dilates the input with ImageErosionDilation (size 3, all three channels), converts it to
        /// gray, scores every interior pixel by how strongly it differs from its eight neighbours
        /// on a log scale, and finds the 256-pixel-wide column band and 256-pixel-tall row band
        /// with the highest total score. It draws those bands on aOriginal and returns that same
        /// object, so the caller's bitmap is modified. duration_ms covers the span from before the
        /// dilation to the end of the window search, but not the drawing.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale2(System.Drawing.Bitmap aOriginal, out double duration_ms)
        {
            long t_begin = Stopwatch.GetTimestamp();
            // The morphology filter runs on the colour input and MakeGrayscale3 on its output, so
            // the scan below sees the gray mean of the filtered channels.
            System.Drawing.Bitmap original = MakeGrayscale3(ImageErosionDilation.ExtBitmap.DilateAndErodeFilter(aOriginal, 3, ImageErosionDilation.ExtBitmap.MorphologyType.Dilation, true, true, true));
            System.Drawing.Imaging.BitmapData bitmapData1;
            System.Drawing.Imaging.BitmapData bitmapData2;
            System.Drawing.Rectangle rect;
            System.Drawing.Bitmap result;

            rect = new System.Drawing.Rectangle(0, 0, original.Width, original.Height);
            result = new System.Drawing.Bitmap(original.Width, original.Height);

            bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);

            bitmapData2 = original.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, original.PixelFormat);
            // logs[d] = floor(log2 d) - logCrop, clamped to 0, with logs[0] left at 0 by the array
            // default. It is indexed by the absolute difference of two byte values, so every index
            // falls in 0..255. Example: difference 100 gives floor(6.64) - 2 = 4, difference 5
            // gives 0, and difference 255 gives 5, so one pixel's coefficient is at most 8 * 5 =
            // 40.
            int[] logs = new int[256];
            for (int i = 1; i < 256; ++i)
            {
                logs[i] = (int)(Math.Log(i) / Math.Log(2)) - logCrop;
                if (logs[i] < 0) logs[i] = 0;
            }
            // Indexed by x - minX and y - minY, so entry 0 belongs to the first column or row
            // inside the margin; each array has one slot per full image column or row, and its
            // last two slots stay zero.
            int[] sumsByX = new int[original.Width]; //Массив сумм по X-координате
            int[] sumsByY = new int[original.Height];//Массив сумм по Y-координате
            int min = Int32.MaxValue; //Минимальное значение коэффициента разброса
            int logCropShrink_ = logCropShrink;
            // minX and minY are the first scanned coordinates, and maxX and maxY are the number of
            // columns or rows left out at the far edge; with a margin of 1, a 400-pixel-wide image
            // is scanned for x = 1..398.
            int minX = logCropShrink_, minY = logCropShrink_;
            int maxX = logCropShrink_, maxY = logCropShrink_;
            for (int y = minY; y < original.Height - maxY; ++y)
            {
                // Points at byte 2 of pixel x = 1. In the 32bpp BGRA layout byte 2 is red, which
                // after the grayscale step equals green and blue, and the extra 4 bytes skip pixel
                // 0 because the scan starts at minX = 1.
                byte* srcRow = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * y) + (2 /*байта на оттенки серого*/ + 4 /*байта пропустить чтобы попасть в центральный пиксел*/);
                byte* srcRowMinus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y - 1)) + (2 + 4);
                byte* srcRowPlus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y + 1)) + (2 + 4);
                // Nine pointers track the 3x3 neighbourhood: O, M and P are the current, previous
                // and next rows, and the MinusN and PlusN forms are the pixels one step (4 bytes)
                // to the left and right. All nine advance together at the end of each x step, so
                // they stay aligned on the same column.
                byte* srcRowO = srcRow, srcRowOMinusN = srcRow - 4, srcRowOPlusN = srcRow + 4;
                byte* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 4, srcRowMPlusN = srcRowMinus + 4;
                byte* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 4, srcRowPPlusN = srcRowPlus + 4;
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);
                for (int x = minX; x < original.Width - maxX; ++x)
                {
                    // cr is the centre pixel's gray value, and all eight neighbour values are
                    // compared against it.
                    byte cr = (byte)(*srcRowO);

                    // Each term is the log class of the absolute gray difference between the
                    // centre and one neighbour; a flat area gives 0 for all eight, and small
                    // differences such as 5 add nothing.
                    int a = logs[Math.Abs((byte)(*srcRowOMinusN) - cr)];
                    int b = logs[Math.Abs((byte)(*srcRowOPlusN) - cr)];
                    int c = logs[Math.Abs((byte)(*srcRowM) - cr)];
                    int d = logs[Math.Abs((byte)(*srcRowMMinusN) - cr)];
                    int e = logs[Math.Abs((byte)(*srcRowMPlusN) - cr)];
                    int f = logs[Math.Abs((byte)(*srcRowP) - cr)];
                    int g = logs[Math.Abs((byte)(*srcRowPMinusN) - cr)];
                    int h = logs[Math.Abs((byte)(*srcRowPPlusN) - cr)];

                    // With logCrop 2, coef ranges from 0 to 40, and a pixel in a uniform area
                    // scores 0.
                    int coef = 
                         a+
                         b+
                         c+
                         d+
                         e+
                         f+
                         g+
                         h;
                    if (min > coef) min = coef;
                    // The same coefficient is added to its column total and to its row total, so
                    // sumsByX[k] ends up as the sum of scores down column k + minX, and sumsByY[k]
                    // as the sum across row k + minY.
                    sumsByX[x - minX] += coef;
                    sumsByY[y - minY] += coef;
                    
                    *dstRow = (UInt32)((coef*100) << 8 | 0xff000000);
                    // dstRow advances one 32-bit pixel per x, in step with the source pointers.
                    // The value just written places coef*100 from the green byte upward with alpha
                    // 255: coef 2 gives green 200, while coef 3 gives 300 = 0x12C, which is green
                    // 0x2C and red 1.
                    ++dstRow;
                    // Advancing by 4 moves each byte pointer to the same channel of the next
                    // pixel.
                    srcRowO += 4; srcRowOMinusN += 4; srcRowM += 4; srcRowMMinusN += 4; srcRowP += 4; srcRowPMinusN += 4;
                    srcRowOPlusN += 4; srcRowMPlusN += 4; srcRowPPlusN += 4;
                }
            }
            original.UnlockBits(bitmapData2);
            result.UnlockBits(bitmapData1);
            // findMaxWindow returns a start index relative to the scanned range, so minX is added
            // back to get an image column. The search needs more than 258 columns here (and more
            // than 258 rows for the y call); otherwise the window array inside findMaxWindow has
            // no room.
            int max_x_idx = findMaxWindow(sumsByX, 256, aOriginal.Width, minX, maxX) + minX;
            int max_y_idx = findMaxWindow(sumsByY, 256, aOriginal.Height, minY, maxY) + minY;
            long t_end = Stopwatch.GetTimestamp();

            // Converts Stopwatch ticks to milliseconds; e.g. 3,000,000 ticks at a frequency of
            // 10,000,000 gives 300 ms.
            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;

            // bmp and aOriginal are the same object, so the lines are drawn into the caller's
            // bitmap. Red lines mark the left and right edges of the chosen column band and lime
            // lines the top and bottom of the row band; bitmapData1's Width and Height serve only
            // as the image size.
            Bitmap bmp = aOriginal;
            Graphics graphics = Graphics.FromImage(aOriginal);
            graphics.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, bitmapData1.Height);
            graphics.DrawLine(Pens.Red, max_x_idx + 256, 0, max_x_idx + 256, bitmapData1.Height);

            graphics.DrawLine(Pens.Lime, 0, max_y_idx, bitmapData1.Width, max_y_idx);
            graphics.DrawLine(Pens.Lime, 0, max_y_idx + 256, bitmapData1.Width, max_y_idx + 256);
            graphics.Dispose();
            return bmp;
        }
        /// <summary>
        /// Uses the same scoring and band search as MakeLogFromGrayscale2, but the preprocessing
        /// runs through Native buffers and TubeSpeedAlgorithms routines. The 32bpp copy is split
        /// into three per-channel buffers, each channel is dilated with connectivityDilate, and the
        /// three are recombined into a bitmap before MakeGrayscale3. The bands are drawn on that
        /// processed gray image, which is returned, so aOriginal is not drawn on. Timing starts
        /// after the native buffers are allocated.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale2SSE(System.Drawing.Bitmap aOriginal, out double duration_ms)
        {
            Native.ExclusiveNativeBuffer inputBuf = Native.ExclusiveNativeBuffer.CreateFromBitmap(Make32Bpp(aOriginal));
            Native.ExclusiveNativeBufferRGBTuple channedlBuffersOriginal = new Native.ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);

            Native.ExclusiveNativeBufferRGBTuple morphBuffers = new Native.ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
            long t_begin = Stopwatch.GetTimestamp();
            // Here the split writes into morphBuffers and the dilation reads from them into
            // channedlBuffersOriginal, so channedlBuffersOriginal holds the dilated channels used
            // to build the gray image.
            TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToBGRSignedByte(inputBuf, morphBuffers);
            int dilate = connectivityDilate;
            TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(morphBuffers.R, channedlBuffersOriginal.R, dilate);
            TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(morphBuffers.G, channedlBuffersOriginal.G, dilate);
            TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(morphBuffers.B, channedlBuffersOriginal.B, dilate);

            // The bitmap is sized from the R buffer's ColumnsInUse and RowsInUse, and the final
            // argument 1 is labelled as grayscale mode. MakeGrayscale3 then gives R, G and B the
            // same value, which the byte-2 reads below rely on.
            System.Drawing.Bitmap original = MakeGrayscale3 (Native.ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsSignedByte(channedlBuffersOriginal.R.ColumnsInUse, channedlBuffersOriginal.R.RowsInUse, 
                                        0, channedlBuffersOriginal.R, channedlBuffersOriginal.G, channedlBuffersOriginal.B, 1 /*Grayscale*/));
            System.Drawing.Imaging.BitmapData bitmapData1;
            System.Drawing.Imaging.BitmapData bitmapData2;
            System.Drawing.Rectangle rect;
            System.Drawing.Bitmap result;

            rect = new System.Drawing.Rectangle(0, 0, original.Width, original.Height);
            result = new System.Drawing.Bitmap(original.Width, original.Height);

            bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);

            bitmapData2 = original.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, original.PixelFormat);
            int[] logs = new int[256];
            for (int i = 1; i < 256; ++i)
            {
                logs[i] = (int)(Math.Log(i) / Math.Log(2)) - logCrop;
                if (logs[i] < 0) logs[i] = 0;
            }
            int[] sumsByX = new int[original.Width]; //Массив сумм по X-координате
            int[] sumsByY = new int[original.Height];//Массив сумм по Y-координате
            int min = Int32.MaxValue; //Минимальное значение коэффициента разброса
            int logCropShrink_ = logCropShrink;
            int minX = logCropShrink_, minY = logCropShrink_;
            int maxX = logCropShrink_, maxY = logCropShrink_;
            // The scan below matches MakeLogFromGrayscale2: byte 2 of each BGRA pixel is read as
            // gray, four-byte steps move between pixels, and the one-pixel margin keeps the y - 1,
            // y + 1, x - 1 and x + 1 reads inside the image.
            for (int y = minY; y < original.Height - maxY; ++y)
            {
                byte* srcRow = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * y) + (2 /*байта на оттенки серого*/ + 4 /*байта пропустить чтобы попасть в центральный пиксел*/);
                byte* srcRowMinus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y - 1)) + (2 + 4);
                byte* srcRowPlus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y + 1)) + (2 + 4);
                byte* srcRowO = srcRow, srcRowOMinusN = srcRow - 4, srcRowOPlusN = srcRow + 4;
                byte* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 4, srcRowMPlusN = srcRowMinus + 4;
                byte* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 4, srcRowPPlusN = srcRowPlus + 4;
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);
                for (int x = minX; x < original.Width - maxX; ++x)
                {
                    byte cr = (byte)(*srcRowO);

                    int a = logs[Math.Abs((byte)(*srcRowOMinusN) - cr)];
                    int b = logs[Math.Abs((byte)(*srcRowOPlusN) - cr)];
                    int c = logs[Math.Abs((byte)(*srcRowM) - cr)];
                    int d = logs[Math.Abs((byte)(*srcRowMMinusN) - cr)];
                    int e = logs[Math.Abs((byte)(*srcRowMPlusN) - cr)];
                    int f = logs[Math.Abs((byte)(*srcRowP) - cr)];
                    int g = logs[Math.Abs((byte)(*srcRowPMinusN) - cr)];
                    int h = logs[Math.Abs((byte)(*srcRowPPlusN) - cr)];

                    int coef = 
                         a+
                         b+
                         c+
                         d+
                         e+
                         f+
                         g+
                         h;
                    if (min > coef) min = coef;
                    sumsByX[x - minX] += coef;
                    sumsByY[y - minY] += coef;
                    
                    *dstRow = (UInt32)((coef*100) << 8 | 0xff000000);
                    ++dstRow;
                    srcRowO += 4; srcRowOMinusN += 4; srcRowM += 4; srcRowMMinusN += 4; srcRowP += 4; srcRowPMinusN += 4;
                    srcRowOPlusN += 4; srcRowMPlusN += 4; srcRowPPlusN += 4;
                }
            }
            original.UnlockBits(bitmapData2);
            result.UnlockBits(bitmapData1);
            // The window search and drawing use the same 256-pixel band as the Bitmap variants;
            // here the lines land on the returned gray image.
            int max_x_idx = findMaxWindow(sumsByX, 256, aOriginal.Width, minX, maxX) + minX;
            int max_y_idx = findMaxWindow(sumsByY, 256, aOriginal.Height, minY, maxY) + minY;
            long t_end = Stopwatch.GetTimestamp();

            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;

            Bitmap bmp = original;
            Graphics graphics = Graphics.FromImage(original);
            graphics.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, bitmapData1.Height);
            graphics.DrawLine(Pens.Red, max_x_idx + 256, 0, max_x_idx + 256, bitmapData1.Height);

            graphics.DrawLine(Pens.Lime, 0, max_y_idx, bitmapData1.Width, max_y_idx);
            graphics.DrawLine(Pens.Lime, 0, max_y_idx + 256, bitmapData1.Width, max_y_idx + 256);
            graphics.Dispose();
            return bmp;
        }
        /// <summary>
        /// Integer pipeline with caller-set margins. It splits the 32bpp copy into channels,
        /// dilates each one into morphBuffers, merges them into a buffer holding one 32-bit gray
        /// value per pixel, and scores each pixel inside the margins against its eight neighbours.
        /// Column totals go to ysums and row totals to xsums, both returned. The 256-pixel band is
        /// searched from both ends, and DrawAreas marks both results on a bitmap rebuilt from the
        /// gray buffer, which is returned. Each pad must be at least 1.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale2SSE_LogOfDiffOfDilate(System.Drawing.Bitmap aOriginal, 
            int pad_left, int pad_right, int pad_top, int pad_bottom,
            out double duration_ms, out int[] ysums, out int[] xsums)
        {
            Native.ExclusiveNativeBuffer inputBuf = Native.ExclusiveNativeBuffer.CreateFromBitmap(Make32Bpp(aOriginal));
            Native.ExclusiveNativeBufferRGBTuple channedlBuffersOriginal = new Native.ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);

            Native.ExclusiveNativeBufferRGBTuple morphBuffers = new Native.ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
            Native.ExclusiveNativeBuffer grayBuffer = new Native.ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height,false);
            Native.ExclusiveNativeBuffer grayBufferMorph = new Native.ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height,false);
            int[] logs = new int[256];
            for (int i = 1; i < 256; ++i)
            {
                logs[i] = (int)(Math.Log(i) / Math.Log(2)) - logCrop;
                if (logs[i] < 0) logs[i] = 0;
            }
            int width = aOriginal.Width;
            int height = aOriginal.Height;

            // Despite the names, ysums has one entry per scanned column (indexed by x - pad_left)
            // and xsums one per scanned row (indexed by y - pad_top); e.g. width 640 with pads 8
            // and 8 gives 624 column entries.
            ysums = new int[width - pad_left - pad_right]; //Массив сумм по X-координате
            xsums = new int[height - pad_top - pad_bottom];//Массив сумм по Y-координате

            Native.ExclusiveNativeBuffer outputBuf = new Native.ExclusiveNativeBuffer(0, width, height, false);
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
            System.Drawing.Bitmap result = new System.Drawing.Bitmap(width, height);

            System.Drawing.Imaging.BitmapData bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);
            // Timing starts here, after the buffers and the result bitmap are prepared, and stops
            // after the window searches.
            long t_begin = Stopwatch.GetTimestamp();

            //Выделяем красный, зеленый и синий каналы
            TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToBGRSignedByte(inputBuf, channedlBuffersOriginal);
            
            int dilate = connectivityDilate;
            //Делаем дилейсь по каждому каналу
            TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(channedlBuffersOriginal.R, morphBuffers.R, dilate);
            TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(channedlBuffersOriginal.G, morphBuffers.G, dilate);
            TubeSpeedAlgorithms.nqAlgorithms.fastDilationSignedByte(channedlBuffersOriginal.B, morphBuffers.B, dilate);

            //объединяем в один буффер серого
            Native.ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(grayBufferMorph, 
                channedlBuffersOriginal.R.ColumnsInUse, channedlBuffersOriginal.R.RowsInUse,0,
                morphBuffers.R, morphBuffers.G, morphBuffers.B, 1 /*Grayscale*/);

            // MemoryPtr is read only between this Lock and the matching Unlock after the loop.
            grayBufferMorph.Lock();
            int min = Int32.MaxValue; //Минимальное значение коэффициента разброса
            // Scanned rows run from pad_top to Height - pad_bottom - 1; e.g. height 480 with pads
            // 4 and 4 gives rows 4..475, matching the 472 entries of xsums.
            for (int y = pad_top; y < grayBufferMorph.Height - pad_bottom; ++y)
            {
                // Each gray value occupies one UInt32, so adding pad_left to a UInt32 pointer
                // moves pad_left pixels, and the left and right neighbours are one element away.
                UInt32* srcRow = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y)) + pad_left;
                UInt32* srcRowMinus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y-1)) + pad_left;
                UInt32* srcRowPlus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y+1))+ pad_left;
                UInt32* srcRowO = srcRow, srcRowOMinusN = srcRow - 1, srcRowOPlusN = srcRow + 1;
                UInt32* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 1, srcRowMPlusN = srcRowMinus + 1;
                UInt32* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 1, srcRowPPlusN = srcRowPlus + 1;
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);
                for (int x = pad_left; x < grayBufferMorph.Width - pad_right; ++x)
                {
                    int cr = (int)(*srcRowO);
                    

                    // The difference of two gray values is taken as an int before the lookup; the
                    // logs table has 256 entries, so gray values must differ by less than 256.
                    int a = logs[Math.Abs((int)(*srcRowOMinusN) - cr)];
                    int b = logs[Math.Abs((int)(*srcRowOPlusN) - cr)];
                    int c = logs[Math.Abs((int)(*srcRowM) - cr)];
                    int d = logs[Math.Abs((int)(*srcRowMMinusN) - cr)];
                    int e = logs[Math.Abs((int)(*srcRowMPlusN) - cr)];
                    int f = logs[Math.Abs((int)(*srcRowP) - cr)];
                    int g = logs[Math.Abs((int)(*srcRowPMinusN) - cr)];
                    int h = logs[Math.Abs((int)(*srcRowPPlusN) - cr)];


                    int coef = 
                         a+
                         b+
                         c+
                         d+
                         e+
                         f+
                         g+
                         h;
                    if (min > coef) min = coef;
                    ysums[x - pad_left] += coef;
                    xsums[y - pad_top] += coef;
                    
                    ++srcRowO; ++srcRowOMinusN; ++srcRowM; ++srcRowMMinusN; ++srcRowP; ++srcRowPMinusN;
                    ++srcRowOPlusN; ++srcRowMPlusN; ++srcRowPPlusN;
                }
            }
            grayBufferMorph.Unlock();            
            // Forward search: finds the start of the highest-scoring 256-column band and moves it
            // back to image coordinates by adding pad_left. With ties, the strict comparison in
            // findMaxWindow keeps the earliest index, so this is the leftmost best band.
            int max_x_idx = findMaxWindow(ysums, 256, width, pad_left, pad_right) + pad_left;
            int max_x_idx2 = width -  findMaxWindow(ysums.Reverse().ToArray(), 256, width, pad_left, pad_right) - pad_right - 256;

            // The same pair of searches over the row totals gives the topmost and bottommost best
            // 256-row bands.
            int max_y_idx = findMaxWindow(xsums, 256, height, pad_top, pad_bottom) + pad_top;
            int max_y_idx2 = height - findMaxWindow(xsums.Reverse().ToArray(), 256, height, pad_top, pad_bottom) - pad_bottom - 256;

            long t_end = Stopwatch.GetTimestamp();

            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;
            
            result.UnlockBits(bitmapData1);
            // The returned image is rebuilt from the dilated gray buffer, not from aOriginal.
            Bitmap bmp = Native.ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsInt32(channedlBuffersOriginal.R.ColumnsInUse, channedlBuffersOriginal.R.RowsInUse,
                                        0, grayBufferMorph,  1 /*Grayscale*/);
            Graphics graphics = Graphics.FromImage(bmp);
            // DrawAreas receives both start columns and both start rows, and merges each pair into
            // one band when the second start lies inside the first band.
            DrawAreas(graphics, 256, width, height, max_x_idx, max_x_idx2, max_y_idx, max_y_idx2);

            graphics.Dispose();
            return bmp;
        }
        /// <summary>
        /// Variant of the previous method in which a shrink step (fastShrinkNof8 with arguments 1
        /// and 2) replaces dilation and the score is formed differently. Each gray value is first
        /// mapped to a log class, and the pixel's score is the sum of absolute differences between
        /// its class and each neighbour's class. Before drawing, it also compares the
        /// reversed-array search against findMaxWindowReverse.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink(System.Drawing.Bitmap aOriginal,
            int pad_left, int pad_right, int pad_top, int pad_bottom,
            out double duration_ms, out int[] ysums, out int[] xsums)        
        {
            Native.ExclusiveNativeBuffer inputBuf = Native.ExclusiveNativeBuffer.CreateFromBitmap(Make32Bpp(aOriginal));
            Native.ExclusiveNativeBufferRGBTuple channedlBuffersOriginal = new Native.ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);

            Native.ExclusiveNativeBufferRGBTuple morphBuffers = new Native.ExclusiveNativeBufferRGBTuple(0, aOriginal.Width, aOriginal.Height);
            Native.ExclusiveNativeBuffer grayBuffer = new Native.ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height,false);
            Native.ExclusiveNativeBuffer grayBufferMorph = new Native.ExclusiveNativeBuffer(0, aOriginal.Width, aOriginal.Height,false);
            int[] logs = new int[256];
            for (int i = 1; i < 256; ++i)
            {
                // With logCrop - 1 the table holds floor(log2 v) - 1, clamped at 0. It is indexed
                // by the gray value itself, so values must lie in 0..255. Example: v = 255 gives 6
                // and v = 100 gives 5.
                logs[i] = (int)(Math.Log(i) / Math.Log(2)) - (logCrop-1);
                if (logs[i] < 0) logs[i] = 0;
            }
            int width = aOriginal.Width;
            int height = aOriginal.Height;

            ysums = new int[width - pad_left - pad_right]; //Массив сумм по X-координате
            xsums = new int[height - pad_top - pad_bottom];//Массив сумм по Y-координате

            Native.ExclusiveNativeBuffer outputBuf = new Native.ExclusiveNativeBuffer(0, width, height, false);
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
            System.Drawing.Bitmap result = new System.Drawing.Bitmap(width, height);

            System.Drawing.Imaging.BitmapData bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);
            long t_begin = Stopwatch.GetTimestamp();

            //Выделяем красный, зеленый и синий каналы
            TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToBGRSignedByte(inputBuf, channedlBuffersOriginal);
            
            // Each channel is shrunk from channedlBuffersOriginal into the matching morphBuffers
            // channel, with outputBuf as the third argument shared by all three calls.
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(channedlBuffersOriginal.R, morphBuffers.R, outputBuf, 1, 2);
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(channedlBuffersOriginal.G, morphBuffers.G, outputBuf, 1, 2);
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(channedlBuffersOriginal.B, morphBuffers.B, outputBuf, 1, 2);

            //объединяем в один буффер серого
            Native.ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(grayBufferMorph, 
                channedlBuffersOriginal.R.ColumnsInUse, channedlBuffersOriginal.R.RowsInUse,0,
                morphBuffers.R, morphBuffers.G, morphBuffers.B, 1 /*Grayscale*/);

            grayBufferMorph.Lock();
            int min = Int32.MaxValue; //Минимальное значение коэффициента разброса
            for (int y = pad_top; y < grayBufferMorph.Height - pad_bottom; ++y)
            {
                UInt32* srcRow = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y)) + pad_left;
                UInt32* srcRowMinus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y-1)) + pad_left;
                UInt32* srcRowPlus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y+1))+ pad_left;
                UInt32* srcRowO = srcRow, srcRowOMinusN = srcRow - 1, srcRowOPlusN = srcRow + 1;
                UInt32* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 1, srcRowMPlusN = srcRowMinus + 1;
                UInt32* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 1, srcRowPPlusN = srcRowPlus + 1;
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);
                for (int x = pad_left; x < grayBufferMorph.Width - pad_right; ++x)
                {
                    int cr = (int)(*srcRowO);


                    // Here the logs of the two values are subtracted, not the log of their
                    // difference, so equal brightness ratios score alike. A centre of 100 (class
                    // 5) next to 20 (floor 4.32 - 1 = 3) adds 2, and 200 (class 6) next to 40
                    // (class 4) also adds 2.
                    int a = Math.Abs(logs[(int)(*srcRowOMinusN)] - logs[cr]);
                    int b = Math.Abs(logs[(int)(*srcRowOPlusN)] - logs[cr]);
                    int c = Math.Abs(logs[(int)(*srcRowM)] - logs[cr]);
                    int d = Math.Abs(logs[(int)(*srcRowMMinusN)] - logs[cr]);
                    int e = Math.Abs(logs[(int)(*srcRowMPlusN)] - logs[cr]);
                    int f = Math.Abs(logs[(int)(*srcRowP)] - logs[cr]);
                    int g = Math.Abs(logs[(int)(*srcRowPMinusN)] - logs[cr]);
                    int h = Math.Abs(logs[(int)(*srcRowPPlusN)] - logs[cr]);


                    int coef = 
                         a+
                         b+
                         c+
                         d+
                         e+
                         f+
                         g+
                         h;
                    if (min > coef) min = coef;
                    ysums[x - pad_left] += coef;
                    xsums[y - pad_top] += coef;
                    
                    ++srcRowO; ++srcRowOMinusN; ++srcRowM; ++srcRowMMinusN; ++srcRowP; ++srcRowPMinusN;
                    ++srcRowOPlusN; ++srcRowMPlusN; ++srcRowPPlusN;
                }
            }
            grayBufferMorph.Unlock();            
            int max_x_idx = findMaxWindow(ysums, 256, width, pad_left, pad_right) + pad_left;
            int max_x_idx2 = width -  findMaxWindow(ysums.Reverse().ToArray(), 256, width, pad_left, pad_right) - pad_right - 256;

            int max_x_idx2_rev = findMaxWindowReverse(ysums, 256, width, pad_left, pad_right);
            int max_x_idx2_new = width - max_x_idx2_rev + pad_right - pad_right - pad_right - 256;
            if (max_x_idx2 != max_x_idx2_new) throw new Exception("max_x_idx2 - max_x_idx2_rev");


            int max_y_idx = findMaxWindow(xsums, 256, height, pad_top, pad_bottom) + pad_top;
            int max_y_idx2 = height - findMaxWindow(xsums.Reverse().ToArray(), 256, height, pad_top, pad_bottom) - pad_bottom - 256;

            long t_end = Stopwatch.GetTimestamp();

            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;
            
            result.UnlockBits(bitmapData1);
            Bitmap bmp = Native.ExclusiveNativeBufferRGBTuple.CreateBitmapFromChannelsInt32(channedlBuffersOriginal.R.ColumnsInUse, channedlBuffersOriginal.R.RowsInUse,
                                        0, grayBufferMorph,  1 /*Grayscale*/);
            Graphics graphics = Graphics.FromImage(bmp);
            DrawAreas(graphics, 256, width, height, max_x_idx, max_x_idx2, max_y_idx, max_y_idx2);
            graphics.Dispose();
            return bmp;
        }
        /// <summary>
        /// Reusable-buffer, floating-point version for repeated calls. The caller supplies the
        /// 32bpp input buffer, the channel and morph buffers, a scratch buffer, the value lookup
        /// table, per-column and per-row weights and the total arrays, and sets the band size
        /// through window. Results come back only through max_x_idx and max_y_idx. On each axis,
        /// the band found from the left (or top) and the one found from the right (or bottom) are
        /// averaged when they overlap; otherwise the first one is kept.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(
                    Native.ExclusiveNativeBuffer aInputBuf,
                    Native.ExclusiveNativeBufferRGBTuple aMorphBufferrs,
                    Native.ExclusiveNativeBufferRGBTuple aChannelBufers,
                    Native.ExclusiveNativeBuffer aTempBuffer,
                int window, int pad_left, int pad_right, int pad_top, int pad_bottom,
             out double duration_ms, double[] ysums, double[] xsums, double[] lookup, double[] weight_x, double[] weight_y,
            out int max_x_idx, out int max_y_idx)
        {
            // width and height size the window searches, while the scan limits below use the
            // scratch buffer's own Width and Height.
            int width = aInputBuf.ColumnsInUse;
            int height = aInputBuf.RowsInUse;

            // The totals are accumulated with +=, so they are cleared first; otherwise totals from
            // the previous call would carry over.
            Array.Clear(ysums, 0, ysums.Length);
            Array.Clear(xsums, 0, xsums.Length);
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);

            long t_begin = Stopwatch.GetTimestamp();

            //Выделяем красный, зеленый и синий каналы
            TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToBGRSignedByte(aInputBuf, aChannelBufers);
            
            // aTempBuffer serves first as scratch for the three shrinks and then, below, as the
            // gray output, so all three shrinks must finish before the gray merge writes into it.
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aChannelBufers.R, aMorphBufferrs.R, aTempBuffer, 1, 2);
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aChannelBufers.G, aMorphBufferrs.G, aTempBuffer, 1, 2);
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aChannelBufers.B, aMorphBufferrs.B, aTempBuffer, 1, 2);

            // This is only an alias: grayBufferMorph and aTempBuffer are the same buffer.
            Native.ExclusiveNativeBuffer grayBufferMorph = aTempBuffer;

            //объединяем в один буффер серого
            Native.ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(grayBufferMorph, 
                aMorphBufferrs.R.ColumnsInUse, aMorphBufferrs.R.RowsInUse,0,
                aMorphBufferrs.R, aMorphBufferrs.G, aMorphBufferrs.B, 1 /*Grayscale*/);

            grayBufferMorph.Lock();
            double min = Double.MaxValue; //Минимальное значение коэффициента разброса
            for (int y = pad_top; y < grayBufferMorph.Height - pad_bottom; ++y)
            {
                UInt32* srcRow = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y)) + pad_left;
                UInt32* srcRowMinus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y-1)) + pad_left;
                UInt32* srcRowPlus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y+1))+ pad_left;
                UInt32* srcRowO = srcRow, srcRowOMinusN = srcRow - 1, srcRowOPlusN = srcRow + 1;
                UInt32* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 1, srcRowMPlusN = srcRowMinus + 1;
                UInt32* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 1, srcRowPPlusN = srcRowPlus + 1;
                for (int x = pad_left; x < grayBufferMorph.Width - pad_right; ++x)
                {
                    // lookup is indexed by the raw gray value, so it needs an entry for every
                    // value the gray buffer can hold. The score is the sum of eight absolute
                    // differences of looked-up values, as in the integer variant but without
                    // rounding to whole classes.
                    uint cx_0 = *srcRowO;
                    //Log(LEFT-CENTER)+8 направлений
                    double dtx0_0_0 = Math.Abs(lookup[*srcRowOMinusN] - lookup[cx_0]);
                    double dtx0_1_0 = Math.Abs(lookup[*srcRowOPlusN] - lookup[cx_0]);
                    double dtx1_0_0 = Math.Abs(lookup[*srcRowM] - lookup[cx_0]);
                    double dtx1_0_1 = Math.Abs(lookup[*srcRowMMinusN] - lookup[cx_0]);
                    double dtx1_1_0 = Math.Abs(lookup[*srcRowMPlusN] - lookup[cx_0]);
                    double dtx2_0_0 = Math.Abs(lookup[*srcRowP] - lookup[cx_0]);
                    double dtx2_0_1 = Math.Abs(lookup[*srcRowPMinusN] - lookup[cx_0]);
                    double dtx2_1_0 = Math.Abs(lookup[*srcRowPPlusN] - lookup[cx_0]);

                    // All eight directions contribute here, unlike the variant below, which uses
                    // six.
                    double coef = 
                         dtx0_0_0+
                         dtx0_1_0+
                         dtx1_0_0+
                         dtx1_0_1+
                         dtx1_1_0+
                         dtx2_0_0+
                         dtx2_0_1+
                         dtx2_1_0;
                    // The weights are indexed by full image coordinates, not by position inside
                    // the margins, so weight_x needs at least width - pad_right entries and
                    // weight_y at least height - pad_bottom. A weight of 0 removes a column or row
                    // from both totals; e.g. coef 4.0 with weights 0.5 and 0.25 contributes 0.5.
                    coef *= weight_x[x] * weight_y[y];

                    if (min > coef) min = coef;
                    ysums[x - pad_left] += coef;
                    xsums[y - pad_top] += coef;
                    
                    ++srcRowO; ++srcRowOMinusN; ++srcRowM; ++srcRowMMinusN; ++srcRowP; ++srcRowPMinusN;
                    ++srcRowOPlusN; ++srcRowMPlusN; ++srcRowPPlusN;
                }
            }

            grayBufferMorph.Unlock();            
            // Left edge, in image columns, of the best band found from the left.
            // findMaxWindow_double starts from double.MinValue, so a band is chosen even when
            // every total is negative.
            int max_x_idx1 = findMaxWindow_double(ysums, window, width, pad_left, pad_right) + pad_left;
            int max_x_idx2 = width -  findMaxWindowReverse_double(ysums, window, width, pad_left, pad_right) - pad_right - window;

            int max_y_idx1 = findMaxWindow_double (xsums, window, height, pad_top, pad_bottom) + pad_top;
            int max_y_idx2 = height - findMaxWindowReverse_double (xsums, window, height, pad_top, pad_bottom) - pad_bottom - window;

            long t_end = Stopwatch.GetTimestamp();

            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;
            // Merge rule: if the right-found start lies between the left-found start and that
            // start plus window, the bands overlap and the midpoint of their starts is used; e.g.
            // 100 and 180 with window 256 give 140. Otherwise the left-found start is kept
            // unchanged. Integer division truncates the midpoint.
            if (max_x_idx2 >= max_x_idx1 && max_x_idx2 <= max_x_idx1 + window) max_x_idx = (max_x_idx2 + max_x_idx1)/2;
            else max_x_idx = max_x_idx1;
            if (max_y_idx2 >= max_y_idx1 && max_y_idx2 <= max_y_idx1 + window) max_y_idx = (max_y_idx2 + max_y_idx1) / 2;
            else max_y_idx = max_y_idx1;

            // The return value is null; callers read max_x_idx and max_y_idx instead.
            return null;
        }
        /// <summary>
        /// Variant of the previous method that scores each pixel only against the six neighbours in
        /// the rows above and below. It keeps two per-pixel maps: the log-domain score in
        /// log_xy_delta and the sum of raw absolute differences in nrm_xy_delta. Pixels whose raw
        /// sum is below 20 percent of the largest raw sum have their log score zeroed, and only
        /// then are the weighted totals built and the bands searched with the same merge rule.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double_test(
                    Native.ExclusiveNativeBuffer aInputBuf,
                    Native.ExclusiveNativeBufferRGBTuple aMorphBufferrs,
                    Native.ExclusiveNativeBufferRGBTuple aChannelBufers,
                    Native.ExclusiveNativeBuffer aTempBuffer,
                int window, int pad_left, int pad_right, int pad_top, int pad_bottom,
             out double duration_ms, double[] ysums, double[] xsums, double[] lookup, double[] weight_x, double[] weight_y,
                     double[,] log_xy_delta,
                     double[,] nrm_xy_delta,
                     out int max_x_idx, out int max_y_idx)
        {
            int width = aInputBuf.ColumnsInUse;
            int height = aInputBuf.RowsInUse;

            // The per-pixel maps are cleared only when supplied, but the totals are always cleared
            // because they are accumulated with +=.
            if (log_xy_delta != null) Array.Clear(log_xy_delta, 0, log_xy_delta.Length);
            if (nrm_xy_delta != null) Array.Clear(nrm_xy_delta, 0, log_xy_delta.Length);
            Array.Clear(ysums, 0, ysums.Length);
            Array.Clear(xsums, 0, xsums.Length);
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);

            long t_begin = Stopwatch.GetTimestamp();

            //Выделяем красный, зеленый и синий каналы
            TubeSpeedAlgorithms.nqAlgorithms.fastBGRASplitToBGRSignedByte(aInputBuf, aChannelBufers);
            
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aChannelBufers.R, aMorphBufferrs.R, aTempBuffer, 1, 2);
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aChannelBufers.G, aMorphBufferrs.G, aTempBuffer, 1, 2);
            TubeSpeedAlgorithms.nqAlgorithms.fastShrinkNof8(aChannelBufers.B, aMorphBufferrs.B, aTempBuffer, 1, 2);

            // As in the previous method, aTempBuffer is the shrink scratch buffer first and the
            // gray output afterwards.
            Native.ExclusiveNativeBuffer grayBufferMorph = aTempBuffer;

            //объединяем в один буффер серого
            Native.ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(grayBufferMorph, 
                aMorphBufferrs.R.ColumnsInUse, aMorphBufferrs.R.RowsInUse,0,
                aMorphBufferrs.R, aMorphBufferrs.G, aMorphBufferrs.B, 1 /*Grayscale*/);

            grayBufferMorph.Lock();
            double min = Double.MaxValue; //Минимальное значение коэффициента разброса
            double min1 = Double.MaxValue; //Минимальное значение коэффициента разброса
            double max = Double.MinValue; //Максимальное значение коэффициента разброса
            double max1 = Double.MinValue; //Максимальное значение коэффициента разброса
            // The first pass fills both per-pixel maps and tracks the largest raw sum in max1. The
            // threshold depends on that maximum, so it cannot be applied until the whole scan is
            // done.
            for (int y = pad_top; y < grayBufferMorph.Height - pad_bottom; ++y)
            {
                UInt32* srcRow = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y)) + pad_left;
                UInt32* srcRowMinus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y-1)) + pad_left;
                UInt32* srcRowPlus = (UInt32*)((IntPtr)grayBufferMorph.MemoryPtr + grayBufferMorph.Stride * (y+1))+ pad_left;
                UInt32* srcRowO = srcRow, srcRowOMinusN = srcRow - 1, srcRowOPlusN = srcRow + 1;
                UInt32* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 1, srcRowMPlusN = srcRowMinus + 1;
                UInt32* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 1, srcRowPPlusN = srcRowPlus + 1;
                for (int x = pad_left; x < grayBufferMorph.Width - pad_right; ++x)
                {
                    uint cx_0 = *srcRowO;
                    // Same-row neighbours are not read; only the three pixels above and the three
                    // below are compared with the centre.
                    double dtx1_0_0 = Math.Abs(lookup[*srcRowM] - lookup[cx_0]);
                    double dtx1_0_1 = Math.Abs(lookup[*srcRowMMinusN] - lookup[cx_0]);
                    double dtx1_1_0 = Math.Abs(lookup[*srcRowMPlusN] - lookup[cx_0]);
                    double dtx2_0_0 = Math.Abs(lookup[*srcRowP] - lookup[cx_0]);
                    double dtx2_0_1 = Math.Abs(lookup[*srcRowPMinusN] - lookup[cx_0]);
                    double dtx2_1_0 = Math.Abs(lookup[*srcRowPPlusN] - lookup[cx_0]);

                    double coef = 
                         dtx1_0_0+
                         dtx1_0_1+
                         dtx1_1_0+
                         dtx2_0_0+
                         dtx2_0_1+
                         dtx2_1_0;


                    {
                        //norm
                        int d_2 = Math.Abs ((int)(*srcRowM) - (int)cx_0);
                        // The same six neighbours are compared on raw gray values, and coef1 is
                        // the unscaled contrast used only for the threshold; e.g. differences 10,
                        // 0, 20, 5, 0 and 15 sum to 50.
                        int d_3 = Math.Abs ((int)(*srcRowMMinusN) - (int)cx_0);
                        int d_4 = Math.Abs ((int)(*srcRowMPlusN) - (int)cx_0);
                        int d_5 = Math.Abs ((int)(*srcRowP) - (int)cx_0);
                        int d_6 = Math.Abs ((int)(*srcRowPMinusN) - (int)cx_0);
                        int d_7 = Math.Abs ((int)(*srcRowPPlusN) - (int)cx_0);

                        double coef1 = 
                            d_3+
                            d_2+
                            d_4+
                            d_6+
                            d_5+
                            d_7;
                        // Both maps are indexed [x, y] in full image coordinates, so each must be
                        // at least (width - pad_right) by (height - pad_bottom).
                        log_xy_delta[x, y]=coef;
                        nrm_xy_delta[x, y]=coef1;
                        if (min > coef) min = coef;
                        if (max < coef) max = coef;
                        if (min1 > coef1) min1 = coef1;
                        if (max1 < coef1) max1 = coef1;
                    }
                    ++srcRowO; ++srcRowOMinusN; ++srcRowM; ++srcRowMMinusN; ++srcRowP; ++srcRowPMinusN;
                    ++srcRowOPlusN; ++srcRowMPlusN; ++srcRowPPlusN;
                }
            }
            // Second pass: a pixel whose raw contrast is below 20 percent of the strongest raw
            // contrast has its log score set to 0. With max1 = 600 the cut-off is 120, so a pixel
            // with a raw sum of 90 is dropped even if its log score is high. Pixels outside the
            // margins are not touched.
            for (int y = pad_top; y < grayBufferMorph.Height - pad_bottom; ++y)
            {
                for (int x = pad_left; x < grayBufferMorph.Width - pad_right; ++x)
                {
                    if (nrm_xy_delta[x, y] < (max1*0.20)) 
                    {
                        log_xy_delta[x, y] = 0;
                    }
                }
            }
            // The third pass applies the column and row weights to the surviving log scores and
            // accumulates the totals as the previous method does in its single loop.
            for (int y = pad_top; y < grayBufferMorph.Height - pad_bottom; ++y)
            {
                for (int x = pad_left; x < grayBufferMorph.Width - pad_right; ++x)
                {
                    double coef = log_xy_delta[x, y];
                    coef *= weight_x[x] * weight_y[y];

                    ysums[x - pad_left] += coef;
                    xsums[y - pad_top] += coef;
                }
            }

            // Unlock comes only after all three passes; the last two passes read the managed 2D
            // arrays, not the buffer.
            grayBufferMorph.Unlock();            
            // The band search and merging use the same steps and formulas as the previous method.
            int max_x_idx1 = findMaxWindow_double(ysums, window, width, pad_left, pad_right) + pad_left;
            int max_x_idx2 = width -  findMaxWindowReverse_double(ysums, window, width, pad_left, pad_right) - pad_right - window;

            int max_y_idx1 = findMaxWindow_double (xsums, window, height, pad_top, pad_bottom) + pad_top;
            int max_y_idx2 = height - findMaxWindowReverse_double (xsums, window, height, pad_top, pad_bottom) - pad_bottom - window;

            long t_end = Stopwatch.GetTimestamp();

            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;

            // The merge rule is the same as in the previous method: average the two starts when
            // the right-found band starts inside the left-found one, otherwise keep the left-found
            // start.
            if (max_x_idx2 >= max_x_idx1 && max_x_idx2 <= max_x_idx1 + window) max_x_idx = (max_x_idx2 + max_x_idx1)/2;
            else max_x_idx = max_x_idx1;
            if (max_y_idx2 >= max_y_idx1 && max_y_idx2 <= max_y_idx1 + window) max_y_idx = (max_y_idx2 + max_y_idx1) / 2;
            else max_y_idx = max_y_idx1;

            return null;
        }

        /// <summary>
        /// Draws the chosen bands without any merging: red vertical lines at max_x_idx and
        /// max_x_idx + window, and lime horizontal lines at max_y_idx and max_y_idx + window, each
        /// spanning the full image.
        /// </summary>
        public static void DrawSimpleAreas(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_x_idx2, int max_y_idx, int max_y_idx2)
        {
            g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
            g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

            g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
            g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);
        }

        /// <summary>
        /// Older drawing rule in which max_x_idx2 and max_y_idx2 are taken as the far (right or
        /// bottom) edges of the second band, so its lines go at idx2 and idx2 - window. The two
        /// bands count as separate when the second ends before the first starts, or starts beyond
        /// the end of the first. Otherwise a brown merged band starts at the midpoint of the two
        /// start positions.
        /// </summary>
        public static void DrawAreas_old(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_x_idx2, int max_y_idx, int max_y_idx2)
        {
            Boolean xWide = false, yWide = false;

            // Example: window 256, max_x_idx 100 and max_x_idx2 500. Since 500 - 256 = 244 is not
            // beyond 356, the bands are merged and the brown band starts at (244 + 100) / 2 = 172.
            if (max_x_idx2 < max_x_idx || max_x_idx2 - window > max_x_idx + window)
            {

                g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
                g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

                g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
                g.DrawLine(Pens.Blue, max_x_idx2 - window, 0, max_x_idx2 - window, _Height);
            }
            else
            {

                g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
                g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

                g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
                g.DrawLine(Pens.Blue, max_x_idx2 - window, 0, max_x_idx2 - window, _Height);

                // The merged start is the midpoint between the first band's start and the second
                // band's start (idx2 - window).
                max_x_idx = (max_x_idx2 - window + max_x_idx) / 2;
                g.DrawLine(Pens.Brown, max_x_idx, 0, max_x_idx, _Height);
                g.DrawLine(Pens.Brown, max_x_idx + window, 0, max_x_idx + window, _Height);
                xWide = true;
            }

            if (max_y_idx2 < max_y_idx || max_y_idx2 - window > max_y_idx + window)
            {
                g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
                g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

                g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
                g.DrawLine(Pens.Yellow, 0, max_y_idx2 - window, _Width, max_y_idx2 - window);
            }
            else
            {
                g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
                g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

                g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
                g.DrawLine(Pens.Yellow, 0, max_y_idx2 - window, _Width, max_y_idx2 - window);

                max_y_idx = (max_y_idx2 - window + max_y_idx) / 2;
                g.DrawLine(Pens.Brown, 0, max_y_idx, _Width, max_y_idx);
                g.DrawLine(Pens.Brown, 0, max_y_idx + window, _Width, max_y_idx + window);
                yWide = true;
            }

            // The hatched square is filled only when both axes were merged; otherwise only the
            // lines are drawn.
            if (xWide & yWide)
            {
                System.Drawing.Drawing2D.HatchBrush brush = new System.Drawing.Drawing2D.HatchBrush(
                   System.Drawing.Drawing2D.HatchStyle.Plaid,
                   Color.FromArgb(128, Color.Red),
                   Color.FromArgb(128, Color.Blue));

                g.FillRectangle(brush, max_x_idx, max_y_idx, window, window);
            }
        }

        /// <summary>
        /// Drawing rule matching how the pad-argument pipelines compute max_x_idx2 and max_y_idx2
        /// as left or top edges. Red and blue mark the column bands found from the left and from
        /// the right; lime and yellow mark the row bands found from the top and from the bottom.
        /// When the second start lies within [first start, first start + window], the two are
        /// merged into a brown band starting at the midpoint. The double-precision methods use the
        /// same rule to pick their result.
        /// </summary>
        public static void DrawAreas(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_x_idx2, int max_y_idx, int max_y_idx2)
        {
            Boolean xWide = false, yWide = false;

            // Example: window 256, max_x_idx 100, max_x_idx2 180. Since 180 is within 100..356,
            // the brown band starts at 140 and ends at 396; with max_x_idx2 = 400 the bands stay
            // separate and no brown lines are drawn.
            if (max_x_idx2 < max_x_idx || max_x_idx2 > max_x_idx + window)
            {
                g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
                g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

                g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
                g.DrawLine(Pens.Blue, max_x_idx2 + window, 0, max_x_idx2 + window, _Height);
            }
            else
            {

                g.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, _Height);
                g.DrawLine(Pens.Red, max_x_idx + window, 0, max_x_idx + window, _Height);

                g.DrawLine(Pens.Blue, max_x_idx2, 0, max_x_idx2, _Height);
                g.DrawLine(Pens.Blue, max_x_idx2 + window, 0, max_x_idx2 + window, _Height);

                // max_x_idx is overwritten with the merged start so the hatched square below is
                // placed on the merged band.
                max_x_idx = (max_x_idx2 + max_x_idx) / 2; 
                g.DrawLine(Pens.Brown, max_x_idx, 0, max_x_idx, _Height);
                g.DrawLine(Pens.Brown, max_x_idx + window, 0, max_x_idx + window, _Height);
                xWide = true;
            }

            if (max_y_idx2 < max_y_idx || max_y_idx2 > max_y_idx + window)
            {
                g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
                g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

                g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
                g.DrawLine(Pens.Yellow, 0, max_y_idx2 + window, _Width, max_y_idx2 + window);
            }
            else
            {
                g.DrawLine(Pens.Lime, 0, max_y_idx, _Width, max_y_idx);
                g.DrawLine(Pens.Lime, 0, max_y_idx + window, _Width, max_y_idx + window);

                g.DrawLine(Pens.Yellow, 0, max_y_idx2, _Width, max_y_idx2);
                g.DrawLine(Pens.Yellow, 0, max_y_idx2 + window, _Width, max_y_idx2 + window);

                max_y_idx = (max_y_idx2 + max_y_idx) / 2;
                g.DrawLine(Pens.Brown, 0, max_y_idx, _Width, max_y_idx);
                g.DrawLine(Pens.Brown, 0, max_y_idx + window, _Width, max_y_idx + window);
                yWide = true;
            }

            // The semi-transparent plaid square covers the merged column band crossed with the
            // merged row band, window by window pixels at the two merged starts, and is drawn only
            // if both axes merged.
            if (xWide & yWide)
            {
                System.Drawing.Drawing2D.HatchBrush brush = new System.Drawing.Drawing2D.HatchBrush(
                   System.Drawing.Drawing2D.HatchStyle.Plaid,
                   Color.FromArgb(128, Color.Red),
                   Color.FromArgb(128, Color.Blue));

                g.FillRectangle(brush, max_x_idx, max_y_idx, window, window);
            }
        }
        /// <summary>
        /// Marks a single window-by-window square at the given start column and row, with no
        /// merging logic: brown lines along its four edges across the whole image and a
        /// semi-transparent red/blue plaid fill inside it.
        /// </summary>
        public static void DrawAreasRect(Graphics g, int window, int _Width, int _Height, int max_x_idx, int max_y_idx)
        {
            g.DrawLine(Pens.Brown, max_x_idx, 0, max_x_idx, _Height);
            g.DrawLine(Pens.Brown, max_x_idx + window, 0, max_x_idx + window, _Height);

            g.DrawLine(Pens.Brown, 0, max_y_idx, _Width, max_y_idx);
            g.DrawLine(Pens.Brown, 0, max_y_idx + window, _Width, max_y_idx + window);

            System.Drawing.Drawing2D.HatchBrush brush = new System.Drawing.Drawing2D.HatchBrush(
               System.Drawing.Drawing2D.HatchStyle.Plaid,
               Color.FromArgb(128, Color.Red),
               Color.FromArgb(128, Color.Blue));

            g.FillRectangle(brush, max_x_idx, max_y_idx, window, window);
        }
        /// <summary>
        /// Bitmap variant in which the image is converted to gray first and only the red channel is
        /// then dilated by ExtBitmap with size 3. The scan reads byte 2 (red) of each pixel, so the
        /// dilated channel is the one scored. Like MakeLogFromGrayscale2, it draws the bands on
        /// aOriginal, returns that same object and leaves the drawing out of duration_ms.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscale22(System.Drawing.Bitmap aOriginal, out double duration_ms)
        {
            long t_begin = Stopwatch.GetTimestamp();
            System.Drawing.Bitmap tempBmp = MakeGrayscale3(aOriginal);

            System.Drawing.Bitmap original =  ImageErosionDilation.ExtBitmap.RedChannelDilateAndErodeFilter(tempBmp, 3, ImageErosionDilation.ExtBitmap.MorphologyType.Dilation);
            System.Drawing.Imaging.BitmapData bitmapData1;
            System.Drawing.Imaging.BitmapData bitmapData2;
            System.Drawing.Rectangle rect;
            System.Drawing.Bitmap result;

            rect = new System.Drawing.Rectangle(0, 0, original.Width, original.Height);
            result = new System.Drawing.Bitmap(original.Width, original.Height);

            bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);

            bitmapData2 = original.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, original.PixelFormat);
            int[] logs = new int[256];
            for (int i = 1; i < 256; ++i)
            {
                logs[i] = (int)(Math.Log(i) / Math.Log(2)) - logCrop;
                if (logs[i] < 0) logs[i] = 0;
            }
            int[] sumsByX = new int[original.Width]; //Массив сумм по X-координате
            int[] sumsByY = new int[original.Height];//Массив сумм по Y-координате
            int min = Int32.MaxValue; //Минимальное значение коэффициента разброса
            int logCropShrink_ = logCropShrink;
            int minX = logCropShrink_, minY = logCropShrink_;
            int maxX = logCropShrink_, maxY = logCropShrink_;
            for (int y = minY; y < original.Height - maxY; ++y)
            {
                byte* srcRow = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * y) + (2 /*байта на оттенки серого*/ + 4 /*байта пропустить чтобы попасть в центральный пиксел*/);
                byte* srcRowMinus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y - 1)) + (2 + 4);
                byte* srcRowPlus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y + 1)) + (2 + 4);
                byte* srcRowO = srcRow, srcRowOMinusN = srcRow - 4, srcRowOPlusN = srcRow + 4;
                byte* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 4, srcRowMPlusN = srcRowMinus + 4;
                byte* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 4, srcRowPPlusN = srcRowPlus + 4;
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);
                for (int x = minX; x < original.Width - maxX; ++x)
                {
                    byte cr = *srcRowO;

                    // The bytes are promoted to int before subtraction, so the difference can be
                    // negative and Math.Abs gives 0..255, a valid logs index.
                    int a = logs[Math.Abs((*srcRowOMinusN) - cr)];
                    int b = logs[Math.Abs((*srcRowOPlusN) - cr)];
                    int c = logs[Math.Abs(*srcRowM - cr)];
                    int d = logs[Math.Abs((*srcRowMMinusN) - cr)];
                    int e = logs[Math.Abs((*srcRowMPlusN) - cr)];
                    int f = logs[Math.Abs((*srcRowP) - cr)];
                    int g = logs[Math.Abs((*srcRowPMinusN) - cr)];
                    int h = logs[Math.Abs((*srcRowPPlusN) - cr)];

                    int coef = 
                         a+
                         b+
                         c+
                         d+
                         e+
                         f+
                         g+
                         h;
                    if (min > coef) min = coef;
                    sumsByX[x - minX] += coef;
                    sumsByY[y - minY] += coef;
                    srcRowO += 4; srcRowOMinusN += 4; srcRowM += 4; srcRowMMinusN += 4; srcRowP += 4; srcRowPMinusN += 4;
                    srcRowOPlusN += 4; srcRowMPlusN += 4; srcRowPPlusN += 4;
                }
            }
            original.UnlockBits(bitmapData2);
            result.UnlockBits(bitmapData1);
            // Column totals cover Width - 2 positions, so the search needs an image wider than 258
            // pixels, and the returned start is shifted by minX into image columns.
            int max_x_idx = findMaxWindow(sumsByX, 256, aOriginal.Width, minX, maxX) + minX;
            int max_y_idx = findMaxWindow(sumsByY, 256, aOriginal.Height, minY, maxY) + minY;
            long t_end = Stopwatch.GetTimestamp();

            duration_ms = (((double)t_end - (double)t_begin) / Stopwatch.Frequency) * 1000.0;

            Bitmap bmp = aOriginal;
            Graphics graphics = Graphics.FromImage(aOriginal);
            graphics.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, bitmapData1.Height);
            graphics.DrawLine(Pens.Red, max_x_idx + 256, 0, max_x_idx + 256, bitmapData1.Height);

            graphics.DrawLine(Pens.Lime, 0, max_y_idx, bitmapData1.Width, max_y_idx);
            graphics.DrawLine(Pens.Lime, 0, max_y_idx + 256, bitmapData1.Width, max_y_idx + 256);
            graphics.Dispose();
            return bmp;
        }
        /// <summary>
        /// Same as MakeLogFromGrayscale2 without timing: dilate all three channels with size 3,
        /// convert to gray, score, search the 256-pixel bands and draw them on aOriginal, which is
        /// returned.
        /// </summary>
        public static unsafe System.Drawing.Bitmap MakeLogFromGrayscaleDilate(System.Drawing.Bitmap aOriginal)
        {

            System.Drawing.Bitmap dilated = ImageErosionDilation.ExtBitmap.DilateAndErodeFilter(aOriginal, 3, ImageErosionDilation.ExtBitmap.MorphologyType.Dilation, true, true, true);
            System.Drawing.Bitmap original = MakeGrayscale3(dilated);
            System.Drawing.Imaging.BitmapData bitmapData1;
            System.Drawing.Imaging.BitmapData bitmapData2;
            System.Drawing.Rectangle rect;
            System.Drawing.Bitmap result;

            rect = new System.Drawing.Rectangle(0, 0, original.Width, original.Height);
            result = new System.Drawing.Bitmap(original.Width, original.Height);

            bitmapData1 = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, result.PixelFormat);

            bitmapData2 = original.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, original.PixelFormat);
            int[] logs = new int[256];
            for (int i = 1; i < 256; ++i)
            {
                logs[i] = (int)(Math.Log(i) / Math.Log(2)) - logCrop;
                if (logs[i] < 0) logs[i] = 0;
            }
            int[] sumsByX = new int[original.Width]; //Массив сумм по X-координате
            int[] sumsByY = new int[original.Height];//Массив сумм по Y-координате
            int min = Int32.MaxValue; //Минимальное значение коэффициента разброса
            int logCropShrink_ = logCropShrink;
            int minX = logCropShrink_, minY = logCropShrink_;
            int maxX = logCropShrink_, maxY = logCropShrink_;
            for (int y = minY; y < original.Height - maxY; ++y)
            {
                byte* srcRow = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * y) + (2 /*байта на оттенки серого*/ + 4 /*байта пропустить чтобы попасть в центральный пиксел*/);
                byte* srcRowMinus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y - 1)) + (2 + 4);
                byte* srcRowPlus = (byte*)bitmapData2.Scan0 + (bitmapData2.Stride * (y + 1)) + (2 + 4);
                byte* srcRowO = srcRow, srcRowOMinusN = srcRow - 4, srcRowOPlusN = srcRow + 4;
                byte* srcRowM = srcRowMinus, srcRowMMinusN = srcRowMinus - 4, srcRowMPlusN = srcRowMinus + 4;
                byte* srcRowP = srcRowPlus, srcRowPMinusN = srcRowPlus - 4, srcRowPPlusN = srcRowPlus + 4;
                UInt32* dstRow = (UInt32*)(bitmapData1.Scan0 + bitmapData1.Stride * y);
                for (int x = minX; x < original.Width - maxX; ++x)
                {
                    byte cr = (*srcRowO);

                    int a = logs[Math.Abs((*srcRowOMinusN) - cr)];
                    int b = logs[Math.Abs((*srcRowOPlusN) - cr)];
                    int c = logs[Math.Abs(*srcRowM - cr)];
                    int d = logs[Math.Abs((*srcRowMMinusN) - cr)];
                    int e = logs[Math.Abs((*srcRowMPlusN) - cr)];
                    int f = logs[Math.Abs((*srcRowP) - cr)];
                    int g = logs[Math.Abs((*srcRowPMinusN) - cr)];
                    int h = logs[Math.Abs((*srcRowPPlusN) - cr)];

                    int coef = 
                         a+
                         b+
                         c+
                         d+
                         e+
                         f+
                         g+
                         h;
                    if (min > coef) min = coef;
                    sumsByX[x - minX] += coef;
                    sumsByY[y - minY] += coef;
                    
                    *dstRow = (UInt32)((coef*100) << 8 | 0xff000000);
                    ++dstRow;
                    srcRowO += 4; srcRowOMinusN += 4; srcRowM += 4; srcRowMMinusN += 4; srcRowP += 4; srcRowPMinusN += 4;
                    srcRowOPlusN += 4; srcRowMPlusN += 4; srcRowPPlusN += 4;
                }
            }
            original.UnlockBits(bitmapData2);
            result.UnlockBits(bitmapData1);
            int max_x_idx = findMaxWindow(sumsByX, 256, aOriginal.Width, minX, maxX) + minX;
            int max_y_idx = findMaxWindow(sumsByY, 256, aOriginal.Height, minY, maxY) + minY;

            Bitmap bmp = aOriginal;
            Graphics graphics = Graphics.FromImage(aOriginal);
            graphics.DrawLine(Pens.Red, max_x_idx, 0, max_x_idx, bitmapData1.Height);
            graphics.DrawLine(Pens.Red, max_x_idx + 256, 0, max_x_idx + 256, bitmapData1.Height);

            graphics.DrawLine(Pens.Lime, 0, max_y_idx, bitmapData1.Width, max_y_idx);
            graphics.DrawLine(Pens.Lime, 0, max_y_idx + 256, bitmapData1.Width, max_y_idx + 256);
            graphics.Dispose();
            return bmp;
        }

        /// <summary>
        /// Sliding-window maximum: builds _sums[k] = sums[k] + ... + sums[k + window - 1] for k = 0
        /// .. _length - window - 1, where _length = length - pad_left - pad_right is the number of
        /// scanned positions, and returns the k with the largest total. It requires _length &gt;
        /// window: at equality _sums is empty and the write to _sums[0] throws, and below it the
        /// array size is negative.
        /// </summary>
        private static int findMaxWindow(int[] sums, int window, int length, int pad_left, int pad_right)
        {
            int _length = length - pad_left - pad_right;
            int[] _sums = new int[_length - window];
            for (int i = 0; i < window; ++i)
            {
                _sums[0] += sums[i];
            }
            // Each step reuses the previous total, subtracting the element that leaves and adding
            // the one that enters. Example with _length 5 and window 2: _sums[0] = s0 + s1, then i
            // = 3 gives _sums[1] = s1 + s2 and i = 4 gives _sums[2] = s2 + s3. The loop starts at
            // window + 1 because _sums[0] is already filled.
            for (int i = window + 1; i < _length; ++i)
            {
                _sums[i - window] = _sums[i - window - 1] - sums[i - window - 1] + sums[i - 1];
            }
            // The best total starts at 0 and uses a strict comparison, so ties keep the first
            // (lowest) index, and if no window total exceeds 0 the result is index 0.
            int sum = 0;
            int I = 0;
            for (int i = 0; i < _sums.Length; ++i)
            {
                if (_sums[i] > sum)
                {
                    sum = _sums[i];
                    I = i;
                }
            }
            return I;
        }
        /// <summary>
        /// Double-precision copy of findMaxWindow with the same window indexing and size
        /// requirement. The best total starts at double.MinValue, so the first window with the
        /// largest total is returned even when every total is negative or zero.
        /// </summary>
        private static int findMaxWindow_double(double[] sums, int window, int length, int pad_left, int pad_right)
        {
            int _length = length - pad_left - pad_right;
            double[] _sums = new double[_length - window];
            for (int i = 0; i < window; ++i)
            {
                _sums[0] += sums[i];
            }
            for (int i = window + 1; i < _length; ++i)
            {
                _sums[i - window] = _sums[i - window - 1] - sums[i - window - 1] + sums[i - 1];
            }
            double sum = double.MinValue;
            int I = 0;
            for (int i = 0; i < _sums.Length; ++i)
            {
                if (_sums[i] > sum)
                {
                    sum = _sums[i];
                    I = i;
                }
            }
            return I;
        }
        /// <summary>
        /// Same sliding-window search as findMaxWindow, but over sums read from the end: _sums[k]
        /// holds sums[_length - 1 - k] down to sums[_length - k - window], so the returned k counts
        /// from the right end. The band then starts at forward position _length - k - window, and
        /// with ties the first k wins, which is the rightmost band in forward order.
        /// </summary>
        private static int findMaxWindowReverse(int[] sums, int window, int length, int pad_left, int pad_right)
        {
            int _length = length - pad_left - pad_right;
            int[] _sums = new int[_length - window];
            for (int i = 0; i < window; ++i)
            {
                _sums[0] += sums[_length - i - 1];
            }
            for (int i = window + 1; i < _length; ++i)
            {
                // Same recurrence as in findMaxWindow with every index mirrored through _length -
                // 1; e.g. _length 5 and window 2 give _sums[0] = s4 + s3 and _sums[1] = s3 + s2.
                _sums[i - window] = _sums[i - window - 1] - sums[_length - 1 - (i - window - 1)] + sums[_length - 1 - (i - 1)];
            }
            // Uses the same 0 starting value and strict comparison as the forward version, so a
            // reversed total must exceed 0 to be chosen.
            int sum = 0;
            int I = 0;
            for (int i = 0; i < _sums.Length; ++i)
            {
                if (_sums[i] > sum)
                {
                    sum = _sums[i];
                    I = i;
                }
            }
            return I;
        }
        /// <summary>
        /// Double version of findMaxWindowReverse, starting from double.MinValue like
        /// findMaxWindow_double. Its index counts from the right end, and callers convert it as
        /// width - pad_right - k - window.
        /// </summary>
        private static int findMaxWindowReverse_double(double[] sums, int window, int length, int pad_left, int pad_right)
        {
            int _length = length - pad_left - pad_right;
            double[] _sums = new double[_length - window];
            for (int i = 0; i < window; ++i)
            {
                _sums[0] += sums[_length - i - 1];
            }
            for (int i = window + 1; i < _length; ++i)
            {
                _sums[i - window] = _sums[i - window - 1] - sums[_length - 1 - (i - window - 1)] + sums[_length - 1 - (i - 1)];
            }
            double sum = double.MinValue;
            int I = 0;
            for (int i = 0; i < _sums.Length; ++i)
            {
                if (_sums[i] > sum)
                {
                    sum = _sums[i];
                    I = i;
                }
            }
            return I;
        }

    }
}
