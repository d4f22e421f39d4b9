/*
 * Exercises nqZoneProcessing on a synthetic reference image. Setup replaces the global GD.Memory,
 * paints white web with dark label blocks, sets up one lane across the full width at scale 1 and
 * 0.1 mm per pixel, and installs a fresh nqZoneProcessing as GD.Production.ZoneProcessing. Memory,
 * settings, the production object and the undo stack are all global, so Dispose, which xUnit runs
 * after each test, disposes the test memory and puts the captured original back. The tests cover
 * label and lane detection, turning the auto matrix into inspection-zone words, magic wand
 * selection, shifting and saving the pixel map, zone copying and contour snapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using ImageUI;
using Native;
using TubeBase.Commands;
using Xunit;
using Image = TubeBase.ImageProcessing.Image;

namespace TubeBase.Tests
{
    /// <summary>
    /// The zone editor's engine on a 64 x 40 reference with a 2 x 2 matrix of dark labels (x 6..25 and 38..57, y 4..15 and 24..35)
    /// on white web, one lane over the whole width, screen scale 1.
    /// </summary>
    public class ZoneProcessingTests : IDisposable
    {
        const int W = 64, H = 40;
        /// <summary>
        /// Captured when xUnit constructs the class, once per test and before Setup swaps
        /// GD.Memory, so Dispose can restore it.
        /// </summary>
        readonly tsMemory memory = GD.Memory;

        public void Dispose()
        {
            GD.Memory?.Dispose();
            GD.Memory = memory;
            // Resetting the production object and the flag undoes what Setup turned on, so later
            // tests do not run with multiple zone processing enabled.
            GD.Production.ZoneProcessing = null;
            GD.SystemSettings.ZoneProcessingConfiguration.MultipleZoneProcessingEnabled = false;
            ZoneEditorUndoRedo.Clear();
        }

        /// <summary>
        /// Raw 32-bit access at byte offset y * Stride + x * 4. The uint casts let tests write and
        /// compare ARGB values such as 0xFF202020 directly.
        /// </summary>
        static void Set(ExclusiveNativeBuffer b, int x, int y, uint v) => Marshal.WriteInt32(b.MemoryPtr, y * b.Stride + x * 4, (int)v);
        static uint Get(ExclusiveNativeBuffer b, int x, int y) => (uint)Marshal.ReadInt32(b.MemoryPtr, y * b.Stride + x * 4);

        /// <summary>
        /// With secondLabelColumn false the right label column (x 38..57) is left out. A
        /// singleLabelRowTop of 0 or more replaces the two label rows with one 12-row band starting
        /// there.
        /// </summary>
        static nqZoneProcessing Setup(bool secondLabelColumn = true, int singleLabelRowTop = -1)
        {
            GD.Memory = new tsMemory(W, H, 1, W, 4, 4, 1, 4, 4);
            var reference = GD.Memory.mReference;
            reference.ColumnsInUse = W;
            reference.RowsInUse = H;
            // Filling with -1 sets every pixel to 0xFFFFFFFF, opaque white.
            reference.Fill(unchecked((int)0xFFFFFFFF));
            // A pixel turns label gray only when it is in a label column and a label row. With the
            // defaults this gives four 20 x 12 blocks: for example, (10, 8) is label and (30, 8)
            // is web.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if ((x >= 6 && x < 26 || secondLabelColumn && x >= 38 && x < 58) && (singleLabelRowTop < 0 ? y >= 4 && y < 16 || y >= 24 && y < 36 : y >= singleLabelRowTop && y < singleLabelRowTop + 12))
                        Set(reference, x, y, 0xFF202020);
            var s = GD.Settings = CoreTests.NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
            s.NumberOfLanes = 1;
            s.Lanes[0].left_pos = 0;
            s.Lanes[0].enabled = true;
            // The next lane entry starts at W, the right edge of the image, closing the single
            // lane.
            s.Lanes[1].left_pos = W;
            s.LeftLaneBoundary = 0;
            s.RightLaneBoundary = W;
            s.UserControlWindowScaleWidth = 1;
            s.UserControlWindowScaleHeight = 1;
            s.CameraResolution_mm = 0.1;
            GD.SystemSettings.ZoneProcessingConfiguration.MultipleZoneProcessingEnabled = true;
            // At 0.1 mm per pixel, a 1 mm minimum label width is 10 pixels, below the 20-pixel
            // width of the labels.
            GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.MinimumLabelWidthInMillimeter = 1;
            var zp = new nqZoneProcessing(new List<Color> { DrawContourCommand.ContourDrawingColorBefore }, Color.White);
            GD.Production.ZoneProcessing = zp;
            // The zone image matches the reference in size and is cleared to white before
            // ReInitialize.
            zp.UserDrawnZonesImage = new Image(GD.Memory.mReference.ToBitmap(false), "zones");
            zp.UserDrawnZonesImage.Clear(255);
            zp.ReInitialize();
            return zp;
        }

        [Fact]
        public void AutoMatrixDetection_FindsTheWebAroundTheLabels_AndTheLaneBetweenThem()
        {
            var zp = Setup();
            Assert.Null(zp.RunAutoMatrixDetection(new nqZoneProcessing.AutoMatrixDetectionAsyncTaskArguments { DoLaneDetection = true })); // no licence: fine inspection off

            zp.ExtractLabels(true);
            Assert.True(zp.FindLabelGaps(out int labelTop, out List<int> lanes));
            // Lane boundaries: 0 and 64 are the image edges, and 31 lies in the web gap x 26..37
            // between the two label columns.
            Assert.Equal(new List<int> { 0, 31, 64 }, lanes);

            using (var zones = new ExclusiveNativeBuffer(0, W, H) { ColumnsInUse = W, RowsInUse = H })
            {
                // Every word starts as 1 with no zone bits, so the 0x100 matrix bit added on web
                // pixels shows up on its own.
                zones.Fill(1);
                zp.AutoMatrixDataToInspectionZones(zones, false);
                Assert.Equal(0x101u, Get(zones, 1, 1));    // web: matrix, lane kept
                Assert.Equal(1u, Get(zones, 10, 8));       // label untouched
            }
        }

        [Fact]
        public void AutoMatrixDetection_PutsTheLabelTopInTheMiddleOfTheGapAcrossTheRepeatBorder()
        {
            foreach (var (row, expectedTop) in new[] { (9, 35), (20, 6) })   // the 24-row gap mostly at the bottom, mostly at the top: top 12 rows after its start
            {
                var zp = Setup(singleLabelRowTop: row);
                zp.ExtractLabels(true);
                Assert.True(zp.FindLabelGaps(out int labelTop, out _));
                Assert.Equal(expectedTop, labelTop);
                // Each pass calls Setup, which creates a new GD.Memory, so each pass disposes its
                // own; Dispose only handles the last one.
                GD.Memory.Dispose();
            }
        }

        [Fact]
        public void AutoMatrixIntoInspectionZones_TurnedWhenAsked()
        {
            // With one label column only the left blocks at x 6..25 are labels, and everything
            // right of them is web.
            var zp = Setup(secondLabelColumn: false);
            zp.ExtractLabels();
            using (var zones = new ExclusiveNativeBuffer(0, W, H) { ColumnsInUse = W, RowsInUse = H })
            {
                zones.Fill(1);
                // Turned output is rotated 180 degrees: label pixel (10, 8) is read at (53, 31)
                // and keeps 1, while web pixel (50, 8) lands on (13, 31) with the matrix bit.
                zp.AutoMatrixDataToInspectionZones(zones, true);
                Assert.Equal(1u, Get(zones, W - 1 - 10, H - 1 - 8));
                Assert.Equal(0x101u, Get(zones, W - 1 - 50, H - 1 - 8));
            }
        }

        [Fact]
        public void MagicWand_SelectsTheConnectedAreaWithinTheTolerance()
        {
            var zp = Setup();
            var reference = GD.Memory.mReference;
            // Turns the upper-left label into three steps: gray 0x20 at x 6..15, 0x30 at x 16..19
            // and 0x80 at x 20..25.
            for (int y = 4; y < 16; y++)
                for (int x = 6; x < 26; x++)
                    Set(reference, x, y, x < 16 ? 0xFF202020u : x < 20 ? 0xFF303030u : 0xFF808080u);
            zp.ReInitialize();
            ZoneEditorUndoRedo.Clear();

            // The seed (8, 6) is in the 0x20 part. The checks below show that a gray difference of
            // 16 is accepted and 96 is refused.
            zp.MagicWandProcessing(new System.Windows.Point(8, 6), 1);
            zp.UpdateDrawnObjectsInZoneEditor(false);

            var zones = zp.UserDrawnZonesImage.Bitmap;
            int matrix = DrawPenCommand.PenColorMatrix.ToArgb();
            Assert.Equal(matrix, zones.GetPixel(6, 4).ToArgb());
            Assert.Equal(matrix, zones.GetPixel(19, 15).ToArgb());    // 16 gray values off the seed: within 20
            Assert.NotEqual(matrix, zones.GetPixel(20, 8).ToArgb());  // 96 off: outside
            // (10, 20) is web below the block and is not connected to the seed.
            Assert.NotEqual(matrix, zones.GetPixel(10, 20).ToArgb());
            ZoneEditorUndoRedo.Clear();
        }

        [Fact]
        public void PixelMap_ShiftedOnCompleteEditing_SavedAndLoadedBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ZoneProcessingTest_" + System.Guid.NewGuid().ToString("N"));
            try
            {
                var zp = Setup();
                // Loading from the still-empty folder fails, yet CompleteEditing's save is later
                // found in this same folder.
                GD.LoadZonePixelMap(folder);
                zp.UserDrawnZonesImage.FillRectangle(DrawPenCommand.BrushMatrix, new Rectangle(8, 6, 4, 4));
                zp.UserDrawnZonesImage.FillRectangle(DrawPenCommand.BrushMatrix, new Rectangle(0, 0, 2, 2));
                zp.CurrentPixelmapOffset = new System.Windows.Vector(-3, -2);   // zones move 3 right, 2 down
                // CompleteEditing applies the offset and saves: the block drawn at (8, 6) turns up
                // at (11, 8), and its old corner is white.
                zp.CompleteEditing();

                GD.Memory.mZonePixelMap.Clear(255);
                Assert.True(GD.LoadZonePixelMap(folder));
                Assert.Equal((uint)DrawPenCommand.PenColorMatrix.ToArgb(), Get(GD.Memory.mZonePixelMap, 11, 8));
                Assert.Equal(0xFFFFFFFFu, Get(GD.Memory.mZonePixelMap, 8, 6));
                Assert.Equal((uint)DrawPenCommand.PenColorMatrix.ToArgb(), Get(GD.Memory.mZonePixelMap, 3, 2)); // a zone at the image origin moves too

                zp.DiscardZonePixelMap();
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ZonesIntoInspectionBuffer_MarkMatrixSecondaryAndMask()
        {
            var zp = Setup();
            var map = GD.Memory.mZonePixelMap;
            map.ColumnsInUse = W;
            map.RowsInUse = H;
            // Clear(255) sets every byte to 255, so untouched map pixels read as white.
            map.Clear(255);
            Set(map, 2, 2, (uint)DrawPenCommand.PenColorMatrix.ToArgb());
            Set(map, 3, 2, (uint)DrawPenCommand.PenColorSecondary.ToArgb());
            Set(map, 4, 2, (uint)DrawPenCommand.PenColorMask.ToArgb());
            using (var zones = new ExclusiveNativeBuffer(0, W, H) { ColumnsInUse = W, RowsInUse = H })
            {
                // Each word starts with lane byte 0x21. Matrix adds 0x100 and secondary adds
                // 0x200, while mask replaces the whole word with 0x400.
                zones.Fill(0x21);
                zp.CopyZonesToInspectionBuffer(zones);
                Assert.Equal(0x121u, Get(zones, 2, 2));   // matrix bit, lane byte kept
                Assert.Equal(0x221u, Get(zones, 3, 2));   // secondary bit, lane byte kept
                Assert.Equal(0x400u, Get(zones, 4, 2));   // mask: lane 0, not inspected
                Assert.Equal(0x21u, Get(zones, 5, 2));
            }
        }

        [Fact]
        public void DrawnContour_SnapsToNearbyContourLinesOnly()
        {
            var zp = Setup();
            var drawn = new List<LineStruct> { new LineStruct(0, 0, 0, 20) };
            // The drawn start (3, 10) is 3 pixels from the vertical line at x 0 and snaps onto it,
            // giving (0, 10). The end (30, 10) has no line nearby and stays where it is.
            Assert.Equal(new LineStruct(0, 10, 30, 10), zp.PostProcessDrawnContour(new LineStruct(3, 10, 30, 10), drawn));
        }
    }
}
