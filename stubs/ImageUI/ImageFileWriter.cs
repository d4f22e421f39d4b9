// Stand-in for the maker's ImageUI assembly: ImageFileWriter, saving a WPF WriteableBitmap as an image file.
using System.IO;
using System.Windows.Media.Imaging;

namespace ImageUI.WpfControls
{
    public static class ImageFileWriter
    {
        /// <summary>Saves the bitmap in the format its extension names (.png, .jpg/.jpeg, .tif/.tiff; bitmap otherwise).</summary>
        public static void SaveWriteable(WriteableBitmap writeable, string path)
        {
            BitmapEncoder encoder;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": encoder = new PngBitmapEncoder(); break;
                case ".jpg":
                case ".jpeg": encoder = new JpegBitmapEncoder(); break;
                case ".tif":
                case ".tiff": encoder = new TiffBitmapEncoder(); break;
                default: encoder = new BmpBitmapEncoder(); break;
            }
            encoder.Frames.Add(BitmapFrame.Create(writeable));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }
    }
}
