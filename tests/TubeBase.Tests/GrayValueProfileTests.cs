/*
 * Tests the one-dimensional gray value profiles by drawing synthetic edges into native 60 x 60
 * colour buffers, running Process on a horizontal or vertical profile area and checking the best
 * edge's position, direction and distance to a reference profile. EdgeImage writes every pixel as
 * opaque gray with equal red, green and blue bytes, so each filter and colour channel sees the
 * same step. Positions are in profile elements counted from the area's left or top side, so the
 * ramp's middle at image coordinate 30.5 is expected at 20.5 for areas that start at 10. Config
 * supplies fixed settings such as an edge threshold of 20, and every profile is disposed after
 * use.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Native;
using TubeBase.GrayValueProfile;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using Xunit;

namespace TubeBase.Tests
{
    public class GrayValueProfileTests
    {
        // A blurred step from 40 to 200: 40, 60, 120, 180, 200 over pixels 28..32, its middle in pixel 30, i.e. at 30.5.
        private static readonly int[] Ramp = { 40, 60, 120, 180, 200 };

        /// <summary>
        /// Maps a coordinate onto the ramp: i - 28 is clamped to 0..4, so every i up to 28 gives
        /// 40, every i from 32 on gives 200, and for example Gray(30) = Ramp[2] = 120.
        /// </summary>
        private static int Gray(int i) { return Ramp[Math.Max(0, Math.Min(4, i - 28))]; }

        /// <summary>A 60 x 60 colour buffer with the ramp edge across x (vertical edge line) or across y.</summary>
        internal static ExclusiveNativeBuffer EdgeImage(bool acrossY, Func<int, int> gray = null)
        {
            // The default is the plain ramp; callers pass shifted, stepped or mirrored functions
            // to move or turn the edge.
            gray = gray ?? Gray;
            var buffer = new ExclusiveNativeBuffer(0, 60, 60);
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 60; x++)
                {
                    // Across y the gray depends only on the row, giving a horizontal edge line for
                    // the vertical profiles; otherwise it depends only on the column.
                    int v = gray(acrossY ? y : x);
                    // The offset takes rows of exactly 60 four-byte pixels; the value is alpha
                    // 0xFF with v in the red, green and blue bytes, so v = 120 gives 0xFF787878.
                    Marshal.WriteInt32(buffer.MemoryPtr, (y * 60 + x) * 4, unchecked((int)0xFF000000) | v << 16 | v << 8 | v);
                }
            return buffer;
        }

        [Fact]
        public void HorizontalAndVerticalProfilesFindTheDrawnEdgeForEachFilterAndEdgeMethod()
        {
            var config = new Config();
            // Every value of both enums is tried in both orientations, so a newly added filter or
            // edge method is covered without changing the test.
            foreach (GrayValueProfileFilterType filter in Enum.GetValues(typeof(GrayValueProfileFilterType)))
                foreach (GrayValueProfilePreciseEdgeDetectionMethod method in Enum.GetValues(typeof(GrayValueProfilePreciseEdgeDetectionMethod)))
                    foreach (bool vertical in new[] { false, true })
                    {
                        config.FilterType = filter;
                        config.EdgeDetectionMethod = method;
                        // The vertical area Rectangle(25, 10, 9, 40) starts at y = 10 just as the
                        // horizontal one starts at x = 10, so both expect the edge at 30.5 - 10 =
                        // 20.5.
                        using (var image = EdgeImage(vertical))
                        using (GrayValueProfile1D profile = vertical
                            ? (GrayValueProfile1D)new GrayValueProfile1DVertical(new Rectangle(25, 10, 9, 40))
                            : new GrayValueProfile1DHorizontal(new Rectangle(10, 25, 40, 9)))
                        {
                            profile.Process(image, config, GrayValueProfileEvaluationMode.MeanValue);
                            Assert.True(profile.BestEdge != null, filter + "/" + method + "/" + vertical);
                            // A tolerance of a quarter element lets filters and sub-pixel methods
                            // differ slightly; the message names the failing combination and the
                            // position found.
                            Assert.True(Math.Abs(profile.BestEdge.Position - 20.5) <= 0.25, filter + "/" + method + "/" + vertical + ": " + profile.BestEdge.Position);
                            // The ramp rises from 40 to 200 along the profile, so the edge must be
                            // rising.
                            Assert.False(profile.BestEdge.IsFalling);
                        }
                    }
        }

        [Fact]
        public void FullAreaMeanProfileAveragesEveryLineOfAnAreaWithMoreLinesThanProfilePixels()
        {
            using (var image = new ExclusiveNativeBuffer(0, 100, 100) { ColumnsInUse = 100, RowsInUse = 100 })
            {
                for (int y = 0; y < 100; y++)
                    for (int x = 0; x < 100; x++)
                        Marshal.WriteInt32(image.MemoryPtr, (y * 100 + x) * 4, (x < 50) == (y < 50) ? 0x282828 : 0xC8C8C8);   // gray 40 or 200 by quadrant
                // Both areas are 20 pixels long and 100 lines wide, and every profile element sees
                // 50 lines of 40 and 50 of 200: the horizontal area's columns all lie left of x =
                // 50 while its rows split at y = 50, and the vertical area the other way round.
                foreach (bool vertical in new[] { false, true })
                    using (GrayValueProfile1D profile = vertical
                        ? (GrayValueProfile1D)new GrayValueProfile1DVertical(new Rectangle(0, 0, 100, 20))
                        : new GrayValueProfile1DHorizontal(new Rectangle(0, 0, 20, 100)))
                    {
                        profile.Process(image, new Config(), GrayValueProfileEvaluationMode.MeanValueFullRoi);
                        var values = new int[20];
                        // The channel is copied as 20 ints through the locked pointer, and
                        // GetChannelPointer is paired with UnlockSpecificChannel once the copy is
                        // done.
                        Marshal.Copy(profile.GetChannelPointer(GrayValueProfileChannelIndex.Gray), values, 0, 20);
                        profile.UnlockSpecificChannel(GrayValueProfileChannelIndex.Gray);
                        Assert.All(values, v => Assert.Equal(119, v));   // half the lines gray 39, half 199 (40 and 200 in the gray weights)
                    }
            }
        }

        /// <summary>
        /// Builds a horizontal profile over Rectangle(10, 25, 40, 9) of the given image and
        /// processes it with default settings, an optional x shift and an optional reference
        /// profile; the caller disposes it.
        /// </summary>
        private static GrayValueProfile1D Horizontal(ExclusiveNativeBuffer image, GrayValueProfileEvaluationMode mode = GrayValueProfileEvaluationMode.MeanValue,
            int shiftX = 0, GrayValueProfile1D reference = null)
        {
            var profile = new GrayValueProfile1DHorizontal(new Rectangle(10, 25, 40, 9));
            profile.Process(image, new Config(), mode, false, shiftX, reference);
            return profile;
        }

        [Fact]
        public void ShiftedHorizontalProfileReadsTheShiftedAreaInEveryEvaluationMode()
        {
            using (var image = EdgeImage(false))
                foreach (var mode in new[] { GrayValueProfileEvaluationMode.SinglePixel, GrayValueProfileEvaluationMode.MeanValue,
                    GrayValueProfileEvaluationMode.MeanValueFullRoi, GrayValueProfileEvaluationMode.MeanValueRobust })
                {
                    // A shift of 5 moves the area to start at x = 15, so the edge at 30.5 appears
                    // at 15.5.
                    using (var profile = Horizontal(image, mode, 5))
                        Assert.Equal(15.5, profile.BestEdge.Position, 3);
                    // A shift of -20 would start the area at x = -10; the expected 30.5 means it
                    // starts at x = 0 instead.
                    using (var profile = Horizontal(image, mode, -20)) // clamped to the image's left border
                        Assert.Equal(30.5, profile.BestEdge.Position, 3);
                }
        }

        [Fact]
        public void DistanceToTheReferenceEdgeHasTheSameSignForSharpAndSoftEdges()
        {
            using (var referenceImage = EdgeImage(false))
            using (var soft = EdgeImage(false, i => Gray(i - 3)))
            using (var sharp = EdgeImage(false, i => i < 33 ? 40 : 200))
            using (var reference = Horizontal(referenceImage))
            using (var softProfile = Horizontal(soft, reference: reference))
            using (var sharpProfile = Horizontal(sharp, reference: reference))
            {
                Assert.Equal(20.5, reference.BestEdge.Position, 3);
                // Gray(i - 3) moves the ramp's middle to 33.5, profile position 23.5, three
                // elements past the reference edge at 20.5, so Distance is the edge position minus
                // the reference's.
                Assert.Equal(3.0, softProfile.BestEdge.Distance, 3);
                // The hard step lies between pixels 32 and 33, at 33.0, i.e. profile position 23.0
                // and 2.5 past the reference; both distances come out positive.
                Assert.Equal(2.5, sharpProfile.BestEdge.Distance, 3);
            }
        }

        [Fact]
        public void ReferenceEdgeDirectionSelectsTheEdgeOfTheSameDirection()
        {
            // a bright band from x=30 to x=42: rising edge at 30.5 (nearest the profile's middle) and falling edge at 42.5
            Func<int, int> band = i => i < 36 ? Gray(i) : Gray(72 - i);
            // Gray(72 - i) mirrors the ramp about 36, pixel 42 getting Gray(30) = 120, so the
            // falling edge sits at profile position 32.5; fallingImage holds only that falling
            // edge, which makes its profile a falling reference.
            using (var bandImage = EdgeImage(false, band))
            using (var fallingImage = EdgeImage(false, i => Gray(72 - i)))
            using (var alone = Horizontal(bandImage))
            using (var falling = Horizontal(fallingImage))
            using (var withReference = Horizontal(bandImage, reference: falling))
            {
                // Without a reference both edges are found and the rising one at 20.5 is best;
                // with the falling reference the falling edge wins, at distance 0 from the
                // reference's own 32.5.
                Assert.Equal(2, alone.NumberOfEdges);
                Assert.False(alone.BestEdge.IsFalling);
                Assert.Equal(20.5, alone.BestEdge.Position, 3);
                Assert.True(withReference.BestEdge.IsFalling);
                Assert.Equal(32.5, withReference.BestEdge.Position, 3);
                Assert.Equal(0.0, withReference.BestEdge.Distance, 3);
            }
        }

        [Fact]
        public void NoEdgeIsFoundBelowTheThresholdOrWithoutAReferenceEdge()
        {
            // The weak step rises by only 15, less than the Config's EdgeThreshold of 20.
            using (var weak = EdgeImage(false, i => i < 30 ? 40 : 55))
            using (var strong = EdgeImage(false))
            using (var weakProfile = Horizontal(weak))
            using (var referenced = Horizontal(strong, reference: weakProfile))
            {
                Assert.Null(weakProfile.BestEdge);
                Assert.Equal(0, weakProfile.NumberOfEdges);
                // A reference profile without an edge leaves the strong image's profile without a
                // best edge as well.
                Assert.Null(referenced.BestEdge);
            }
        }

        [Fact]
        public void PainterDrawsTheProfileItsEdgesAndTheGrayBackgroundIntoABitmap()
        {
            using (var image = EdgeImage(false))
            using (var profile = Horizontal(image))
            using (var bitmap = new Bitmap(80, 51))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Red))
            using (var edgePen = new Pen(Color.Blue))
            {
                var painter = new GrayValueProfile1DPainter(profile);
                var area = new Rectangle(0, 0, 80, 51); // 2 pixels per profile element, 0.2 pixels per gray level
                painter.DrawBackgroundImage(graphics, area, true);
                // Background pixel x = 5 lies over element 2 (image x 12, gray 40) and x = 75 over
                // element 37 (image x 47, gray 200); the gray weights draw them as 39 and 199.
                Assert.Equal(Color.FromArgb(39, 39, 39).ToArgb(), bitmap.GetPixel(5, 20).ToArgb());
                Assert.Equal(Color.FromArgb(199, 199, 199).ToArgb(), bitmap.GetPixel(75, 20).ToArgb());

                painter.Draw(graphics, area, GrayValueProfileChannelIndex.Gray, pen, edgePen, true, true);
                // Gray 39 times 0.2 is about 8 pixels above the bottom and gray 199 about 40,
                // which fixes the y of the red samples; the edge at 20.5 elements lands at x = 41.
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(10, 51 - 8).ToArgb());  // gray 39 near the bottom
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(70, 51 - 40).ToArgb()); // gray 199 near the top
                Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(41, 48).ToArgb());     // edge at 20.5 elements
            }
        }

        /// <summary>
        /// Minimal settings for the profiles: an edge threshold of 20, a minimum gradient of 5 per
        /// edge pixel and the gray channel; the other members keep their defaults, so FilterType
        /// and EdgeDetectionMethod start at their enums' zero values.
        /// </summary>
        internal class Config : IDistanceMonitoringConfiguration
        {
            public int MaximumNumberOfZonesAllowed { get; set; } = 8;
            public int MaximumNumberOfPixelsPerProcessingLine { get; set; }
            public int InitialNumberOfPixelsPerProcessingLine { get; set; }
            public int MaximumNumberOfProcessingLinesPerMeasurement { get; set; }
            public int InitialNumberOfProcessingLinesPerMeasurement { get; set; }
            public int EdgeThreshold { get; set; } = 20;
            public int MinimumGradientPerEdgePixel { get; set; } = 5;
            public GrayValueProfileEvaluationMode EvaluationModeLastUsed { get; set; }
            public GrayValueProfileChannelIndex ColorChannel { get; set; } = GrayValueProfileChannelIndex.Gray;
            public GrayValueProfileFilterType FilterType { get; set; }
            public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; set; }
            public string ProcessingAreaColorName { get; set; }
            public int ProcessingAreaTransparency { get; set; }
            public DistanceMonitoringProtocolEntryFrequency ProtocolEntryFrequency { get; set; }
            public int SkipMeasurements { get; set; }
        }
    }
}
