using AuxiliaryFunctions;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using TubeUtilities;

namespace TubeBase
{
  /// <summary>
  /// Lock bits of bitmap for direct data access
  /// </summary>
  public class nqLockBitmap
  {
    private Bitmap bitmapSource;
    private Native.ExclusiveNativeBuffer bufferSource;
    private BitmapData bitmapData;

    /// <summary>
    /// Locked bitmap pixel information
    /// </summary>
    public byte[] Pixels
    {
      get;
      set;
    }

    /// <summary>
    /// Locked bitmap color data per pixel
    /// </summary>
    public int Depth
    {
      get; private set;
    }

    /// <summary>
    /// Locked bitmap width
    /// </summary>
    public int Width
    {
      get; private set;
    }

    /// <summary>
    /// Locked bitmap height
    /// </summary>
    public int Height
    {
      get; private set;
    }

    private IntPtr Iptr = IntPtr.Zero;
    private int stride;

    /// <summary>
    /// Constructor. 
    /// </summary>
    /// <param name="source"></param>
    public nqLockBitmap(Bitmap source)
    {
      this.bitmapSource = source;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="source"></param>
    public nqLockBitmap(Native.ExclusiveNativeBuffer source)
    {
      this.bufferSource = source;
    }

    /// <summary>
    /// Lock bits and get pixel information
    /// </summary>
    public void LockBits()
    {
      try
      {               
        // A bitmap source takes precedence. Otherwise the native buffer must have been given.
        if (bitmapSource != null)
        {
          this.Width = bitmapSource.Width;
          this.Height = bitmapSource.Height;
          this.Depth = Image.GetPixelFormatSize(bitmapSource.PixelFormat);
          // The depth is checked before locking, so an unsupported format throws without leaving
          // the bitmap locked.
          if (Depth != 8 && Depth != 24 && Depth != 32)
          {
            throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
          }

          // Lock the bitmap's bits.           
          Rectangle rect = new Rectangle(0, 0, Width, Height);
          bitmapData = bitmapSource.LockBits(rect, ImageLockMode.ReadWrite, bitmapSource.PixelFormat);
          // Get the address of the first line.
          Iptr = bitmapData.Scan0;
          stride = bitmapData.Stride;
        }
        else
        {
          this.Width = bufferSource.Width;
          this.Height = bufferSource.Height;
          this.Depth = bufferSource.BytesPerPixel * 8;
          if (Depth != 8 && Depth != 24 && Depth != 32)
          {
            throw new ArgumentException("Only 8, 24 and 32 bpp images are supported.");
          }

          bufferSource.Lock();
          Iptr = bufferSource.MemoryPtr;
          stride = bufferSource.Stride;
        }
        // Copy the values into an array.
        Pixels = new byte[stride * Height];
        // Pixels is a copy of stride * Height bytes, and edits reach the source only through
        // UnlockBits. Bitmap rows are padded to 4 bytes: at 24 bpp, width 10 holds 30 data bytes
        // in a stride of 32.
        System.Runtime.InteropServices.Marshal.Copy(Iptr, Pixels, 0, Pixels.Length);
      }
      catch (Exception ex)
      {
        nqLog.LogException(ex);
        throw ex;
      }
    }

    /// <summary>
    /// Unlock bitmap data after modifications
    /// </summary>
    public void UnlockBits()
    {
      // Call this only after LockBits. It writes the whole Pixels array back to the pointer that
      // LockBits captured.
      try
      {
        // Copy values back to the bitmap. 
        System.Runtime.InteropServices.Marshal.Copy(Pixels, 0, Iptr, Pixels.Length);
        if (bitmapSource != null)
        {
          // Unlock the bits.
          bitmapSource.UnlockBits(bitmapData);
        }
        else
        {
          bufferSource.Unlock();
        }
      }
      catch (Exception ex)
      {
        nqLog.LogException(ex);
        throw ex;
      }
    }

    /// <summary>
    /// Get pixel at a certain point
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <returns></returns>        
    public Color GetPixel(int x, int y)
    {
      Color clr = Color.Empty;
      int bytesPerPixel = Depth / 8;
      // Example at 24 bpp with stride 32: x 3 and y 2 give offset 2*32 + 3*3 = 73.
      int offset = y * stride + x * bytesPerPixel;
      // Only offsets past the last whole pixel in the buffer are rejected.
      if (offset > Pixels.Length - bytesPerPixel)
        throw new IndexOutOfRangeException();
      if (Depth == 32) // For 32 bpp get Red, Green, Blue and Alpha
      {
        // The bytes are stored in memory as blue, green, red, then alpha.
        byte b = (Pixels[offset + 0]);
        byte g = (Pixels[offset + 1]);
        byte r = (Pixels[offset + 2]);
        byte a = (Pixels[offset + 3]);
        clr = Color.FromArgb(a, r, g, b);
      }
      if (Depth == 24) // For 24 bpp get Red, Green and Blue
      {
        byte b = (Pixels[offset + 0]);
        byte g = (Pixels[offset + 1]);
        byte r = (Pixels[offset + 2]);
        clr = Color.FromArgb(r, g, b);
      }
      if (Depth == 8) // For 8 bpp get color value (Red, Green and Blue values are the same)
      {
        byte c = (Pixels[offset]);
        clr = Color.FromArgb(c, c, c);
      }
      return clr;
    }
    /// <summary>
    /// Set pixel at given point
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="color"></param>
    public void SetPixel(int x, int y, Color color)
    {
      int bytesPerPixel = Depth / 8;
      int offset = y * stride + x * bytesPerPixel;
      if (Depth == 32) // For 32 bpp set Red, Green, Blue and Alpha
      {
        Pixels[offset] = color.B;
        Pixels[offset + 1] = color.G;
        Pixels[offset + 2] = color.R;
        Pixels[offset + 3] = color.A;
      }
      if (Depth == 24) // For 24 bpp set Red, Green and Blue
      {
        Pixels[offset] = color.B;
        Pixels[offset + 1] = color.G;
        Pixels[offset + 2] = color.R;
      }
      if (Depth == 8) // For 8 bpp set color value (Red, Green and Blue values are the same)
      {
        // An 8 bpp pixel holds one byte. The blue channel is stored, and GetPixel returns that
        // byte as gray.
        Pixels[offset] = color.B;
      }
    }
  }
}
