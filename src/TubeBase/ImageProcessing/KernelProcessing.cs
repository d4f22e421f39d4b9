/*
 * Runs a neighbourhood filter over the clipped region of interest. For each pixel, one shared
 * Kernel is filled with the surrounding samples, and KernelProcessor.Process turns them into a
 * byte written at the same offset in the target. Pixels whose whole window fits inside the image
 * use the unchecked direct fill. The strips within r of each image edge use the mirrored fill so
 * reads stay near the image. Gray images use one byte per pixel. Otherwise pixels are four bytes
 * and only the first three of each are filtered; the fourth target byte is never written.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class KernelProcessing : ImageKernelTask
    {
        public KernelProcessing()
        {
            // Default 3×3 window, which KernelSize replaces.
            kernel = new Kernel(3);
        }

        public bool IsGray { get; set; }
        public IKernelProcessor KernelProcessor { get; set; }

        public int KernelSize
        {
            get { return kernel.Size; }
            // Setting replaces the kernel with a new all-zero one; the old kernel's ExternalData
            // is not carried over.
            set { kernel = new Kernel(value); }
        }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            bool isGray = IsGray;
            int s = stride;
            int r = kernel.Size / 2;

            IKernelProcessor p = KernelProcessor;
            var executionInfo = GetExecutionInfo(stride, width, height, isGray);

            var roi = executionInfo.Roi;

            // Interior bounds are the rows and columns at least r from every edge, intersected
            // with the ROI. Example: height 100, r 1, ROI rows 0..100, so y1 is 1 and y2 is 99.
            int y1 = Math.Max(roi.Top, r);
            int y2 = Math.Min(roi.Bottom, height - r);
            int x1 = Math.Max(roi.Left, r);
            int x2 = Math.Min(roi.Right, width - r);

            // ROI clipped to the image; the four border passes cover what lies between these
            // bounds and the interior ones.
            int y3 = Math.Max(roi.Top, 0);
            int y4 = Math.Min(roi.Bottom, height);
            int x3 = Math.Max(roi.Left, 0);
            int x4 = Math.Min(roi.Right, width);

            // Source and target share the stride s, so one row offset serves both pointers. Each
            // later pass resets them to its own first row.
            int offsetRow = s * y1;
            byte* varSourcePos = (byte*)sourceImagePointer + offsetRow;
            byte* varRestoredPos = (byte*)targetImagePointer + offsetRow;

            if (isGray)
            {
                #region For Gray
                for (int y = y1; y < y2; y++)
                {
                    for (int x = x1; x < x2; x++)
                    {
                        // The pointer is the center pixel. FillFromImage reads r rows and columns
                        // around it without checks, which the interior bounds keep inside the
                        // image.
                        kernel.FillFromImage((IntPtr)(varSourcePos + x), stride, 1);
                        varRestoredPos[x] = p.Process(kernel);
                    }

                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y3;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // upper
                for (int y = y3; y < r; y++)
                {
                    for (int x = x1; x < x2; x++)
                    {
                        // Top strip: rows above r, columns x1..x2. The x and y passed are pixel
                        // coordinates used only for the mirror bounds tests.
                        kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + x), stride, 1, x, y, width, height);
                        varRestoredPos[x] = p.Process(kernel);
                    }

                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y2;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // lower
                for (int y = y2; y < y4; y++)
                {
                    for (int x = x1; x < x2; x++)
                    {
                        // Bottom strip: rows from y2 to the clipped ROI bottom, columns x1..x2.
                        kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + x), stride, 1, x, y, width, height);
                        varRestoredPos[x] = p.Process(kernel);
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y3;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // left
                for (int y = y3; y < y4; y++)
                {
                    // The left strip spans all clipped rows, so it also fills the top-left and
                    // bottom-left corners, which the top and bottom strips skip.
                    for (int x = x3; x < r; x++)
                    {
                        kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + x), stride, 1, x, y, width, height);
                        varRestoredPos[x] = p.Process(kernel);
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y3;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // right
                for (int y = y3; y < y4; y++)
                {
                    // The right strip likewise covers the right-hand corners, from column x2 to
                    // the clipped right edge.
                    for (int x = x2; x < x4; x++)
                    {
                        kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + x), stride, 1, x, y, width, height);
                        varRestoredPos[x] = p.Process(kernel);
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }
                #endregion
            }
            else
            {
                #region For Color
                // Column bounds in bytes: at four bytes per pixel, pixel column x starts at byte
                // x*4.
                int varX1 = x3 * 4;
                int varX2 = x4 * 4;
                int varRX = x1 * 4;
                int varRX2 = x2 * 4;
                for (int y = y1; y < y2; y++)
                {
                    for (int x = varRX; x < varRX2; x += 4)
                    {
                        // Channels 0..2 are filtered one at a time. byteOffset 4 keeps every
                        // sample in the window on the same channel as its neighbours.
                        for (int c = 0; c < 3; ++c)
                        {
                            int pos = x + c;
                            kernel.FillFromImage((IntPtr)(varSourcePos + pos), stride, 4);
                            varRestoredPos[pos] = p.Process(kernel);
                        }
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y3;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // upper
                for (int y = y3; y < r; y++)
                {
                    // x advances in bytes while xx2 tracks the matching pixel column for the
                    // mirror test.
                    for (int x = varRX, xx2 = x1; x < varRX2; x += 4, xx2++)
                    {
                        for (int c = 0; c < 3; ++c)
                        {
                            int pos = x + c;
                            kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + pos), stride, 4, xx2, y, width, height);
                            varRestoredPos[pos] = p.Process(kernel);
                        }
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y2;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // lower
                for (int y = y2; y < y4; y++)
                {
                    for (int x = varRX, xx2 = x1; x < varRX2; x += 4, xx2++)
                    {
                        for (int c = 0; c < 3; ++c)
                        {
                            int pos = x + c;
                            kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + pos), stride, 4, xx2, y, width, height);
                            varRestoredPos[pos] = p.Process(kernel);
                        }
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y3;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                // left
                for (int y = y3; y < y4; y++)
                {
                    // Left strip: x starts at byte varX1, while xx2 counts pixel columns from 0.
                    for (int x = varX1, xx2 = 0; x < varRX; x += 4, xx2++)
                    {
                        for (int c = 0; c < 3; ++c)
                        {
                            int pos = x + c;
                            kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + pos), stride, 4, xx2, y, width, height);
                            varRestoredPos[pos] = p.Process(kernel);
                        }
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }

                offsetRow = s * y3;
                varSourcePos = (byte*)sourceImagePointer + offsetRow;
                varRestoredPos = (byte*)targetImagePointer + offsetRow;

                //right
                for (int y = y3; y < y4; y++)
                {
                    // Right strip: bytes from varRX2 to varX2, pixel columns from x2.
                    for (int x = varRX2, xx2 = x2; x < varX2; x += 4, xx2++)
                    {
                        for (int c = 0; c < 3; ++c)
                        {
                            int pos = x + c;
                            kernel.FillFromImageMirroredOnBoundary((IntPtr)(varSourcePos + pos), stride, 4, xx2, y, width, height);
                            varRestoredPos[pos] = p.Process(kernel);
                        }
                    }
                    varSourcePos += s;
                    varRestoredPos += s;
                }
                #endregion
            }
        }
    }
}
