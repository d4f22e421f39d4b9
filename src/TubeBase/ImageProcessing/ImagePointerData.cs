/*
 * A plain holder that describes a raw image buffer: its pointer, dimensions, row stride and bytes
 * per pixel, plus an object that callers can lock on while they use the buffer.
 */
namespace TubeBase.ImageProcessing
{
    using System;
    using TubeContracts.Imaging;

    public class ImagePointerData : IImagePointerData
    {
        public int BytesPerPixel 
        { 
            get; set; 
        }
        
        public int Height 
        { 
            get; set; 
        }
        
        public int ImageStride
        { 
            get; set; 
        }

        public int Width 
        { 
            get; set; 
        }

        public Object LockObject 
        { 
            get; set; 
        }

        public IntPtr Pointer 
        {
             get; set; 
        }
    }
}
