/*
 * Eraser drawing command that gives the pixel-based drawing base a white brush and pen, so the
 * base's pixel drawing paints white along the given lines.
 */
using ImageUI;
using System.Collections.Generic;
using System.Drawing;

namespace TubeBase.Commands
{
    public class DrawEraserCommand : DrawPixelBasedCommand
    {
        public DrawEraserCommand(List<DrawingLineInfo> lines) : base(lines) { }

        private static readonly Color EraserColor = Color.FromArgb(255, 255, 255);
        private static readonly Brush EraserBrush = new SolidBrush(EraserColor);
        private static readonly Pen EraserPen = new Pen(EraserColor);

        public override Brush Brush => EraserBrush;
        public override Pen Pen => EraserPen;
    }
}
