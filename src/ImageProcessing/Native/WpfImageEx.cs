/*
 * Adds filled-shape drawing to a WPF writeable bitmap through an Image wrapped around the bitmap's
 * back buffer. Each fill locks the bitmap, draws through the wrapper, marks the whole surface
 * dirty and unlocks it so WPF shows the change.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Int32Rect = System.Windows.Int32Rect;

namespace TubeBase.ImageProcessing
{
    public class WpfImageEx : WpfImage
    {
        protected Image gdiImage;
        protected CopyImagePart copyTask = new CopyImagePart();

        public WpfImageEx(int width, int height) : base(width, height)
        {
            InitializeGdiImage(width, height);
        }

        public WpfImageEx(Image image) : base(image)
        {
            // The base constructor has already copied the image, so the size is taken from the
            // resulting bitmap.
            InitializeGdiImage((int)writeable.Width, (int)writeable.Height);
        }

        protected void InitializeGdiImage(int width, int height)
        {
            // The back-buffer pointer is captured once, and the fills write through it only
            // between Lock and Unlock.
            gdiImage = new Image(writeable.BackBuffer, width , height , false, "gdiBuffer");
        }

        /// <summary>
        /// Truncates the double bitmap size to whole pixels.
        /// </summary>
        protected Size Size { get { return new Size((int)Width, (int)Height); } }

        public void FillRectangle(Brush brush, Rectangle rectangle)
        {
            Size size = Size;
            writeable.Lock();
            gdiImage.FillRectangle(brush, rectangle);
            // The whole surface is marked dirty, not just the filled rectangle.
            writeable.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
            writeable.Unlock();
        }

        public void FillEllipse(Brush brush, Rectangle rectangle)
        {
            Size size = Size;
            writeable.Lock();
            gdiImage.FillEllipse(brush, rectangle);
            writeable.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
            writeable.Unlock();
        }

        public void FillPolygon(Brush brush, Point[] points)
        {
            Size size = Size;
            writeable.Lock();
            gdiImage.FillPolygon(brush, points);
            writeable.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
            writeable.Unlock();
        }

    }
}
