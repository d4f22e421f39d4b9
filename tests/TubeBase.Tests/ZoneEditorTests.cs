/*
 * Tests the zone editor's static undo/redo stack and how the zone pixel map is saved, loaded and
 * removed. The undo/redo stack is shared static state, so each drawing test calls Clear before and
 * after; otherwise commands from one test would appear in another's rendering. Render replays the
 * current command list onto a fresh white 40 x 30 bitmap, Argb samples one pixel from it, and
 * Stroke records one pen or eraser line as a single undo step. The pixel map test swaps the global
 * GD.Memory for a small instance and restores the old one in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using ImageUI;
using Native;
using TubeBase.Commands;
using TubeContracts.Enums;
using Xunit;
using Image = TubeBase.ImageProcessing.Image;
using Region = TubeBase.ImageProcessing.Region;

namespace TubeBase.Tests
{
    public class ZoneEditorTests
    {
        /// <summary>
        /// Replays every recorded command into a new bitmap. The flag picks the rendering used
        /// before label extraction, which the first test shows to include the contour's erase band
        /// and a different contour colour.
        /// </summary>
        static Bitmap Render(bool beforeLabelExtraction = false)
        {
            var bitmap = new Bitmap(40, 30, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                if (beforeLabelExtraction)
                    ZoneEditorUndoRedo.DoBeforeLabelExtraction(g);
                else
                    ZoneEditorUndoRedo.Do(g);
            }
            return bitmap;
        }

        /// <summary>
        /// Renders anew for each sampled pixel, so every assertion sees the stack as it is at the
        /// moment of the call.
        /// </summary>
        static int Argb(int x, int y, bool beforeLabelExtraction = false)
        {
            using (var bitmap = Render(beforeLabelExtraction))
                return bitmap.GetPixel(x, y).ToArgb();
        }

        /// <summary>
        /// Adding the line and then finishing the command makes the stroke one undo step. With
        /// eraser true the stroke paints white over earlier strokes.
        /// </summary>
        static void Stroke(int x1, int y1, int x2, int y2, double thickness, bool eraser, ZoneType zone = ZoneType.Matrix)
        {
            ZoneEditorUndoRedo.AddLineInfoForCombinedCommand(new DrawingLineInfo(new LineStruct(x1, y1, x2, y2), thickness), eraser, zone);
            ZoneEditorUndoRedo.FinishCommand();
        }

        [Fact]
        public void DrawingCommands_DrawEraseAndContour_UndoRedoRestoreEachStep()
        {
            int matrix = DrawPenCommand.PenColorMatrix.ToArgb(), white = Color.White.ToArgb();
            ZoneEditorUndoRedo.Clear();
            // A pen stroke along y = 10 from x 5 to 30, then a 5-thick eraser over x 15..20, so
            // (8, 10) keeps the matrix colour while (17, 10) is cleared.
            Stroke(5, 10, 30, 10, 3, false);
            Stroke(15, 10, 20, 10, 5, true);
            var contour = new LineStruct(2, 20, 35, 20);
            ZoneEditorUndoRedo.AddCommand(new DrawContourCommand(new DrawingLineInfo(contour, 1)));

            Assert.Equal(matrix, Argb(8, 10));
            Assert.Equal(white, Argb(17, 10));
            Assert.Equal(new List<LineStruct> { contour }, ZoneEditorUndoRedo.EdgeStrokes);
            Assert.Equal(DrawContourCommand.ContourDrawingColorAfter.ToArgb(), Argb(10, 20));
            Assert.Equal(DrawContourCommand.ContourDrawingColorBefore.ToArgb(), Argb(10, 20, true));   // the contour over its erase band
            // (10, 18) is two rows above the 1-thick contour at y = 20, so it lies inside the
            // erase band but off the contour itself.
            Assert.Equal(DrawContourCommand.EraseDrawingColor.ToArgb(), Argb(10, 18, true));

            // Undo peels steps in reverse order: contour, then eraser (pixel 17 returns to
            // matrix), then pen. After the third undo nothing is left to undo.
            ZoneEditorUndoRedo.Undo();
            Assert.Empty(ZoneEditorUndoRedo.EdgeStrokes);
            ZoneEditorUndoRedo.Undo();
            Assert.Equal(matrix, Argb(17, 10));
            ZoneEditorUndoRedo.Undo();
            Assert.Equal(white, Argb(8, 10));
            Assert.False(ZoneEditorUndoRedo.CanUndo);

            // Two redos restore the pen and eraser strokes. The contour is still waiting on the
            // redo side, so CanRedo stays true.
            ZoneEditorUndoRedo.Redo();
            ZoneEditorUndoRedo.Redo();
            Assert.Equal(matrix, Argb(8, 10));
            Assert.Equal(white, Argb(17, 10));
            Assert.True(ZoneEditorUndoRedo.CanRedo);
            ZoneEditorUndoRedo.Clear();
        }

        [Fact]
        public void DrawingCommands_NewCommandDropsRedo_AndShiftMovesStrokesAndRegions()
        {
            ZoneEditorUndoRedo.Clear();
            // The undone Mask stroke is followed by a new Secondary stroke, and recording it must
            // empty the redo side.
            Stroke(5, 5, 10, 5, 1, false, ZoneType.Mask);
            ZoneEditorUndoRedo.Undo();
            Stroke(5, 5, 10, 5, 1, false, ZoneType.Secondary);
            Assert.False(ZoneEditorUndoRedo.CanRedo);

            using (var gray = new GrayImage(40, 30))
            {
                // Fills a 4 x 3 block at x 20..23, y 2..4 with 0. The region built from it is
                // drawn as a Matrix zone and covers (21, 3).
                gray.FillRect(20, 2, 4, 3, 0);
                ZoneEditorUndoRedo.AddCommand(new DrawRegionCommand(new Region(gray.Pointer, gray.Stride, gray.Width, gray.Height, 0), (int)ZoneType.Matrix));
            }
            Assert.Equal(DrawPenCommand.PenColorMatrix.ToArgb(), Argb(21, 3));

            // Shift moves strokes and regions alike by (2, 10): the secondary stroke at (7, 5)
            // lands on (9, 15) and the region pixel (21, 3) lands on (23, 13), leaving both old
            // spots white.
            ZoneEditorUndoRedo.Shift(new Point(2, 10));
            Assert.Equal(Color.White.ToArgb(), Argb(7, 5));
            Assert.Equal(DrawPenCommand.PenColorSecondary.ToArgb(), Argb(9, 15));
            Assert.Equal(Color.White.ToArgb(), Argb(21, 3));
            Assert.Equal(DrawPenCommand.PenColorMatrix.ToArgb(), Argb(23, 13));
            ZoneEditorUndoRedo.Clear();
        }

        [Fact]
        public void ZonePixelMap_SavedToJobFolder_LoadsBackEqual_AndIsRemoved()
        {
            // A unique temporary folder keeps separate runs from seeing each other's saved maps.
            // The finally block deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "ZonePixelMapTest_" + System.Guid.NewGuid().ToString("N"));
            // GD.Memory is global, so the old instance is kept here; finally puts it back even
            // when an assertion fails.
            var memory = GD.Memory;
            try
            {
                using (GD.Memory = new tsMemory(16, 10, 1, 16, 4, 4, 1, 4, 4))
                using (var image = new Image(12, 8, false, "zones", true))
                {
                    var map = GD.Memory.mZonePixelMap;
                    map.ColumnsInUse = 12;
                    map.RowsInUse = 8;
                    Assert.False(GD.LoadZonePixelMap(folder));
                    image.FillRectangle(new SolidBrush(DrawPenCommand.PenColorMatrix), new Rectangle(1, 1, 4, 3));
                    image.FillRectangle(new SolidBrush(DrawPenCommand.PenColorMask), new Rectangle(7, 4, 3, 3));
                    GD.SaveZonePixelMap(image);
                    // Saving also writes the image into the in-memory map: (8, 5) lies in the mask
                    // rectangle x 7..9, y 4..6.
                    Assert.Equal(DrawPenCommand.PenColorMask.ToArgb(), Cell(map, 8, 5));

                    // Clearing the map first shows that the values compared below come from the
                    // file, not from what was left in memory.
                    map.Clear();
                    Assert.True(GD.LoadZonePixelMap(folder));
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 12; x++)
                            Assert.Equal(image.Bitmap.GetPixel(x, y).ToArgb(), Cell(map, x, y));

                    // Removing with true whitens the in-memory map and leaves a file named
                    // RestorableFileName in the folder, yet a later load finds no map.
                    GD.RemoveZonePixelMap(folder, true);
                    Assert.Equal(Color.White.ToArgb(), Cell(map, 2, 2));
                    Assert.True(File.Exists(Path.Combine(folder, nqZonePixelMapFile.RestorableFileName)));
                    Assert.False(GD.LoadZonePixelMap(folder));
                }
            }
            finally
            {
                GD.Memory = memory;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Reads the 32-bit pixel at byte offset y * Stride + x * 4. For example, with a stride of
        /// 64, (8, 5) reads offset 5 * 64 + 32 = 352.
        /// </summary>
        static int Cell(ExclusiveNativeBuffer buffer, int x, int y)
        {
            return System.Runtime.InteropServices.Marshal.ReadInt32(buffer.MemoryPtr, y * buffer.Stride + x * 4);
        }
    }
}
