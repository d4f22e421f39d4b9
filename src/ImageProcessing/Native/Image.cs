using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// GDI+ bitmap that the image tasks work on: 8-bit gray (indexed with a gray palette, rows padded to 4 bytes) or 32-bit BGRA.
    /// It either wraps memory given by the caller (which stays the caller's) or holds its own bitmap.
    /// </summary>
    public class Image : IDisposable
    {
        /// <summary>
        /// Wraps existing pixel memory: 8-bit gray rows of <see cref="ImageTask.GetStrideGrayFromWidth"/> bytes, or 32-bit rows of width * 4 bytes.
        /// </summary>
        public Image(IntPtr scan0, int width, int height, bool isGray, string name)
        {
            int stride = isGray ? ImageTask.GetStrideGrayFromWidth(width) : width * sizeof(uint);
            Initialize(new Bitmap(width, height, stride, isGray ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb, scan0), name);
        }

        /// <summary>
        /// Takes the bitmap; a bitmap that is neither 8-bit indexed nor 32-bit ARGB is copied into a 32-bit ARGB one.
        /// </summary>
        public Image(Bitmap bitmap, string name)
        {
            if (bitmap.PixelFormat != PixelFormat.Format8bppIndexed && bitmap.PixelFormat != PixelFormat.Format32bppArgb)
            {
                Bitmap converted = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(converted))
                {
                    g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                }
                bitmap = converted;
            }
            Initialize(bitmap, name);
        }

        /// <summary>
        /// Creates an image of its own, black (zero) or, with <paramref name="clearWhite"/>, every byte 255.
        /// </summary>
        public Image(int width, int height, bool isGray, string name, bool clearWhite)
        {
            Initialize(new Bitmap(width, height, isGray ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb), name);
            Clear(clearWhite ? (byte)255 : (byte)0);
        }

        /// <summary>
        /// Draws a region as a gray image: region pixels 0, all others 255. The image covers the region's bounding box
        /// (or, with <paramref name="keepOffset"/>, the area from 0,0 to its bottom right corner), unless <paramref name="size"/> is given.
        /// </summary>
        public Image(Region region, bool keepOffset, Size? size, string name)
        {
            Rectangle box = region.BoundingBox;
            Size imageSize = size ?? (keepOffset ? new Size(box.Right, box.Bottom) : box.Size);
            Initialize(new Bitmap(Math.Max(1, imageSize.Width), Math.Max(1, imageSize.Height), PixelFormat.Format8bppIndexed), name);
            Clear(255);
            BitmapData data = Lock();
            region.ToImage(data.Scan0, data.Stride, Width, Height, keepOffset);
            Unlock(data);
        }

        public string Name { get; private set; }

        public Bitmap Bitmap { get; private set; }

        public int Width { get { return Bitmap.Width; } }

        public int Height { get { return Bitmap.Height; } }

        public bool IsGray { get; private set; }

        public Rectangle Domain { get { return new Rectangle(0, 0, Width, Height); } }

        public BitmapData Lock()
        {
            return Bitmap.LockBits(Domain, ImageLockMode.ReadWrite, Bitmap.PixelFormat);
        }

        public void Unlock(BitmapData data)
        {
            Bitmap.UnlockBits(data);
        }

        /// <summary>
        /// Sets every byte of the pixels to <paramref name="value"/> (255 makes a colour image opaque white).
        /// </summary>
        public unsafe void Clear(byte value)
        {
            BitmapData data = Lock();
            int bytesPerRow = IsGray ? Width : Width * sizeof(uint);
            for (int y = 0; y < Height; y++)
            {
                byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                for (int x = 0; x < bytesPerRow; x++)
                {
                    row[x] = value;
                }
            }
            Unlock(data);
        }

        /// <summary>
        /// Copies the pixels into an image of the same size and kind.
        /// </summary>
        public unsafe void CopyTo(Image target)
        {
            if (target.Width != Width || target.Height != Height || target.IsGray != IsGray)
            {
                throw new ArgumentException("CopyTo needs a target image of the same size and pixel format.", nameof(target));
            }
            BitmapData src = Lock();
            BitmapData dst = target.Lock();
            int bytesPerRow = IsGray ? Width : Width * sizeof(uint);
            for (int y = 0; y < Height; y++)
            {
                Buffer.MemoryCopy((byte*)src.Scan0 + (long)y * src.Stride, (byte*)dst.Scan0 + (long)y * dst.Stride, dst.Stride, bytesPerRow);
            }
            target.Unlock(dst);
            Unlock(src);
        }

        public void FillRectangle(Brush brush, Rectangle rectangle)
        {
            using (Graphics g = CreateGraphics())
            {
                g.FillRectangle(brush, rectangle);
            }
            Unlock(Lock());
        }

        public void FillEllipse(Brush brush, Rectangle rectangle)
        {
            using (Graphics g = CreateGraphics())
            {
                g.FillEllipse(brush, rectangle);
            }
            Unlock(Lock());
        }

        public void FillPolygon(Brush brush, Point[] points)
        {
            using (Graphics g = CreateGraphics())
            {
                g.FillPolygon(brush, points);
            }
            Unlock(Lock());
        }

        public void Dispose()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }

        private Graphics CreateGraphics()
        {
            if (IsGray) throw new NotSupportedException("Shapes can be drawn only into 32-bit colour images.");
            return Graphics.FromImage(Bitmap);
        }

        private void Initialize(Bitmap bitmap, string name)
        {
            Bitmap = bitmap;
            Name = name;
            IsGray = bitmap.PixelFormat == PixelFormat.Format8bppIndexed;
            if (IsGray)
            {
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < palette.Entries.Length; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = palette;
            }
        }
    }
}
