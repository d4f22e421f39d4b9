// Stand-in for the maker's TubeSpeedAlgorithms assembly: nqBlobFilter, finding the 8-connected defect blobs of a buffer and their bounds.
using System;
using System.Collections.Generic;
using System.Drawing;
using Native;

namespace TubeSpeedAlgorithms
{
    public class nqBlobFilter
    {
        private readonly List<Rectangle> mBounds = new List<Rectangle>();

        /// <summary>
        /// Finds the blobs of the used part of aBuffer: 8-connected groups of non-zero 32-bit cells, numbered 1.. from the top row down.
        /// Returns their number.
        /// </summary>
        public unsafe int FindBlobs(ExclusiveNativeBuffer aBuffer)
        {
            mBounds.Clear();
            int columns = Math.Min(aBuffer.ColumnsInUse, aBuffer.Width);
            int rows = Math.Min(aBuffer.RowsInUse, aBuffer.Height);
            var visited = new bool[columns * rows];
            var stack = new Stack<int>();
            aBuffer.Lock();
            try
            {
                int* cells = (int*)aBuffer.MemoryPtr;
                for (int start = 0; start < visited.Length; start++)
                {
                    if (visited[start] || cells[start / columns * aBuffer.Width + start % columns] == 0)
                    {
                        continue;
                    }
                    int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                    visited[start] = true;
                    stack.Push(start);
                    while (stack.Count > 0)
                    {
                        int index = stack.Pop();
                        int x = index % columns, y = index / columns;
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                        for (int ny = Math.Max(0, y - 1); ny <= Math.Min(rows - 1, y + 1); ny++)
                        {
                            for (int nx = Math.Max(0, x - 1); nx <= Math.Min(columns - 1, x + 1); nx++)
                            {
                                int neighbour = ny * columns + nx;
                                if (!visited[neighbour] && cells[ny * aBuffer.Width + nx] != 0)
                                {
                                    visited[neighbour] = true;
                                    stack.Push(neighbour);
                                }
                            }
                        }
                    }
                    mBounds.Add(Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1));
                }
            }
            finally
            {
                aBuffer.Unlock();
            }
            return mBounds.Count;
        }

        /// <summary>
        /// Bounds of blob aBlob (1-based) in cells: left (minA), top (minT), right (maxA) and bottom (maxT), all inclusive.
        /// </summary>
        public void GetBlobsBounds(int aBlob, out int aMinA, out int aMinT, out int aMaxA, out int aMaxT)
        {
            Rectangle bounds = mBounds[aBlob - 1];
            aMinA = bounds.Left;
            aMinT = bounds.Top;
            aMaxA = bounds.Right - 1;
            aMaxT = bounds.Bottom - 1;
        }
    }
}
