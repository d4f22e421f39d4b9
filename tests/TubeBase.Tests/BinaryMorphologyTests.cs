/*
 * Checks binary morphology, hole filling and mask logic on small GrayImage buffers, where 0 marks
 * object pixels and 255 background. Each test fills a source, runs a task with the source's
 * pointer and stride and a 20 x 20 size, then counts the zero pixels of the target. A null
 * Exception on the value Run returns means the run succeeded.
 */
using System.Drawing;
using TubeBase.ImageProcessing;
using Xunit;

namespace TubeBase.Tests
{
    public class BinaryMorphologyTests
    {
        /// <summary>
        /// Plus-shaped element built from BinaryImageTask.KernelFill. Dilating one pixel with it
        /// gives 5 pixels and leaves the diagonal neighbour (9,9) white, as the cross test asserts.
        /// </summary>
        static readonly Kernel Cross = new Kernel(BinaryImageTask.KernelFill);

        [Fact]
        public void DilateGrowsAndErodeShrinksASquare()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                // FillRect takes x, y, width, height and value, so this is a 6 x 6 square of 36
                // object pixels at (5,5). A size-3 dilation grows it by one pixel on each side to
                // 8 x 8 = 64, and a size-3 erosion of the same source shrinks it to 4 x 4 = 16.
                src.FillRect(5, 5, 6, 6, 0);
                Assert.Null(new BinaryDilate(3).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                Assert.Equal(64, dst.Count(0));
                Assert.Null(new BinaryErode(3).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                Assert.Equal(16, dst.Count(0));
            }
        }

        [Fact]
        public void OpeningRemovesASpeckAndClosingFillsAHole()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                src.FillRect(5, 5, 6, 6, 0);
                // A lone speck away from the square; a size-3 opening removes it but keeps all 36
                // pixels of the square.
                src[1, 1] = 0;
                new BinaryOpening(3).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(36, dst.Count(0));
                Assert.Equal(255, dst[1, 1]);

