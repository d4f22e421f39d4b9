using System.Drawing;

namespace TubeBase
{
    /// <summary>
    /// A mask bitmap placed at a location, with the colour its mask pixels stand for.
    /// </summary>
    public class nqMask
    {
        public nqMask(int aX, int aY, Bitmap aBitmap, Color aColor)
        {
            Location = new Point(aX, aY);
            Bitmap = aBitmap;
            Color = aColor;
        }

        public Point Location { get; }

        public Bitmap Bitmap { get; }

        public Color Color { get; }
    }
}
