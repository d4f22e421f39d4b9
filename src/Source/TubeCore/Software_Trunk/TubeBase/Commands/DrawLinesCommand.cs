/*
 * Drawing commands for a zone editor that paint onto a Graphics passed in as a plain object.
 * Line-based commands keep a list of DrawingLineInfo strokes: DrawLinesCommand stores them and
 * shifts them on Move, and DrawPixelBasedCommand draws each one with a pen and brush chosen by its
 * subclass. DrawPenCommand picks that pen and brush from static per-zone arrays built once in its
 * static constructor. DrawRegionCommand renders an ImageProcessing.Region through a color remap
 * whose target colors come from DrawPenCommand.Pens, so both kinds of command share one zone
 * palette. Every command can be moved, which lets the undo history shift all drawn content
 * together.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using ImageUI;
using TubeContracts.Enums;
using TubeContracts.Pattern;
using Image = System.Drawing.Image;

namespace TubeBase.Commands
{
    public abstract class DrawLinesCommand : IMoveableObjectCommand
    {
        /// <summary>
        /// The list-taking constructor copies the items into this list, so later changes to the
        /// caller's list do not change the command.
        /// </summary>
        protected List<DrawingLineInfo> lines = new List<DrawingLineInfo>();
        public DrawLinesCommand(List<DrawingLineInfo> lines)
        {
            this.lines.AddRange(lines);
        }
        public DrawLinesCommand(DrawingLineInfo line)
        {
            lines.Add(line);
        }

        public abstract void Execute(object o);
        public abstract void PreliminaryExecute(object o);

        /// <summary>
        /// Adds the same offset p to every stored line; ZoneEditorUndoRedo.Shift calls this on each
        /// command in both history lists.
        /// </summary>
        public void Move(Point p)
        {
            foreach (var line in lines)
            {
                line.AddOffsetToLine(p);
            }
        }

        /// <summary>
        /// True when no line was ever added; ZoneEditorUndoRedo.FinishCommand uses it to keep empty
        /// strokes out of the undo history.
        /// </summary>
        public bool IsEmpty
        {
            get { return (lines.Count == 0); }
        }

    };

    public class DrawPenCommand : DrawPixelBasedCommand
    {
        /// <summary>
        /// The unchecked cast is needed because these ARGB literals exceed int.MaxValue; the
        /// leading FF byte makes each color fully opaque.
        /// </summary>
        public static readonly Color BackgroundColor = Color.FromArgb(unchecked((int)0xFFFFFFFF));
        public static readonly Color PenColorMatrix = Color.FromArgb(unchecked((int)0xFF00FFF2));
        public static readonly Color PenColorSecondary = Color.FromArgb(unchecked((int)0xFFFF00F1));
        public static readonly Color PenColorMask = Color.FromArgb(unchecked((int)0xFFFFFF00));

        public static Brush BrushMatrix { get {return Brushes[(int)ZoneType.Matrix];} }

        /// <summary>
        /// Pens and Brushes share one palette and are indexed by (int)ZoneType, both here and in
        /// DrawRegionCommand's color maps.
        /// </summary>
        private static readonly Brush[] Brushes;
	    public static readonly Pen[] Pens;

        // static initializers are executed before the type is used for the first time - for variables and methods of the same class.
        static DrawPenCommand()
        {
            var colors = PenColorsFromZoneType();
            Pens = new[] { new Pen(colors[ (int)ZoneType.Mask]), new Pen(colors[ (int)ZoneType.Matrix]), new Pen(colors[ (int)ZoneType.Secondary]) };
            Brushes = new Brush[] { new SolidBrush(colors[ (int)ZoneType.Mask]), new SolidBrush(colors[ (int)ZoneType.Matrix]), new SolidBrush(colors[ (int)ZoneType.Secondary]) };
        }
        /// <summary>
        /// The zone type cast to int, used as an index into the static Pens and Brushes arrays.
        /// </summary>
        private int zoneTypeIndex;

        public DrawPenCommand(List<DrawingLineInfo> lines, ZoneType zoneType)
            : base(lines)
        {
            zoneTypeIndex = (int)zoneType;
        }

        /// <summary>
        /// Puts the colors in Mask, Matrix, Secondary order; the static constructor then reads this
        /// array at each zone's (int)ZoneType.
        /// </summary>
        static Color[] PenColorsFromZoneType()
        {
            return new[] { PenColorMask, PenColorMatrix, PenColorSecondary };
        }        

        public override Brush Brush
        {
            get {
                return Brushes[zoneTypeIndex];
            }
        }

        public override Pen Pen
        {
            get {
	            return Pens[zoneTypeIndex];
            }
        }
    }

    public abstract class DrawPixelBasedCommand : DrawLinesCommand
    {
		public abstract Pen Pen { get; }
		public abstract Brush Brush { get; }

        public DrawPixelBasedCommand(List<DrawingLineInfo> lines)
            : base(lines)
        {
        }

        #region ICommand Members

        /// <summary>
        /// Takes the Graphics from the object parameter. For each line, the pen width is set just
        /// before the draw call because Pen is static and shared by every command of the same zone.
        /// Without that step the width left by another command would be used. The two FillRectangle
        /// calls then paint the end rectangles R1 and R2 with the matching brush.
        /// </summary>
        public override void Execute(object o)
        {
            Graphics g = o as Graphics;
            foreach (var line in lines) 
            {
                Pen.Width = (float)line.StrokeThickness;

                // draw by changing StrokeThickness is better drawing of endpoints in contrast to doing it manually calling g.FillRectangle
                g.DrawLine( Pen , line.P1 , line.P2 );
                
                g.FillRectangle(Brush, line.R1); 
                g.FillRectangle(Brush, line.R2);
            }
        }

        /// <summary>
        /// Does nothing: pixel strokes only paint in Execute, although
        /// ZoneEditorUndoRedo.DoBeforeLabelExtraction calls this method on every command.
        /// </summary>
        public override void PreliminaryExecute(object o)
        {
        }

        #endregion

        /// <summary>
        /// Lets ZoneEditorUndoRedo grow its unfinished command one stroke at a time until
        /// FinishCommand commits it.
        /// </summary>
        public void AddLine(DrawingLineInfo line)
        {
            lines.Add(line);
        }
    }

    public class DrawRegionCommand : IMoveableObjectCommand
    {
        /// <summary>
        /// One remap table per zone index, in the same order as DrawPenCommand.Pens. White becomes
        /// Color.FromArgb(0), which has zero alpha, and black becomes the zone's pen color. A
        /// region therefore paints in its zone color and leaves the background showing. Building
        /// this list reads DrawPenCommand.Pens, so that type's static constructor runs first.
        /// </summary>
        protected List<ColorMap[]> colorMaps = new List<ColorMap[]> {
                new [] {
                    new ColorMap { OldColor = Color.White , NewColor = Color.FromArgb(0x0) },
                    new ColorMap { OldColor = Color.Black , NewColor = DrawPenCommand.Pens[(int)ZoneType.Mask].Color }                    
                },
                new [] {
                    new ColorMap { OldColor = Color.White , NewColor = Color.FromArgb(0x0) },
                    new ColorMap { OldColor = Color.Black , NewColor = DrawPenCommand.Pens[(int)ZoneType.Matrix].Color }                    
                },
                new [] {
                    new ColorMap { OldColor = Color.White , NewColor = Color.FromArgb(0x0) },
                    new ColorMap { OldColor = Color.Black , NewColor = DrawPenCommand.Pens[(int)ZoneType.Secondary].Color }                    
                },
            };

        protected ImageProcessing.Region region;
        private ImageAttributes imageAttributes = new ImageAttributes();
        
        public DrawRegionCommand(ImageProcessing.Region region, int zoneTypeIndex)
        {
            this.region = region;
            // Chooses the remap table by zone index; an index outside 0 to 2 throws here, in the
            // constructor.
            imageAttributes.SetRemapTable(colorMaps[zoneTypeIndex]);
        }

        /// <summary>
        /// Builds a temporary image from the region and draws it over the region's bounding box,
        /// recoloring it through the remap table. The temporary image is disposed after every call.
        /// </summary>
        public void Execute(object o)
        {
            Graphics g = o as Graphics;
            var bm=
            new ImageProcessing.Image(region , false, null, "fromRegion");

            Rectangle boundingBox = region.BoundingBox;
            g.DrawImage(bm.Bitmap  , boundingBox , 0 , 0 , boundingBox.Width , boundingBox.Height , GraphicsUnit.Pixel , imageAttributes);
            bm.Dispose();
        }

        public void PreliminaryExecute(object parameter)
        {

        }

        /// <summary>
        /// Moves the region itself, so the next Execute draws it at the new bounding box.
        /// </summary>
        public void Move(Point p)
        {
            region.Move(p);
        }
    }
}
