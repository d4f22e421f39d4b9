/*
 * Runs the TubeBase image routines on small synthetic buffers held in GrayImage objects. Each
 * routine gets the buffer's Pointer as raw source or destination memory, along with the stride,
 * width and height. Each test builds a known pattern and runs filters, fills, matchers, arithmetic
 * tasks, renderers or converters on it. It then checks exact pixel values or result fields that
 * follow from the pattern by hand arithmetic. The images are disposed by using blocks, so each
 * pointer is only used inside its block. Four-byte images are read and written through GetInt and
 * SetInt, and their stride is four times the width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TubeBase.Converter;
using TubeBase.ImageProcessing;
using Xunit;
using Image = TubeBase.ImageProcessing.Image;

namespace TubeBase.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// Gives a repeatable pseudo-random gray value. It multiplies each coordinate by a fixed
        /// constant, XORs the two products, shifts right by three and keeps the low eight bits, so
        /// every run sees the same input.
        /// </summary>
        private static byte Noise(int x, int y) { return (byte)(((x * 73856093) ^ (y * 19349663)) >> 3); }

        /// <summary>
        /// Uses the same mixing for four-byte pixels, masked to the low 24 bits so the top byte of
        /// every pixel is zero.
        /// </summary>
        private static int ColorNoise(int x, int y) { return ((x * 73856093) ^ (y * 19349663)) & 0xFFFFFF; }

        [Fact]
        public void KernelFilteringMeanMedianMaximumAndParallelTilesAgree()
        {
            // A single 90 pixel in a zero image makes each kernel easy to predict. The counts
            // imply a 3 by 3 default kernel: the mean spreads 90 / 9 = 10 over nine pixels, the
            // median of eight zeros and one 90 is 0, and the maximum copies 90 into nine pixels.
            using (var src = new GrayImage(12, 12, 0))
            using (var dst = new GrayImage(12, 12, 0))
            {
                src[5, 5] = 90;
                var task = new KernelProcessing { IsGray = true, KernelProcessor = new MeanProcessor() };
                // A null Exception on the returned result marks success. The same task object is
                // reused below, with only its KernelProcessor swapped.
                Assert.Null(task.Run(src.Pointer, dst.Pointer, 12, 12, 12).Exception);
                Assert.Equal(10, dst[4, 6]);
                Assert.Equal(9, dst.Count(10));
                task.KernelProcessor = new MedianProcessor();
                task.Run(src.Pointer, dst.Pointer, 12, 12, 12);
                Assert.Equal(0, dst[5, 5]);
                task.KernelProcessor = new MaximumProcessor();
                task.Run(src.Pointer, dst.Pointer, 12, 12, 12);
                Assert.Equal(90, dst[6, 4]);
                Assert.Equal(9, dst.Count(90));

                // the adaptive rank order filter takes a dark speck in a bright area for noise
                src.FillRect(0, 0, 12, 12, 100);
                src[5, 5] = 0;
                task.KernelProcessor = new AdaptiveRankOrderComplexProcessor();
                task.Run(src.Pointer, dst.Pointer, 12, 12, 12);
                Assert.Equal(100, dst[5, 5]);
            }

            // Compares one whole-image mean with a run split into 2 x 3 = 6 tasks. The test
            // requires every pixel, tile borders included, to match the single run.
            using (var src = new GrayImage(40, 30))
            using (var single = new GrayImage(40, 30, 0))
            using (var tiled = new GrayImage(40, 30, 0))
            {
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        src[x, y] = Noise(x, y);
                new KernelProcessing { IsGray = true, KernelProcessor = new MeanProcessor() }.Run(src.Pointer, single.Pointer, 40, 40, 30);
                var parallel = new ParallelTaskManager<KernelProcessing>(2, 3, 40, 30);
                // Every task in Tasks needs the same settings as the single run, or the comparison
                // below would differ.
                parallel.Tasks.ForEach(t => { t.IsGray = true; t.KernelProcessor = new MeanProcessor(); });
                Assert.Equal(6, parallel.Process(src.Pointer, tiled.Pointer, 40, 40, 30).NumberOfTasks);
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        Assert.Equal(single[x, y], tiled[x, y]);
            }

            // The gray value is repeated in the three low bytes (value * 0x010101) with a zero top
            // byte, and the stride is 48 = 12 * 4. A 5 by 5 mean per channel must then equal the
            // gray mean in each byte, and the top byte must stay 0.
            using (var gray = new GrayImage(12, 8))
            using (var grayMean = new GrayImage(12, 8, 0))
            using (var color = new GrayImage(12, 8, 0, 4))
            using (var colorMean = new GrayImage(12, 8, 0, 4))
            {
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 12; x++)
                    {
                        gray[x, y] = Noise(x, y);
                        color.SetInt(x, y, Noise(x, y) * 0x010101);
                    }
                new KernelProcessing { IsGray = true, KernelSize = 5, KernelProcessor = new MeanProcessor() }.Run(gray.Pointer, grayMean.Pointer, 12, 12, 8);
                // IsGray is not set here, and the test expects the buffer to be read as four bytes
                // per pixel.
                new KernelProcessing { KernelSize = 5, KernelProcessor = new MeanProcessor() }.Run(color.Pointer, colorMean.Pointer, 48, 12, 8);
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 12; x++)
                        Assert.Equal(grayMean[x, y] * 0x010101, colorMean.GetInt(x, y));
            }
        }

        [Fact]
        public void FloodFillFillsTheConnectedAreaWithinTheThreshold()
        {
            // The seed block of 100 has 18 pixels and the adjoining 108 block has 6. Since |108 -
            // 100| = 8 is within threshold 10, the fill enters that block. The 130 block differs
            // by 30 and stops it, so the 100 block at x 12 to 14 is never reached.
            using (var src = new GrayImage(20, 12, 200))
            using (var dst = new GrayImage(20, 12, 0))
            {
                src.FillRect(2, 2, 6, 3, 100);   // seed area
                src.FillRect(8, 2, 2, 3, 108);   // within threshold, connected
                src.FillRect(10, 2, 2, 3, 130);  // outside threshold
                src.FillRect(12, 2, 3, 3, 100);  // same value but not connected
                var fill = new FloodFill(new Point(3, 3), 10);
                Assert.Null(fill.Run(src.Pointer, dst.Pointer, 20, 20, 12).Exception);
                // Filled pixels are written as 0 and the others as 255, giving 18 + 6 = 24 zeros.
                Assert.Equal(24, dst.Count(0));
                Assert.Equal(0, dst[9, 4]);
                Assert.Equal(255, dst[12, 3]);

                // A bounds buffer with a zero column at x = 5 limits the fill to columns 2 to 4 of
                // the seed block, 3 x 3 = 9 pixels. The column itself stays unfilled.
                using (var bounds = new GrayImage(20, 12))
                {
                    bounds.FillRect(5, 0, 1, 12, 0);
                    fill.FloodBoundsBufferPointer = bounds.Pointer;
                    fill.Run(src.Pointer, dst.Pointer, 20, 20, 12);
                    Assert.Equal(9, dst.Count(0));
                }

                // This variant reports a region instead of relying on the destination. Columns 2
                // to 9 and rows 2 to 4 give the 8 x 3 box, and its 24 points match the count
                // above.
                var wand = new FloodFillWithHistory { Seed = new Point(3, 3), Threshold = 10, ExpansionSize = 0 };
                wand.Run(src.Pointer, dst.Pointer, 20, 20, 12);
                Assert.Equal(new Rectangle(2, 2, 8, 3), wand.ResultRegion.BoundingBox);
                Assert.Equal(24, wand.ResultRegion.ToPoints().Count);
            }
        }

        [Fact]
        public void MatchingSadGrayAndColorFindThePatternOffset()
        {
            var roi = new Rectangle(8, 6, 10, 8);
            using (var pattern = new GrayImage(32, 20))
            using (var search = new GrayImage(32, 20))
            {
                // Search pixel (x, y) holds pattern pixel (x + 4, y - 4), so pattern content at
                // (px, py) appears at (px - 4, py + 4). Shifted that way, the ROI still lies
                // inside the 32 x 20 image.
                for (int y = 0; y < 20; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        pattern[x, y] = Noise(x, y);
                        search[x, y] = Noise(x + 4, y - 4); // pasted at (-4, 4), the edge of the search range
                    }
                // The first two arguments are the search range, 4 in each direction, so the true
                // offset sits on its boundary. An exact copy gives Quality 1.0.
                var gray = new MatchingSADGray(4, 4, roi, new Size(32, 20));
                gray.Execute(pattern.Pointer, search.Pointer, 32, 32, 20);
                Assert.Equal(-4, gray.Result.OffsetX);
                Assert.Equal(4, gray.Result.OffsetY);
                Assert.Equal(1.0, gray.Result.Quality);
            }
            // Two copies of the 4 x 4 block at (20, 8) go into an otherwise zero search image, at
            // offset (-3, 3) and offset (6, -3). With a range of 3, only the first may be
            // reported. The stride is 128 = 32 * 4.
            using (var pattern = new GrayImage(32, 20, 0, 4))
            using (var search = new GrayImage(32, 20, 0, 4))
            {
                for (int y = 0; y < 20; y++)
                    for (int x = 0; x < 32; x++)
                        pattern.SetInt(x, y, ColorNoise(x, y));
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 4; x++)
                    {
                        search.SetInt(17 + x, 11 + y, ColorNoise(20 + x, 8 + y)); // pasted at (-3, 3), the edge of the search range
                        search.SetInt(26 + x, 5 + y, ColorNoise(20 + x, 8 + y)); // and at (6, -3), beyond it
                    }
                var color = new MatchingSADColor(3, 3, new Rectangle(20, 8, 4, 4), new Size(32, 20));
                color.Execute(pattern.Pointer, search.Pointer, 128, 32, 20);
                Assert.Equal(-3, color.Result.OffsetX);
                Assert.Equal(3, color.Result.OffsetY);
                Assert.Equal(1.0, color.Result.Quality);
            }
        }

        [Fact]
        public void AreaDetectionPicksTheGridCellWithTheLargestVerticalChangeOfAnyChannel()
        {
            // The top half is 0xC80000. In the lower-left 20 x 20 cell the low byte rises by 100,
            // and in the lower-right cell the third byte goes from 200 to 210. Over the 400 pixels
            // of a cell that sums to 40000 against 4000. So grid column 0, row 1 wins, and the
            // reported area spans both cells of that column, 20 x 40.
            using (var image = new GrayImage(40, 40, 0, 4))
            {
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 40; x++)
                        image.SetInt(x, y, y < 20 ? 0xC80000 : x < 20 ? 0xC80064 : 0xD20000); // blue rises by 100 in the lower left cell, red by 10 in the lower right
                var area = new AreaDetectAveraging();
                // Size(20, 20) cuts the 40 x 40 image into a 2 x 2 grid.
                area.Initialize(0, 0, 0, 0, new Size(20, 20), 40, 40, false);
                // The same pointer is passed as source and destination.
                area.Execute(image.Pointer, image.Pointer, image.Stride, 40, 40);
                Assert.Equal(new Point(0, 1), area.Result.BestGridElement);
                Assert.Equal(2, area.Result.ColorIndex);
                Assert.Equal(100 * 400, area.Result.MaximumDifferenceAbsolute);
                Assert.Equal(new Rectangle(0, 0, 20, 40), area.Result.BestMatchingArea);
            }
        }

        [Fact]
        public void ArithmeticOfTwoImagesGivesTheExpectedPixels()
        {
            using (var a = new GrayImage(8, 4, 200))
            using (var b = new GrayImage(8, 4, 0x0F))
            using (var dst = new GrayImage(8, 4, 0))
            {
                // Keys are task instances, so two Subtract objects form separate entries. With a =
                // 200 and b = 15, Bias 0 gives 185, while the default Bias gives the byte maximum
                // 255. 200 + 15 + 50 = 265 is held at 255, 200 & 15 = 8 and 200 ^ 15 = 199.
                var tasks = new Dictionary<ArithmeticalTask, byte>
                {
                    { new Subtract(), 255 }, { new Subtract { Bias = 0 }, 200 - 15 }, { new Add { Bias = 50 }, 255 }, { new And(), 200 & 15 }, { new Xor(), 200 ^ 15 },
                };
                foreach (var pair in tasks)
                {
                    // The second operand comes through SourceImagePointer2, and Run's source
                    // pointer is the first.
                    pair.Key.SourceImagePointer2 = b.Pointer;
                    Assert.Null(pair.Key.Run(a.Pointer, dst.Pointer, 8, 8, 4).Exception);
                    // All 8 x 4 = 32 pixels must carry the expected value.
                    Assert.Equal(32, dst.Count(pair.Value));
                }

                using (var zero = new GrayImage(8, 4, 0))
                {
                    // Dividing by an all-zero image must not fail, and every pixel keeps a's 200.
                    Assert.Null(new Divide { SourceImagePointer2 = zero.Pointer }.Run(a.Pointer, dst.Pointer, 8, 8, 4).Exception);
                    Assert.Equal(32, dst.Count(200));
                }
            }

            // The ROI covers x 2 to 5 and y 1 to 2. In the low byte, b is 0x20 in row 1 and 0x30
            // in row 2, so 0x60 - 0x20 = 0x40 and 0x60 - 0x30 = 0x30. The top byte comes out as
            // 0xFF, and pixel (1, 1) outside the ROI stays 0.
            using (var a = new GrayImage(8, 4, 0, 4))
            using (var b = new GrayImage(8, 4, 0, 4))
            using (var dst = new GrayImage(8, 4, 0, 4))
            {
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        a.SetInt(x, y, 0x405060);
                        b.SetInt(x, y, 0x10 * (y + 1));
                    }
                var subtract = new Subtract { Bias = 0, SourceImagePointer2 = b.Pointer, Roi = new Rectangle(2, 1, 4, 2) };
                subtract.Run(a.Pointer, dst.Pointer, 32, 8, 4);
                Assert.Equal(unchecked((int)0xFF405040), dst.GetInt(3, 1));
                Assert.Equal(unchecked((int)0xFF405030), dst.GetInt(5, 2));
                Assert.Equal(0, dst.GetInt(1, 1));
            }
        }

        [Fact]
        public void DownScaleBoundariesCornersAndHistogram()
        {
            // Squares whose column and row indices have an odd sum become 200, forming a
            // checkerboard with inner corners at x and y in 10, 20 and 30.
            using (var src = new GrayImage(40, 40, 40))
            using (var dst = new GrayImage(40, 40))
            {
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 40; x++)
                        if (((x / 10) + (y / 10)) % 2 == 1) src[x, y] = 200;

                new FindSquarePatternCorners().Run(src.Pointer, dst.Pointer, 40, 40, 40);
                // Nine inner corners are marked with 0, and (20, 10) is one of them.
                Assert.Equal(9, dst.Count(0));
                Assert.Equal(0, dst[20, 10]);
                dst.FillRect(0, 0, 40, 40, 7);
                // Prefilling with 7 shows which pixels are touched. The ROI spans x 10 to 29 and y
                // 10 to 24, so it holds only the corners with x and y in 10 and 20, four in all.
                new FindSquarePatternCorners { Roi = new Rectangle(10, 10, 20, 15) }.Run(src.Pointer, dst.Pointer, 40, 40, 40);
                Assert.Equal(4, dst.Count(0));
                Assert.Equal(new byte[] { 0, 0, 7 }, new[] { dst[10, 10], dst[20, 20], dst[35, 30] }); // nothing written outside the ROI

                // Dividing 40 by 10 each way gives a 4 x 4 target with rows of 4 bytes. Index 1 is
                // cell (1, 0) and index 4 is cell (0, 1), both 200, while index 5 is cell (1, 1),
                // which is 40.
                var down = new DownScale { DivX = 10, DivY = 10 };
                down.Run(src.Pointer, dst.Pointer, 40, 40, 40);
                Assert.Equal(new byte[] { 40, 200, 200, 40 }, new[] { dst[0, 0], dst[1, 0], dst[4, 0], dst[5, 0] }); // target rows of 4 bytes

                var histogram = new Histogram();
                // The offset 5 * 40 + 5 starts at pixel (5, 5) with stride 40. The 10 x 10 area
                // takes 25 pixels from each of four squares, 50 of value 40 and 50 of 200, and the
                // test expects 40 as the peak of that tie.
                histogram.Calculate(src.Pointer + 5 * 40 + 5, 40, 10, 10);
                Assert.Equal(40, histogram.GetPeak());
                Assert.True(histogram.GetRange(out int low, out int high));
                Assert.Equal(new[] { 40, 200 }, new[] { low, high });
            }
            // The test expects the boundary to be exactly the 5 x 2 block of 17, so the rest
            // counts as ignored background. No destination is needed, so IntPtr.Zero is passed.
            using (var src = new GrayImage(20, 10))
            {
                src.FillRect(4, 3, 5, 2, 17);
                var boundaries = new DetermineBoundariesFromGrayValue { BackgroundColorsToIgnore = new[] { Color.FromArgb(255, 255, 255) } };
                boundaries.Run(src.Pointer, IntPtr.Zero, 20, 20, 10);
                Assert.Equal(new Rectangle(4, 3, 5, 2), boundaries.Boundary);
            }
        }

        [Fact]
        public void PixelToMillimetreConvertersConvertAndConvertBack()
        {
            // The cast requires Resolution to be a DistortionMillimeterPerPixel. At 0.5 mm per
            // pixel, 8 px becomes 4.0 mm and back again. 3.0 mm gives 6 px, which the nearest-odd
            // variant turns into 7.
            var converter = DistortionPixelToMillimeterConverter.Instance;
            ((DistortionMillimeterPerPixel)converter.Resolution).Value = 0.5;
            Assert.Equal(4.0, converter.Convert(8));
            Assert.Equal(8, converter.ConvertBack(4.0));
            Assert.Equal(7, converter.ConvertBackNearestOdd(3.0));
            Assert.Equal(3, PixelToSelectedIndexConverter.Instance.Convert(7));
            Assert.Equal(7, PixelToSelectedIndexConverter.Instance.ConvertBack(3));
        }

        [Fact]
        public void ImageDrawsShapesCopiesAndRendersARegion()
        {
            // The four-byte buffer starts with 255 in every byte, so each pixel is opaque white.
            // Drawn colors are compared as ARGB ints.
            using (var memory = new GrayImage(10, 8, 255, 4))
            using (var image = new Image(memory.Pointer, 10, 8, false, "shapes"))
            using (var copy = new Image(10, 8, false, "copy", false))
            {
                image.FillRectangle(Brushes.Red, new Rectangle(2, 2, 3, 3));
                Assert.Equal(Color.Red.ToArgb(), memory.GetInt(3, 3)); // in the wrapped memory right after drawing
                // The ellipse in the 3 x 3 box at (6, 0) covers its centre (7, 1). The lime quad
                // spans x 0 to 4 and y 5 to 8, which includes (2, 6).
                image.FillEllipse(Brushes.Blue, new Rectangle(6, 0, 3, 3));
                Assert.Equal(Color.Blue.ToArgb(), memory.GetInt(7, 1));
                image.FillPolygon(Brushes.Lime, new[] { new Point(0, 5), new Point(4, 5), new Point(4, 8), new Point(0, 8) });
                Assert.Equal(Color.Lime.ToArgb(), memory.GetInt(2, 6));
                image.CopyTo(copy);
                // Red at (3, 3) reads 0, 0, 255, 255, in byte order blue, green, red, alpha. Pixel
                // (6, 3) lies outside every shape, so byte 1 keeps the white background's 255.
                using (var pointer = new ImagePointer(copy))
                unsafe
                {
                    byte* red = pointer.GetLocationPointer(new Point(3, 3));
                    Assert.Equal(new byte[] { 0, 0, 255, 255 }, new[] { red[0], red[1], red[2], red[3] });
                    Assert.Equal(255, pointer.GetLocationPointer(new Point(6, 3))[1]);
                }
            }
            using (var mask = new GrayImage(8, 8))
            {
                // Only (3, 2) and (5, 4) are set to 0, and the Region gets 0 as its last argument.
                // The rendered bitmap is 3 x 3, the box from x 3 to 5 and y 2 to 4.
                mask[3, 2] = 0;
                mask[5, 4] = 0;
                using (var drawn = new Image(new TubeBase.ImageProcessing.Region(mask.Pointer, 8, 8, 8, 0), false, null, "region"))
                {
                    // The bytes are read between Lock and Unlock, and 2 * Stride + 2 reaches the
                    // third row.
                    BitmapData data = drawn.Lock();
                    Assert.Equal(new Size(3, 3), drawn.Bitmap.Size);
                    Assert.Equal(new byte[] { 0, 255, 0 }, new[] { Marshal.ReadByte(data.Scan0, 0), Marshal.ReadByte(data.Scan0, 1), Marshal.ReadByte(data.Scan0, 2 * data.Stride + 2) });
                    drawn.Unlock(data);
                }
            }
        }
    }
}
