/*
 * Locks a 32-bit ARGB image and exposes raw byte addresses of its pixels, keeping the lock until
 * Dispose. Any other pixel format is unlocked again before the constructor throws.
 * GetLocationPointer finds a pixel with four bytes per pixel and the bitmap stride per line.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;


namespace TubeBase.ImageProcessing

{
    public unsafe class ImagePointer : IDisposable
    {
        public readonly byte* ImageStart;
        public readonly int PixelIncrement;
        public readonly int LineIncrement;

        private Image source;
        private BitmapData bitmapData;

        public ImagePointer(Image source)
        {
            this.source = source;
            bitmapData = source.Lock();
            if (bitmapData.PixelFormat == PixelFormat.Format32bppArgb)
            {
                PixelIncrement = 4;
            }
            else
            {
                // The lock is released before throwing, because the caller never gets an object it
                // could dispose.
                source.Unlock(bitmapData);
                this.source = null;
                throw new ArgumentException("this constructuor currently only supports Fromat32bppArgb");
            }
            ImageStart = (byte*)bitmapData.Scan0;
            LineIncrement = bitmapData.Stride;
        }

        public byte* GetLocationPointer(Point location)
        {
            // For (3, 2) with a stride of 2560 this is ImageStart + 12 + 5120 bytes.
            return ImageStart + (location.X * PixelIncrement + location.Y * LineIncrement);
        }

        public void Dispose()
        {
            // Setting source to null makes a second Dispose do nothing.
            if (source != null)
            {
                source.Unlock(bitmapData);
                source = null;
                bitmapData = null;
            }
        }
    }
}