                src.FillRect(5, 5, 6, 6, 0); // opening changed the source
                // A one-pixel hole inside the square; closing fills it, so the count is 36 again.
                src[7, 7] = 255;
                new BinaryClosing(3).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(0, dst[7, 7]);
                Assert.Equal(36, dst.Count(0));
            }
        }

        [Fact]
        public void StructuringElementFormsFollowTheCross()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                // A single object pixel; dilation with the cross gives the pixel and its four edge
                // neighbours.
                src[10, 10] = 0;
                new BinaryDilateSE(Cross).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(5, dst.Count(0));
                Assert.Equal(255, dst[9, 9]);

                // Eroding the 5-pixel cross with the same element leaves only its centre, written
                // back into src.
                new BinaryErodeSE(Cross).Run(dst.Pointer, src.Pointer, src.Stride, 20, 20);
                Assert.Equal(1, src.Count(0));
                Assert.Equal(0, src[10, 10]);

                // a ring round the centre closes to the full cross; a lone speck opens away
                src.FillRect(9, 10, 3, 1, 0);
                src.FillRect(10, 9, 1, 3, 0);
                src[10, 10] = 255;
                new BinaryClosingSE(Cross).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(5, dst.Count(0));
                Assert.Equal(0, dst[10, 10]);

                src.FillRect(8, 8, 5, 5, 255); // closing changed the source
                src.FillRect(9, 10, 3, 1, 0);
                src.FillRect(10, 9, 1, 3, 0);
                // The speck at (2,2) cannot hold the cross, so opening removes it, while the cross
                // itself fits the element exactly and keeps its 5 pixels.
                src[2, 2] = 0;
                new BinaryOpeningSE(Cross).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(5, dst.Count(0));
                Assert.Equal(255, dst[2, 2]);
            }
        }

        [Fact]
        public void CombinedTaskFillsHolesThenGrowsOrShrinksOnEveryRun()
        {
            // A positive ExpansionSize grows the mask after hole filling (64, as BinaryDilate(3)
            // gives), and a negative one shrinks it (16, as BinaryErode(3) gives). The repeated
            // call checks that a second Run on the same task gives the same count.
            var task = new BinaryCombinedExpandOrShrinkAndFillingHolesTask { FillingHoleSize = 3, ExpansionSize = 3 };
            Assert.Equal(64, RunOnSquareWithHole(task));
            task.ExpansionSize = -3;
            Assert.Equal(16, RunOnSquareWithHole(task));
            Assert.Equal(16, RunOnSquareWithHole(task));
        }

        /// <summary>
        /// Builds the 6 x 6 square with a hole at (7,7), runs aTask, asserts that the hole is
        /// filled and returns the number of zero pixels.
        /// </summary>
        static int RunOnSquareWithHole(ImageTask task)
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                src.FillRect(5, 5, 6, 6, 0);
                src[7, 7] = 255;
                Assert.Null(task.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                Assert.Equal(0, dst[7, 7]);
                return dst.Count(0);
            }
        }

        [Fact]
        public void InvertAndOrCombineMasks()
        {
            using (var a = new GrayImage(20, 20))
            using (var b = new GrayImage(20, 20))
            {
                // Columns 0..9 of all 20 rows, 200 pixels, are set to 0, so inverting makes the
                // right half the object.
                a.FillRect(0, 0, 10, 20, 0);
                new BinaryInvert().Run(a.Pointer, b.Pointer, a.Stride, 20, 20);
                Assert.Equal(200, b.Count(0));
                Assert.Equal(0, b[15, 3]);
                Assert.Equal(255, b[3, 3]);

                a.FillRect(0, 0, 20, 20, 255);
                a.FillRect(0, 0, 5, 5, 0);
                b.FillRect(0, 0, 20, 20, 255);
                b.FillRect(15, 15, 5, 5, 0);
                // BinaryOr writes its result into a: the union of the zero pixels of both masks,
                // 25 + 25 = 50, including b's corner at (17,17).
                new BinaryOr().Run(a.Pointer, b.Pointer, a.Stride, 20, 20);
                Assert.Equal(50, a.Count(0));
                Assert.Equal(0, a[17, 17]);
            }
        }

        [Fact]
        public void BooleanOrOfGrayMasksStaysInsideTheImage()
        {
            // the lower half of each buffer lies outside the 20 x 20 image passed to the task
            using (var a = new GrayImage(20, 40))
            using (var b = new GrayImage(20, 40, 0))
            {
                a.FillRect(0, 0, 10, 40, 0);
                b.FillRect(0, 10, 20, 30, 255);
                // Inside the 20 x 20 image, rows 0..9 are 0 in both buffers and stay 0 in columns
                // 0..9 (100 pixels), while rows 10..19 take b's 255. The 200 zero pixels of a in
                // rows 20..39 lie outside the image and must stay unchanged, hence the subtraction
                // and the check at (5,21).
                Assert.Null(new BooleanOr().Run(a.Pointer, b.Pointer, a.Stride, 20, 20).Exception);
                Assert.Equal(100, a.Count(0) - 200);
                Assert.Equal(0, a[5, 5]);
                Assert.Equal(255, a[5, 15]);
                Assert.Equal(0, a[5, 21]);
            }
            // with ROI (4,0,8,16) only columns 4..11 of the four set rows take the OR (8 x 4 = 32 pixels)
            using (var a = new GrayImage(16, 17, 0))
            using (var b = new GrayImage(16, 17, 0))
            {
                b.FillRect(0, 0, 16, 4, 255);
                Assert.Null(new BooleanOr { Roi = new Rectangle(4, 0, 8, 16) }.Run(a.Pointer, b.Pointer, a.Stride, 16, 16).Exception);
                Assert.Equal(32, a.Count(255));
                // The ROI corners (4,0) and (11,3) confirm that both ends of the column range
                // 4..11 take the OR.
                Assert.Equal(255, a[4, 0]);
                Assert.Equal(255, a[11, 3]);
            }
        }
    }
}
