/*
 * Builds a synthetic gray image in unmanaged memory, runs it through thresholding, dilation and
 * contour tasks, and prints the foreground pixel count and bounding box after each step. All three
 * buffers hold one byte per pixel, so pixel (x, y) sits at offset y * Width + x.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TubeBase.ImageProcessing;

namespace TubeBase.Example
{
    /// <summary>
    /// Thresholds a synthetic gray image into a binary mask, dilates the mask and finds its contour.
    /// </summary>
    public static class Program
    {
        const int Width = 64, Height = 48;

        public static void Main()
        {
            // Rows are not padded, so each Run call gets Width for both of its first two size
            // arguments.
            IntPtr gray = Marshal.AllocHGlobal(Width * Height);
            IntPtr mask = Marshal.AllocHGlobal(Width * Height);
            IntPtr work = Marshal.AllocHGlobal(Width * Height);
            try
            {
                // a bright background with a dark 20 x 10 defect at (12, 15)
                for (int y = 0; y < Height; y++)
                    for (int x = 0; x < Width; x++)
                        Marshal.WriteByte(gray, y * Width + x, (byte)(x >= 12 && x < 32 && y >= 15 && y < 25 ? 40 : 200));

                // gray values in [0, 100] become foreground (0), all others background (255)
                new Thresholding(new ImageTask.ColorThresholds(0, 100)).Run(gray, mask, Width, Width, Height);
                Report("mask", mask);

                new BinaryDilate(3).Run(mask, work, Width, Width, Height);
                Report("dilated", work);

                // mask is not read after the dilation, so it is reused as the contour's output
                // buffer.
                new BinaryContour().Run(work, mask, Width, Width, Height);
                Report("contour", mask);
            }
            finally
            {
                // Freeing in finally releases the buffers even when a task throws.
                Marshal.FreeHGlobal(gray);
                Marshal.FreeHGlobal(mask);
                Marshal.FreeHGlobal(work);
            }
        }

        static void Report(string name, IntPtr image)
        {
            // left and top start past the image, and right and bottom start at -1, so the first
            // foreground pixel sets all four.
            int count = 0, left = Width, top = Height, right = -1, bottom = -1;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (Marshal.ReadByte(image, y * Width + x) == 0)
                    {
                        count++;
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            // FromLTRB takes an exclusive right and bottom, hence the +1. If the mask holds just
            // the defect block, right is 31 and bottom is 24, giving a 20 x 10 box at (12, 15)
            // with 200 pixels.
            Rectangle box = count == 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            Console.WriteLine("{0,-8} {1,5} foreground pixels, bounding box {2}", name, count, box);
        }
    }
}
