using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ImageUI;
using TubeBase.Commands;
using TubeContracts.Enums;
using Xunit;
using Region = TubeBase.ImageProcessing.Region;

namespace TubeBase.Tests
{
    public class ZoneEditorTests
    {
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

        static int Argb(int x, int y, bool beforeLabelExtraction = false)
        {
            using (var bitmap = Render(beforeLabelExtraction))
                return bitmap.GetPixel(x, y).ToArgb();
        }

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
            Stroke(5, 10, 30, 10, 3, false);
            Stroke(15, 10, 20, 10, 5, true);
            var contour = new LineStruct(2, 20, 35, 20);
            ZoneEditorUndoRedo.AddCommand(new DrawContourCommand(new DrawingLineInfo(contour, 1)));

            Assert.Equal(matrix, Argb(8, 10));
            Assert.Equal(white, Argb(17, 10));
            Assert.Equal(new List<LineStruct> { contour }, ZoneEditorUndoRedo.EdgeStrokes);
            Assert.Equal(white, Argb(10, 20));                                                   // contours show only before label extraction
            Assert.Equal(DrawContourCommand.EraseDrawingColor.ToArgb(), Argb(10, 20, true));

            ZoneEditorUndoRedo.Undo();
            Assert.Empty(ZoneEditorUndoRedo.EdgeStrokes);
            ZoneEditorUndoRedo.Undo();
            Assert.Equal(matrix, Argb(17, 10));
            ZoneEditorUndoRedo.Undo();
            Assert.Equal(white, Argb(8, 10));
            Assert.False(ZoneEditorUndoRedo.CanUndo);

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
            Stroke(5, 5, 10, 5, 1, false, ZoneType.Mask);
            ZoneEditorUndoRedo.Undo();
            Stroke(5, 5, 10, 5, 1, false, ZoneType.Secondary);
            Assert.False(ZoneEditorUndoRedo.CanRedo);

            using (var gray = new GrayImage(40, 30))
            {
                gray.FillRect(20, 2, 4, 3, 0);
                ZoneEditorUndoRedo.AddCommand(new DrawRegionCommand(new Region(gray.Pointer, gray.Stride, gray.Width, gray.Height, 0), (int)ZoneType.Matrix));
            }
            Assert.Equal(DrawPenCommand.PenColorMatrix.ToArgb(), Argb(21, 3));

            ZoneEditorUndoRedo.Shift(new Point(2, 10));
            Assert.Equal(Color.White.ToArgb(), Argb(7, 5));
            Assert.Equal(DrawPenCommand.PenColorSecondary.ToArgb(), Argb(9, 15));
            Assert.Equal(Color.White.ToArgb(), Argb(21, 3));
            Assert.Equal(DrawPenCommand.PenColorMatrix.ToArgb(), Argb(23, 13));
            ZoneEditorUndoRedo.Clear();
        }

        [Fact]
        public void DrawnContour_SnapsEndPointsToNearbyLinesOnly()
        {
            var drawn = new List<LineStruct> { new LineStruct(0, 0, 0, 20) };
            Assert.Equal(new LineStruct(0, 10, 30, 10), GraphicCalculations.ConnectToClosestLine(new LineStruct(3, 10, 30, 10), drawn, 5));
            Assert.Equal(new LineStruct(8, 10, 30, 10), GraphicCalculations.ConnectToClosestLine(new LineStruct(8, 10, 30, 10), drawn, 5));
        }
    }
}
