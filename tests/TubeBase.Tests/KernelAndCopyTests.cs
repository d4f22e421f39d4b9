/*
 * Runs the image tasks on small GrayImage buffers whose pixels are set by hand. Each test fills a
 * region and runs a task on the raw pointers with the source stride and image size. Most tests
 * then assert that Run returned no Exception, and all of them read single pixels or count one
 * value to show where the task wrote. The cases are a Sobel edge, part copies with an offset, an
 * in-place shift that fills the area it leaves, and a per-pixel rule applied over a ROI.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TubeBase.ImageProcessing;
using Xunit;

namespace TubeBase.Tests
{
    public class KernelAndCopyTests
    {
        [Fact]
        public void SobelRespondsOnlyAlongAnEdge()
        {
            using (var src = new GrayImage(10, 10, 0))
            using (var dst = new GrayImage(10, 10, 77))
            {
                // Columns 5..9 become 100 against 0, so the only vertical step lies between
                // columns 4 and 5.
                src.FillRect(5, 0, 5, 10, 100);
                var sobel = new KernelProcessing { IsGray = true, KernelProcessor = new SobelProcessor() };
                // The destination starts at 77, so every value checked below was written by the
                // Sobel task and was not left over.
                Assert.Null(sobel.Run(src.Pointer, dst.Pointer, src.Stride, 10, 10).Exception);
                for (int y = 0; y < 10; y++)
                {
                    // Both columns that touch the step saturate to 255, while flat areas on either
                    // side come out 0.
                    Assert.Equal(255, dst[4, y]);
                    Assert.Equal(255, dst[5, y]);
                    Assert.Equal(0, dst[2, y]);
                    Assert.Equal(0, dst[8, y]);
                }
                // Border corners are written as 0 as well, not left at 77.
                Assert.Equal(0, dst[0, 0]);
                Assert.Equal(0, dst[9, 9]);
            }
        }

        [Fact]
        public void CopiedRoiLandsAtTheOffset()
        {
            using (var src = new GrayImage(10, 10, 9))
            using (var crop = new GrayImage(4, 4, 0))
            {
                src.FillRect(3, 2, 2, 2, 200);
                // The ROI (2,1,4,4) with offset (-2,-1) maps source (2,1) to crop (0,0). The 2x2
                // block at source (3,2) therefore lands at crop (1,1)..(2,2), and the other 12
                // crop pixels take the background 9.
                var copy = new CopyImagePart { Roi = new Rectangle(2, 1, 4, 4), TargetImageOffset = new Point(-2, -1), TargetImageSize = new Size(4, 4) };
                Assert.Null(copy.Run(src.Pointer, crop.Pointer, src.Stride, 10, 10).Exception);
                Assert.Equal(4, crop.Count(200));
                Assert.Equal(200, crop[1, 1]);
                Assert.Equal(200, crop[2, 2]);
                Assert.Equal(9, crop[0, 0]);
                Assert.Equal(9, crop[3, 3]);
            }
            // These images are read and written through GetInt/SetInt, so the copy must move whole
            // 32-bit pixels.
            using (var src = new GrayImage(6, 6, 0, 4))
            using (var dst = new GrayImage(6, 6, 0, 4))
            {
                src.SetInt(1, 1, Color.Red.ToArgb());
                // With offset (2,3) and no TargetImageSize, source (1,1) goes to (3,4), and (1,1)
                // in the destination stays 0.
                var copy = new CopyImagePart { Roi = new Rectangle(0, 0, 3, 3), TargetImageOffset = new Point(2, 3) };
                copy.Run(src.Pointer, dst.Pointer, src.Stride, 6, 6);
                Assert.Equal(Color.Red.ToArgb(), dst.GetInt(3, 4));
                Assert.Equal(0, dst.GetInt(1, 1));
            }
        }

        [Fact]
        public void TranslateMySelfShiftsTheRoiAndClearsWhatItLeaves()
        {
            using (var img = new GrayImage(10, 4, 50))
            {
                img.FillRect(6, 0, 1, 4, 200);
                // The ROI covers columns 2..9 and is placed at column 0, so the 200 column moves
                // from 6 to 4 and column 6 receives the 50 from column 8. The vacated columns 8..9
                // become white: 2 columns × 4 rows = 8 pixels of 255.
                var shift = new TranslateMySelfTask { Roi = new Rectangle(2, 0, 8, 4), TargetImageOffset = new Point(0, 0), ColorToSet = Color.White };
                // IntPtr.Zero is passed as the destination; the task works in place on the source
                // pointer.
                Assert.Null(shift.Run(img.Pointer, IntPtr.Zero, img.Stride, 10, 4).Exception);
                Assert.Equal(200, img[4, 2]);
                Assert.Equal(50, img[6, 2]);
                Assert.Equal(255, img[8, 0]);
                Assert.Equal(255, img[9, 3]);
                Assert.Equal(8, img.Count(255));
            }
            // a shift right (the row 0..11 by 3) and a shift down (a colour column by 1) keep every pixel they move
            using (var row = new GrayImage(12, 1))
            {
                for (int x = 0; x < 12; x++) row[x, 0] = (byte)x;
                var right = new TranslateMySelfTask { Roi = new Rectangle(0, 0, 12, 1), TargetImageOffset = new Point(3, 0) };
                Assert.Null(right.Run(row.Pointer, IntPtr.Zero, row.Stride, 12, 1).Exception);
                // Pixel x now holds x-3, and the three vacated pixels read 0 in this 1-byte image.
                for (int x = 0; x < 12; x++) Assert.Equal(Math.Max(0, x - 3), row[x, 0]);
            }
            using (var column = new GrayImage(2, 4, 0, 4))
            {
                for (int y = 0; y < 4; y++) column.SetInt(0, y, y + 1);
                var down = new TranslateMySelfTask { Roi = new Rectangle(0, 0, 2, 4), TargetImageOffset = new Point(0, 1) };
                Assert.Null(down.Run(column.Pointer, IntPtr.Zero, column.Stride, 2, 4).Exception);
                // Values 1..4 move down one row; row 0 is filled with Color.Black's ARGB and the 4
                // falls out of the image.
                Assert.Equal(new[] { Color.Black.ToArgb(), 1, 2, 3 }, new[] { column.GetInt(0, 0), column.GetInt(0, 1), column.GetInt(0, 2), column.GetInt(0, 3) });
            }
        }

        [Fact]
        public void ConditionalCopyCallsTheRuleForEachRoiPixel()
        {
            using (var src = new GrayImage(8, 8, 10))
            using (var dst = new GrayImage(8, 8, 255))
            {
                src.FillRect(0, 0, 4, 8, 200);
                // Evaluate receives pointers to the matching source and destination pixel. Source
                // columns 0..3 are 200 and 4..7 are 10, so inside the ROI (columns 2..5, rows
                // 2..5) only columns 4..5 turn 0, which gives 2×4 = 8 pixels.
                var task = new ConditionalCopyTask
                {
                    Roi = new Rectangle(2, 2, 4, 4),
                    Evaluate = (s, d) => { if (Marshal.ReadByte(s) < 128) Marshal.WriteByte(d, 0); }
                };
                task.Run(src.Pointer, dst.Pointer, src.Stride, 8, 8);
                Assert.Equal(8, dst.Count(0));
                Assert.Equal(0, dst[4, 2]);
                // (2,2) has a source value of 200, so it keeps 255; (6,6) lies outside the ROI and
                // is untouched.
                Assert.Equal(255, dst[2, 2]);
                Assert.Equal(255, dst[6, 6]);
            }
        }
    }
}
