// Stand-in for the maker's ImageUI assembly: PointExtensions, conversions between WPF vectors/points and GDI+ points.
using System;
using System.Windows;

namespace ImageUI
{
    public static class PointExtensions
    {
        public static Point ToPoint(this Vector vector)
        {
            return new Point(vector.X, vector.Y);
        }

        /// <summary>The vector as a point, each coordinate clamped to its range [min, max].</summary>
        public static Point ToPointWithRangeCheck(this Vector vector, int minX, int minY, int maxX, int maxY)
        {
            return new Point(Math.Max(minX, Math.Min(maxX, vector.X)), Math.Max(minY, Math.Min(maxY, vector.Y)));
        }

        /// <summary>The point rounded to whole pixels.</summary>
        public static System.Drawing.Point ToGdiPoint(this Point point)
        {
            return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
        }
    }
}
