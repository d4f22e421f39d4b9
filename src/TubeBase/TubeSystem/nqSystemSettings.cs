using System;
using System.Drawing;

namespace TubeBase
{
    public static class nqRandomExtensions
    {
        /// <summary>
        /// Returns a random number in the range [0, max).
        /// </summary>
        public static double NextDouble(this Random rand, double max)
        {
            return rand.NextDouble() * max;
        }

        /// <summary>
        /// Returns a random number in the range [min, max).
        /// </summary>
        public static double NextDouble(this Random rand, double min, double max)
        {
            return min + rand.NextDouble() * (max - min);
        }
    }

    public static class nqRectangleExtensions
    {
        public static int MidX(this Rectangle rect)
        {
            return rect.Left + rect.Width / 2;
        }

        public static int MidY(this Rectangle rect)
        {
            return rect.Top + rect.Height / 2;
        }

        public static float MidX(this RectangleF rect)
        {
            return rect.Left + rect.Width / 2f;
        }

        public static float MidY(this RectangleF rect)
        {
            return rect.Top + rect.Height / 2f;
        }
    }
}
