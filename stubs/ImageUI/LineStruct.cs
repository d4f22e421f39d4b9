// Stand-in for the maker's ImageUI assembly: LineStruct, a line between two pixel positions, compared by value.
using System;

namespace ImageUI
{
    public struct LineStruct : IEquatable<LineStruct>
    {
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;

        public LineStruct(int x1, int y1, int x2, int y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }

        public bool Equals(LineStruct other)
        {
            return X1 == other.X1 && Y1 == other.Y1 && X2 == other.X2 && Y2 == other.Y2;
        }

        public override bool Equals(object obj)
        {
            return obj is LineStruct && Equals((LineStruct)obj);
        }

        public override int GetHashCode()
        {
            return ((X1 * 397 ^ Y1) * 397 ^ X2) * 397 ^ Y2;
        }

        public static bool operator ==(LineStruct a, LineStruct b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(LineStruct a, LineStruct b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return $"({X1},{Y1})-({X2},{Y2})";
        }
    }
}
