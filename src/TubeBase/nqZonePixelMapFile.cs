using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Native;
using Image = TubeBase.ImageProcessing.Image;

namespace TubeBase
{
    /// <summary>
    /// The zone pixel map of a job (the zones drawn in the zone editor, one 32-bit colour a pixel, white where there is no zone)
    /// as an image file in the job folder.
    /// </summary>
    public static class nqZonePixelMapFile
    {
        public const string FileName = "ZonePixelMap.png";

        /// <summary>
        /// A map discarded as restorable is kept under this name (replacing the one kept before).
        /// </summary>
        public const string RestorableFileName = "ZonePixelMap.restorable.png";

        /// <summary>
        /// Fills the used area of aBuffer with the map of the job folder aFolder (white beyond the stored map).
        /// Returns false when the folder holds no map: the buffer is then all white.
        /// </summary>
        public static unsafe bool Load(ExclusiveNativeBuffer aBuffer, string aFolder)
        {
            aBuffer.Clear(255);
            string file = Path.Combine(aFolder, FileName);
            if (!File.Exists(file))
            {
                return false;
            }
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
            using (var bitmap = new Bitmap(stream))
            {
                int width = Math.Min(bitmap.Width, aBuffer.ColumnsInUse);
                int height = Math.Min(bitmap.Height, aBuffer.RowsInUse);
                if (width > 0 && height > 0)
                {
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    CopyRows(data.Scan0, data.Stride, aBuffer, width, height);
                    bitmap.UnlockBits(data);
                }
            }
            return true;
        }

        /// <summary>
        /// Takes aImage (32-bit) as the map: copies it into aBuffer (as far as the buffer reaches) and writes it to the job folder aFolder.
        /// </summary>
        public static unsafe void Save(Image aImage, ExclusiveNativeBuffer aBuffer, string aFolder)
        {
            if (aImage.IsGray)
            {
                throw new ArgumentException("The zone pixel map is a 32-bit colour image.", nameof(aImage));
            }
            int width = Math.Min(aImage.Width, aBuffer.Width);
            int height = Math.Min(aImage.Height, aBuffer.Height);
            aBuffer.Clear(255);
            aBuffer.ColumnsInUse = width;
            aBuffer.RowsInUse = height;
            BitmapData data = aImage.Lock();
            CopyRows(data.Scan0, data.Stride, aBuffer, width, height);
            aImage.Unlock(data);

            Directory.CreateDirectory(aFolder);
            aImage.Bitmap.Save(Path.Combine(aFolder, FileName), ImageFormat.Png);
        }

        /// <summary>
        /// Removes the map from the job folder aFolder; with aRestorable it is kept as <see cref="RestorableFileName"/>.
        /// </summary>
        public static void Remove(string aFolder, bool aRestorable)
        {
            string file = Path.Combine(aFolder, FileName);
            string restorable = Path.Combine(aFolder, RestorableFileName);
            if (aRestorable && File.Exists(file))
            {
                File.Delete(restorable);
                File.Move(file, restorable);
            }
            else
            {
                File.Delete(file);
            }
        }

        private static unsafe void CopyRows(IntPtr aSource, int aSourceStride, ExclusiveNativeBuffer aBuffer, int aWidth, int aHeight)
        {
            aBuffer.Lock();
            try
            {
                for (int y = 0; y < aHeight; y++)
                {
                    Buffer.MemoryCopy((byte*)aSource + (long)y * aSourceStride, (byte*)aBuffer.MemoryPtr + (long)y * aBuffer.Stride, aBuffer.Stride, aWidth * 4L);
                }
            }
            finally
            {
                aBuffer.Unlock();
            }
        }
    }
}
