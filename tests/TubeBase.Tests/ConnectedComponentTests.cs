/*
 * Checks connected-component labelling on small synthetic images. Black (0) pixels on a white
 * (255) one-byte source are labelled into a four-byte-per-pixel label image, and, with
 * GenerateRegions on, into region objects that carry bounding boxes and pixel lists. The first
 * test checks label counts, bounds, areas and label values, that a blob touching another only at a
 * corner joins it, and that a region can be redrawn. The second checks that a second run on the
 * same object reports only its own result.
 */
using System;
using System.Drawing;
using TubeBase.ImageProcessing;
using Xunit;

namespace TubeBase.Tests
{
    public class ConnectedComponentTests
    {
        [Fact]
        public void TwoBlobsGiveTwoRegionsWithTheirAreasAndBounds()
        {
            // The label image is filled with 255 bytes, so each four-byte cell starts as -1, the
            // value expected below for the background corner.
            using (var src = new GrayImage(20, 20))
            using (var labels = new GrayImage(20, 20, 255, 4))
            using (var redrawn = new GrayImage(20, 20))
            {
                // Covers x 2..5 and y 3..7, which is 4 × 5 = 20 pixels and includes (5,7).
                src.FillRect(2, 3, 4, 5, 0);
                // Covers x 10..15 and y 10..11, which is 12 pixels. With the corner pixel below,
                // the region becomes 13 pixels inside a box from (10,10) to (16,12), 7 wide and 3
                // high.
                src.FillRect(10, 10, 6, 2, 0);
                src[16, 12] = 0; // touches the second blob only diagonally
                // Without GenerateRegions the Regions list is not expected to be filled.
                var ccl = new ConnectedComponentLabeling(new StandardCclImplementation()) { GenerateRegions = true };
                // Only the source stride is passed, while the label image is 80 bytes a row.
                Assert.Null(ccl.Run(src.Pointer, labels.Pointer, src.Stride, 20, 20).Exception);

                // Labels are expected in raster order: the upper-left blob gets 1 and comes first
                // in Regions.
                Assert.Equal(2, ccl.LabelCount);
                Assert.Equal(2, ccl.Regions.Count);
                Assert.Equal(new Rectangle(2, 3, 4, 5), ccl.Regions[0].BoundingBox);
                Assert.Equal(20, ccl.Regions[0].ToPoints().Count);
                Assert.Equal(new Rectangle(10, 10, 7, 3), ccl.Regions[1].BoundingBox);
                Assert.Equal(13, ccl.Regions[1].ToPoints().Count);
                Assert.Equal(1, labels.GetInt(5, 7));
                Assert.Equal(2, labels.GetInt(16, 12));
                Assert.Equal(-1, labels.GetInt(0, 0));

                // The redrawn image starts all 255. The expected 13 zero pixels match the region's
                // area, and (10,12) stays 255 although it lies inside the bounding box.
                ccl.Regions[1].ToImage(redrawn.Pointer, redrawn.Stride, 20, 20, true);
                Assert.Equal(13, redrawn.Count(0));
                Assert.Equal(0, redrawn[16, 12]);
                Assert.Equal(255, redrawn[10, 12]);
            }
        }

        [Fact]
        public void LabellingAgainGivesTheSameRegions()
        {
            using (var src = new GrayImage(20, 20))
            using (var labels = new GrayImage(20, 20, 255, 4))
            {
                src.FillRect(2, 2, 3, 3, 0);
                var ccl = new ConnectedComponentLabeling(new StandardCclImplementation()) { GenerateRegions = true };
                ccl.Run(src.Pointer, labels.Pointer, src.Stride, 20, 20);
                // The width is 80 because the label image is indexed by bytes (20 pixels × 4).
                // This resets every label cell to -1 before the second run.
                labels.FillRect(0, 0, 80, 20, 255);
                ccl.Run(src.Pointer, labels.Pointer, src.Stride, 20, 20);
                // A single 3 × 3 region of 9 pixels shows that regions from the first run are not
                // carried over.
                Assert.Equal(9, Assert.Single(ccl.Regions).ToPoints().Count);
            }
        }
    }
}
