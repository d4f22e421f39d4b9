/*
 * Draws a single contour line segment onto a Graphics target. Execute picks its pen from the
 * static ExecutesBeforeLabelExtraction flag: a 1-pixel orange pen while the flag is true, and a
 * 2-pixel near-white pen once it is false. PreliminaryExecute draws the same segment with a
 * 5-pixel red pen. The flag and all three pens are static, so every instance shares them and
 * switching the flag changes all later drawing.
 */
using ImageUI;
using System.Drawing;

namespace TubeBase.Commands
{
    public class DrawContourCommand : DrawLinesCommand
    {
        /// <summary>
        /// Static, so setting it switches the pen for every DrawContourCommand at once, including
        /// already-created commands when they are executed again.
        /// </summary>
        public static bool ExecutesBeforeLabelExtraction { get; set; }

        public DrawContourCommand(DrawingLineInfo line) : base(line) { }

        /// <summary>
        /// The command is built from one line, so the first entry of the inherited list is the only
        /// segment it draws.
        /// </summary>
        public DrawingLineInfo Line => lines[0];

        protected Pen CurrentContourDrawingPen => ExecutesBeforeLabelExtraction ? contourDrawingPenBefore : contourDrawingPenAfter;

        public static readonly Color ContourDrawingColorBefore = Color.Orange;
        public static readonly Color EraseDrawingColor = Color.Red;
        public static readonly Color ContourDrawingColorAfter = Color.FromArgb(255, 255, 240);
        private static Pen contourDrawingPenBefore = new Pen(ContourDrawingColorBefore, 1.0f);
        private static Pen contourDrawingPenAfter = new Pen(ContourDrawingColorAfter, 2.0f);
        /// <summary>
        /// Five pixels wide, so it covers the thinner contour pens drawn over the same segment.
        /// </summary>
        private static Pen eraseContourDrawingPen = new Pen(EraseDrawingColor, 5.0f);

        public override void Execute(object o)
        {
            (o as Graphics).DrawLine(CurrentContourDrawingPen, Line.P1, Line.P2);
        }

        public override void PreliminaryExecute(object o)
        {
            (o as Graphics).DrawLine(eraseContourDrawingPen, Line.P1, Line.P2);
        }
    }
}
