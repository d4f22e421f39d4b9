// Stand-in for the maker's ImageUI assembly: DrawingLineInfo, one stroke drawn in the zone editor (line, thickness, end squares).
using System;
using System.Drawing;

namespace ImageUI
{
    public class DrawingLineInfo
    {
        public DrawingLineInfo(LineStruct line, double strokeThickness)
        {
            Line = line;
            StrokeThickness = strokeThickness;
        }

        public LineStruct Line { get; private set; }

        public double StrokeThickness { get; private set; }

        public Point P1 { get { return new Point(Line.X1, Line.Y1); } }

        public Point P2 { get { return new Point(Line.X2, Line.Y2); } }

        /// <summary>Square of the stroke's thickness centred on the first end point.</summary>
        public Rectangle R1 { get { return EndSquare(P1); } }

        /// <summary>Square of the stroke's thickness centred on the second end point.</summary>
        public Rectangle R2 { get { return EndSquare(P2); } }

        public void AddOffsetToLine(Point offset)
        {
            Line = new LineStruct(Line.X1 + offset.X, Line.Y1 + offset.Y, Line.X2 + offset.X, Line.Y2 + offset.Y);
        }

        private Rectangle EndSquare(Point p)
        {
            int side = Math.Max(1, (int)Math.Round(StrokeThickness));
            return new Rectangle(p.X - side / 2, p.Y - side / 2, side, side);
        }
    }
}
