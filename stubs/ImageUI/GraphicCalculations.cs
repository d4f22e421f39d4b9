// Stand-in for the maker's ImageUI assembly: GraphicCalculations, snapping a drawn line onto the lines drawn before.
using System;
using System.Collections.Generic;

namespace ImageUI
{
    public static class GraphicCalculations
    {
        /// <summary>
        /// Moves each end point of <paramref name="line"/> onto the closest point of the other lines when that point lies
        /// within <paramref name="maximumDistance"/> pixels; an end point with no line that near stays where it is.
        /// </summary>
        public static LineStruct ConnectToClosestLine(LineStruct line, List<LineStruct> lines, int maximumDistance)
        {
            int x1 = line.X1, y1 = line.Y1, x2 = line.X2, y2 = line.Y2;
            SnapToClosest(ref x1, ref y1, line, lines, maximumDistance);
            SnapToClosest(ref x2, ref y2, line, lines, maximumDistance);
            return new LineStruct(x1, y1, x2, y2);
        }

        private static void SnapToClosest(ref int x, ref int y, LineStruct self, List<LineStruct> lines, int maximumDistance)
        {
            double bestDistance = double.MaxValue;
            int bestX = x, bestY = y;
            foreach (var other in lines)
            {
                if (other == self)
                {
                    continue;
                }
                double px, py;
                ClosestPointOnSegment(x, y, other, out px, out py);
                double distance = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                if (distance <= maximumDistance && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestX = (int)Math.Round(px);
                    bestY = (int)Math.Round(py);
                }
            }
            x = bestX;
            y = bestY;
        }

        private static void ClosestPointOnSegment(int x, int y, LineStruct segment, out double px, out double py)
        {
            double dx = segment.X2 - segment.X1;
            double dy = segment.Y2 - segment.Y1;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : ((x - segment.X1) * dx + (y - segment.Y1) * dy) / lengthSquared;
            t = Math.Max(0, Math.Min(1, t));
            px = segment.X1 + t * dx;
            py = segment.Y1 + t * dy;
        }
    }
}
