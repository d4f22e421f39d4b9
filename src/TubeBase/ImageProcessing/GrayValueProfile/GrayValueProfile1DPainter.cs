/*
 * Draws a one-dimensional profile onto a Graphics surface. The background shows each column
 * coloured by its profile element, and the plot traces one channel with numeric labels. Optional
 * parts are vertical edge markers labelled with the spacing between edges and step lines for the
 * average gray values around each edge. Channel data is read through raw int pointers from
 * GetChannelPointer and released with the matching Unlock calls after use.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using TubeContracts.Enums;

namespace TubeBase.GrayValueProfile
{
    public class GrayValueProfile1DPainter
    {
        private GrayValueProfile1D profile;

        public GrayValueProfile1DPainter(GrayValueProfile1D profile)
        {
            this.profile = profile;
        }

        /// <summary>
        /// A new Font is created on each access.
        /// </summary>
        private Font Font
        {
            get { return new Font("Courier New", 12f, FontStyle.Bold); }
        }

        public unsafe void DrawBackgroundImage(Graphics graphics, Rectangle clientRectangle, bool showGrayLevel)
        {
            var numberOfElements = profile.NumberOfElements;
            // Pixels per element; with 400 px and 100 elements the factor is 4, so h=13 maps to
            // element 3.
            var factor = (double)clientRectangle.Width / numberOfElements;
            Bitmap bitmap = new Bitmap(clientRectangle.Width, clientRectangle.Height, PixelFormat.Format32bppArgb);
            // clientRectangle is used as bitmap coordinates here, while the bitmap itself is sized
            // only from its width and height.
            BitmapData bitmapData = bitmap.LockBits(clientRectangle, ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // The interpolation mode stays set on the caller's Graphics.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            for (int v = 0; v < clientRectangle.Height; v++)
            {
                // Stride is in bytes, so dividing by 4 gives the row offset in ints.
                int* ptrToRow = (int*)bitmapData.Scan0 + v * bitmapData.Stride / 4;
                // The channels are fetched for every row and released together at the row's end.
                int* grayPtr = (int*)profile.GetChannelPointer(GrayValueProfileChannelIndex.Gray);
                int* redPtr = (int*)profile.GetChannelPointer(GrayValueProfileChannelIndex.Red);
                int* greenPtr = (int*)profile.GetChannelPointer(GrayValueProfileChannelIndex.Green);
                int* bluePtr = (int*)profile.GetChannelPointer(GrayValueProfileChannelIndex.Blue);
                for (int h = 0; h < clientRectangle.Width; h++)
                {
                    // Clamped so the right-most columns never index past the last element.
                    int index = (int)Math.Max(0, Math.Min(numberOfElements - 1, h / factor));

                    if (showGrayLevel)
                    {
                        // Values are packed without masking, so each one is expected in 0..255,
                        // with alpha fixed at opaque.
                        int gray = grayPtr[index];
                        *ptrToRow = (255 << 24) + (gray << 16) + (gray << 8) + gray;
                    }
                    else
                    {
                        *ptrToRow = (255 << 24) + (redPtr[index] << 16) + (greenPtr[index] << 8) + bluePtr[index];
                    }
                    ptrToRow++;
                }
                profile.UnlockAllChannels();
            }
            bitmap.UnlockBits(bitmapData);
            graphics.DrawImage(bitmap, 0, 0);
            bitmap.Dispose();
        }

        public unsafe void Draw(Graphics graphics, Rectangle clientRectangle, GrayValueProfileChannelIndex channelIndex, Pen pen, Pen edgePen, bool drawGrayValues = true, bool drawEdges = false, bool drawAverages = false)
        {
            // Value 255 spans the full height, so yFactor maps gray levels to pixels.
            var xFactor = (double)clientRectangle.Width / profile.NumberOfElements;
            var yFactor = (double)clientRectangle.Height / 255;
            if (drawGrayValues)
            {
                int* ptr = (int*)profile.GetChannelPointer(channelIndex);
                // The y axis is flipped; with Top 0 and Bottom 200, value 0 lands at 200 and 255
                // at 0.
                var lastY = clientRectangle.Top + clientRectangle.Bottom - (int)Math.Round(*ptr * yFactor);
                // The first segment starts at x=0, at the first element's height.
                var lastX = 0;

                var lastMarkedXIndex = 0;

                bool labeled = false;

                for (int x = clientRectangle.Left; x < clientRectangle.Right; x++)
                {
                    var xIndex = (int)Math.Max(0, Math.Min(profile.NumberOfElements - 1, x / xFactor));
                    var val = ptr[xIndex];
                    var newY = clientRectangle.Top + clientRectangle.Bottom - (int)Math.Round(val * yFactor);
                    graphics.DrawLine(pen, new Point(lastX, lastY), new Point(x, newY));
                    // Labels appear only when the plot steps to a new element. At the first step
                    // they are turned on only if element 0 spans more than 30 px: 10 elements on
                    // 400 px step at x=40 and get labels, while 100 elements step at x=4 and get
                    // none.
                    if (xIndex != lastMarkedXIndex)
                    {
                        if (lastMarkedXIndex == 0)
                        {
                            labeled = x > 30;
                            if (labeled)
                            {
                                // Labels element 0 at the left border once labelling is enabled.
                                graphics.DrawString((*ptr).ToString("000"), Font, pen.Brush, new Point(3, Math.Max(0, newY - 15)));
                            }
                        }
                        if (labeled) graphics.DrawString(val.ToString("000"), Font, pen.Brush, new Point(x + 3, Math.Max(0, newY - 15)));
                        lastMarkedXIndex = xIndex;
                    }
                    lastY = newY;
                    lastX = x;
                }
                // Releases the channel taken for the plot.
                profile.UnlockSpecificChannel(channelIndex);
            }

            // Edges may end in null entries; the loop stops at the first one.
            Edge[] edges = profile.Edges;
            int lastEnd = 0;
            double lastPos = 0;
            // Used to spot the last edge, whose after-level runs to the right border; any earlier
            // edge reads edges[i+1], which then has to be set.
            int maxNumberOfEdges = profile.NumberOfEdges;
            for (int i = 0; i < edges.Count(); i++)
            {
                Edge edge = edges[i];
                if (edge == null) break;
                if (drawEdges)
                {
                    int x = (int)Math.Round(edge.Position * xFactor);
                    graphics.DrawLine(edgePen, new Point(x, 0), new Point(x, clientRectangle.Height));
                    // Labels alternate between top and bottom and show the spacing from the
                    // previous edge, e.g. positions 12.5 and 30.25 give 12.500 and 17.750.
                    int y = (i % 2 == 0) ? 5 : clientRectangle.Height - 25;
                    graphics.DrawString((edge.Position - lastPos).ToString("N3"), Font, edgePen.Brush, new Point(x + 3, y));
                    lastPos = edge.Position;
                }
                if (drawAverages)
                {
                    // Each edge draws three segments: the before-level from the previous end to
                    // StartIndex, a slope to the after-level at StopIndex, and the after-level up
                    // to the next edge's start or the right border.
                    var lastYBefore = clientRectangle.Top + clientRectangle.Bottom - (int)Math.Round(edge.GrayValueAverageBefore * yFactor);
                    var lastYAfter = clientRectangle.Top + clientRectangle.Bottom - (int)Math.Round(edge.GrayValueAverageAfter * yFactor);
                    int lastX = lastEnd;
                    lastEnd = (int)Math.Round(edge.StartIndex * xFactor);
                    graphics.DrawLine(pen, new Point(lastX, lastYBefore), new Point(lastEnd, lastYBefore));
                    lastX = lastEnd;
                    lastEnd = (int)Math.Round(edge.StopIndex * xFactor);
                    graphics.DrawLine(pen, new Point(lastX, lastYBefore), new Point(lastEnd, lastYAfter));
                    lastX = lastEnd;
                    lastEnd = (i == maxNumberOfEdges - 1) ? clientRectangle.Width : (int)Math.Round(edges[i + 1].StartIndex * xFactor);
                    graphics.DrawLine(pen, new Point(lastX, lastYAfter), new Point(lastEnd, lastYAfter));
                }
            }
        }
    }
}
