/*
 * Wraps a WPF WriteableBitmap in Bgr32 format created at the system DPI, which is read through
 * reflection. It can be built from a size, a size with a fill colour, an existing bitmap or a
 * 32-bit Image whose pixels are copied in. Direct writes to the back buffer go between Lock and
 * Unlock, where Unlock marks the changed area dirty. Save writes a BMP file from a copy of the
 * bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TubeBase.ImageProcessing
{
    public class WpfImage
    {
        protected WriteableBitmap writeable;

        public WpfImage(int width, int height)
        {
            // Bgr32 uses 4 bytes per pixel, and the fourth byte is not shown.
            writeable = new WriteableBitmap(width, height, SystemParametersDpiX, SystemParametersDpiY, PixelFormats.Bgr32, null);
        }

        public WpfImage(int width, int height, System.Drawing.Color fillColor)
            : this(width, height)
        {
            Int32Rect rect = new Int32Rect(0, 0, width, height);
            writeable.Lock();
            // The fill length is stride times height in long arithmetic, so the row padding is
            // covered too.
            ImageTask.FillImageData(writeable.BackBuffer, fillColor.ToArgb(), (long)writeable.BackBufferStride * height);
            writeable.AddDirtyRect(rect);
            writeable.Unlock();
        }

        /// <summary>
        /// The given bitmap is used as is, so changes made here show in the caller's bitmap.
        /// </summary>
        public WpfImage(WriteableBitmap wb)
        {
            writeable = wb;
        }

        public static int SystemParametersDpiX
        {
            get
            {
                // Reads the non-public static property DpiX through reflection and casts it to
                // int.
                return (int)typeof(SystemParameters).GetProperty("DpiX", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null, null);
            }
        }

        public static int SystemParametersDpiY
        {
            get
            {
                // The vertical value comes from the non-public property named Dpi.
                return (int)typeof(SystemParameters).GetProperty("Dpi", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null, null);
            }
        }

        public WpfImage(Image image)
        {
            // Only 32-bit color images fit the Bgr32 layout.
            if (image.IsGray) throw new NotSupportedException("Only 32-bit color images are supported as a WpfImage!");
            WriteableBitmap wb = new WriteableBitmap(image.Width, image.Height, SystemParametersDpiX, SystemParametersDpiY, PixelFormats.Bgr32, null);
            BitmapData argbD = image.Lock();
            Rectangle domain = image.Domain;
            Int32Rect rect = new Int32Rect(domain.Left, domain.Top, domain.Width, domain.Height);
            // Copies the image domain with the source's own stride, over a buffer of stride times
            // height bytes.
            wb.WritePixels(rect, argbD.Scan0, argbD.Stride * argbD.Height, argbD.Stride);
            image.Unlock(argbD);
            writeable = wb;
        }

        public double Width { get { return writeable.Width; } }

        public double Height { get { return writeable.Height; } }

        /// <summary>
        /// The back-buffer stride in bytes, returned as a double.
        /// </summary>
        public double Stride { get { return writeable.BackBufferStride; } }

        public WriteableBitmap Writeable { get { return writeable; } }

        public void Lock()
        {
            writeable.Lock();
        }

        public void Unlock(Int32Rect? rect = null)
        {
            // Without a rectangle, the whole bitmap is marked dirty.
            if (rect == null) rect = new Int32Rect(0, 0, (int)writeable.Width, (int)writeable.Height);
            writeable.AddDirtyRect((Int32Rect)rect);
            writeable.Unlock();
        }

        public void Save(string filename)
        {
            // The clone is encoded, so the live bitmap is not used during the save; an empty
            // filename writes no file.
            WriteableBitmap writable = writeable.Clone();
            if (filename != string.Empty)
            {
                // FileMode.Create replaces any existing file.
                using (FileStream fs = new FileStream(filename, FileMode.Create))
                {
                    BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(writable));
                    encoder.Save(fs);
                }
            }
        }
    }
}
