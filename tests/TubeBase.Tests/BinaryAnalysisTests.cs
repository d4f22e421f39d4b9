/*
 * Runs the binary image tasks of TubeBase.ImageProcessing on 20 by 20 GrayImage buffers with a
 * white (255) background. Each test paints black (0) shapes with FillRect(x, y, width, height,
 * value) and passes the pointers, stride and size to Run. It then checks pixels read as [x, y],
 * counts of black pixels, or the points a task collects. Where one destination serves several runs
 * without being cleared, the exact counts also show that no earlier black pixel stays.
 */
using System;
using System.Drawing;
using System.Linq;
using TubeBase.ImageProcessing;
using Xunit;

namespace TubeBase.Tests
{
    public class BinaryAnalysisTests
    {
        [Fact]
        public void ContourOfAFilledSquareIsItsOuterRing()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                // The square covers 5 to 10 both ways, so its ring has 6 * 4 - 4 = 20 pixels, with
                // (5, 8) on its left side and (7, 7) inside.
                src.FillRect(5, 5, 6, 6, 0);
                new BinaryContour().Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(20, dst.Count(0));
                Assert.Equal(0, dst[5, 8]);
                Assert.Equal(255, dst[7, 7]);

                // the simple contour within a region of interest that starts right of the image's left edge
                src.FillRect(0, 0, 20, 20, 255);
                src.FillRect(12, 5, 6, 6, 0);
                // The square, now at x 12 to 17, lies inside the region x 4 to 19; a total of 20
                // means the first ring is gone, and (17, 8) is the new right side.
                new BinaryContourSimple { Roi = new Rectangle(4, 0, 16, 20) }.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(20, dst.Count(0));
                Assert.Equal(0, dst[17, 8]);
            }
        }

        [Fact]
        public void ThinningReducesABarToItsCentreLine()
        {
            foreach (ImageTask thinning in new ImageTask[] { new BinaryThinningStentiford(), new BinaryThinningWithStructuringElements() })
            {
                using (var src = new GrayImage(20, 20))
                using (var dst = new GrayImage(20, 20))
                {
                    // The bar spans x 3 to 16 and rows 8 to 11; only x 6 to 13, away from its
                    // ends, is checked.
                    src.FillRect(3, 8, 14, 4, 0);
                    Assert.Null(thinning.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                    // one pixel thick along a middle row (the SE thinning keeps spurs to the corners)
                    bool thin = Enumerable.Range(6, 8).All(x => dst[x, 10] == 0 && dst[x, 9] == 255 && dst[x, 11] == 255);
                    Assert.True(thin, thinning.Name + ": " + Dump(dst));
                }
            }
            // Stentiford repeats its passes until nothing changes: a filled square shrinks to its centre,
            // and a thinned disc (the task leaves its result in the source) stays as it is when thinned again
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            {
                var stentiford = new BinaryThinningStentiford();
                // A 9 by 9 square from 5 to 13 has one centre pixel, (9, 9).
                src.FillRect(5, 5, 9, 9, 0);
                stentiford.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.True(dst.Count(0) <= 2 && dst[9, 9] == 0, Dump(dst));

                src.FillRect(0, 0, 20, 20, 255);
                // Paints the 29 pixels within distance 3 of (10, 10): (13, 10) is in with 9, and
                // (13, 11) is out with 10.
                for (int y = 7; y <= 13; y++)
                    for (int x = 7; x <= 13; x++)
                        if ((x - 10) * (x - 10) + (y - 10) * (y - 10) <= 9) src[x, y] = 0;
                stentiford.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                int thinned = dst.Count(0);
                stentiford.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(thinned, dst.Count(0));
            }
        }

        [Fact]
        public void EndPointsAndConnectivityOfATShape()
        {
            using (var src = new GrayImage(20, 20))
            {
                // A bar along row 10 from x 3 to 16 and a stem in column 10 from rows 4 to 9,
                // meeting at (10, 10).
                src.FillRect(3, 10, 14, 1, 0);
                src.FillRect(10, 4, 1, 6, 0);
                var ends = new BinaryFindEndPoints();
                ends.Run(src.Pointer, IntPtr.Zero, src.Stride, 20, 20);
                // The expected end points run row by row, left to right within a row.
                Assert.Equal(new[] { new Point(10, 4), new Point(3, 10), new Point(16, 10) }, ends.PointsFound);

                // Only edge and branching numbers are asked for, and the edge points must equal
                // the end points found above.
                var numbers = new BinaryGetConnectivityPoints(new[] { BinaryImageTask.ConnectivityNumber.Edge, BinaryImageTask.ConnectivityNumber.Branching });
                numbers.Run(src.Pointer, IntPtr.Zero, src.Stride, 20, 20);
                Assert.Equal(ends.PointsFound, numbers.EdgePoints);
                Assert.Contains(new Point(10, 10), numbers.PointsFound[BinaryImageTask.ConnectivityNumber.Branching]);
            }
        }

        [Fact]
        public void SeedOuterAndFloodFillsFillTheRightAreas()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            using (var tmp = new GrayImage(20, 20))
            {
                // A ring of 36 pixels: a 10 by 10 square at 4 to 13 around 64 white pixels at 5 to
                // 12.
                src.FillRect(4, 4, 10, 10, 0);
                src.FillRect(5, 5, 8, 8, 255);
                new BinaryFill(new Point(8, 8)).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(0, dst[8, 8]);
                Assert.Equal(255, dst[1, 1]);
                Assert.Equal(64, Enumerable.Range(5, 8).Sum(y => Enumerable.Range(5, 8).Count(x => dst[x, y] == 0)));
                Assert.Equal(0, Enumerable.Range(0, 20).Count(x => dst[x, 1] == 0));

                // a full-height bar splits the outside in two: both parts fill, the bar, the ring and its inside do not
                src.FillRect(16, 0, 2, 20, 0);
                // Expects 260: every pixel except the 100 of the ring and its inside and the 40 of
                // the two bar columns.
                new BinaryFillOuter(tmp.Pointer).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(0, dst[1, 1]);
                Assert.Equal(0, dst[19, 19]);
                Assert.Equal(255, dst[8, 8]);
                Assert.Equal(400 - 100 - 40, dst.Count(0));

                // A total of 64 means only the inside is black, corner (5, 12) included, and none
                // of the 260 earlier pixels remain.
                new BinaryFloodFill(new Point(8, 8)).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(64, dst.Count(0));
                Assert.Equal(0, dst[5, 12]);
            }
        }

        [Fact]
        public void SeparatedComponentsDropSmallBlobsAndFillEnclosedAreas()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            using (var labels = new GrayImage(20, 20, 255, 4))
            {
                src.FillRect(4, 4, 10, 10, 0);
                src.FillRect(5, 5, 8, 8, 255);
                // A 2 by 2 blob of 4 pixels, under MinimumSize 5.
                src.FillRect(16, 16, 2, 2, 0);
                var task = new BinaryGetSeparatedComponents32 { LabelImage32bpp = labels.Pointer, MinimumSize = 5, Seed = new Point(0, 0) };
                Assert.Null(task.Run(src.Pointer, dst.Pointer, src.Stride, 20, 20).Exception);
                // 100 = the 36 ring pixels plus the 64 they enclose, filled in.
                Assert.Equal(100, dst.Count(0));
                Assert.Equal(0, dst[8, 8]);
                Assert.Equal(255, dst[16, 16]);
            }
        }

        [Fact]
        public void BiggestAndBoundaryComponentsAreKeptInPlace()
        {
            using (var src = new GrayImage(20, 20))
            using (var dst = new GrayImage(20, 20))
            using (var labels = new GrayImage(20, 20, 255, 4))
            {
                // A 3 by 3 block (9 pixels) touches the right edge; a 6 by 5 block (30 pixels) at
                // x 8 to 13, rows 8 to 12, touches no edge.
                src.FillRect(17, 5, 3, 3, 0);
                src.FillRect(8, 8, 6, 5, 0);
                new BinaryGetBiggestConnectedComponent(labels.Pointer).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                Assert.Equal(30, dst.Count(0));
                Assert.Equal(0, dst[13, 12]);

                new BinaryGetBoundaryComponents(labels.Pointer).Run(src.Pointer, dst.Pointer, src.Stride, 20, 20);
                // Only the block on the edge remains: 9 pixels, with its corner (17, 7) black.
                Assert.Equal(9, dst.Count(0));
                Assert.Equal(0, dst[17, 7]);
            }
        }

        [Fact]
        public void ContinuousLineDetectorFindsFullRowsAndColumns()
        {
            using (var src = new GrayImage(20, 20))
            {
                src.FillRect(0, 6, 20, 2, 0);
                src.FillRect(12, 0, 1, 20, 0);
                var detector = new BinaryContinuousLineDetector();
                detector.Run(src.Pointer, IntPtr.Zero, src.Stride, 20, 20);
                // The adjacent full rows 6 and 7 make one match, reported at its last row, 7.
                var h = Assert.Single(detector.HorizontalMatches);
                Assert.Equal(7, h.FinalPosition);
                Assert.Equal(2, h.NumberOfConsecutiveMatches);
                var v = Assert.Single(detector.VerticalMatches);
                Assert.Equal(12, v.FinalPosition);
                Assert.Equal(1, v.NumberOfConsecutiveMatches);
            }
        }

        static string Dump(GrayImage img)
        {
            // Writes '#' for black and '.' for any other value, one text line per row.
            return "\n" + string.Join("\n", Enumerable.Range(0, img.Height).Select(y => new string(Enumerable.Range(0, img.Width).Select(x => img[x, y] == 0 ? '#' : '.').ToArray())));
        }
    }
}
