/*
 * Builds a horizontal profile with one entry per ROI column, after shifting by shiftX and
 * optionally rotating the read area. SinglePixel reads only the middle row, MeanValue and
 * MeanValueRobust read three rows around it, and other modes read the full ROI height. For each
 * column the chosen rows go into the scratch buffer as 0x00RRGGBB pixels split into channels plus
 * a weighted gray value. EvaluateLine then reduces them into that column's profile entry. The
 * source stays locked for the whole read.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Native;
using TubeBase.Exceptions;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace TubeBase.GrayValueProfile
{
    public class GrayValueProfile1DHorizontal : GrayValueProfile1D
    {
        public GrayValueProfile1DHorizontal(Rectangle roi) : base(roi, false)
        {
        }

        protected override unsafe void FillBuffer(GrayValueProfileEvaluationMode mode, GrayValueProfileFilterType filter, bool rotate)
        {
            Rectangle shiftedRoi = roi;
            shiftedRoi.X += shiftX;
            Rectangle usedRectangle = shiftedRoi;
            switch (mode)  // Pixels to read
            {
                case GrayValueProfileEvaluationMode.SinglePixel:
                    // Example: ROI Y 100 and height 10 read row 105 only.
                    usedRectangle = new Rectangle(shiftedRoi.X, shiftedRoi.Y + shiftedRoi.Height / 2, shiftedRoi.Width, 1);
                    break;
                case GrayValueProfileEvaluationMode.MeanValue:
                case GrayValueProfileEvaluationMode.MeanValueRobust:
                    // Example: the same ROI reads rows 104 to 106.
                    usedRectangle = new Rectangle(shiftedRoi.X, shiftedRoi.Y + shiftedRoi.Height / 2 - 1, shiftedRoi.Width, 3);
                    break;
            }
            // Rotation comes after the rows are chosen, so the mirrored rectangle is read, still
            // column by column from its left edge.
            if (rotate) usedRectangle = RotateRectangle(usedRectangle);
            LockSourceImage();

            int width = usedRectangle.Width;
            int numberOfPixels = usedRectangle.Height;

            tempBuffer.Lock();
            int* channelGray = (int*)tempBuffer.Gray.MemoryPtr.ToPointer();
            int* channelRed = (int*)tempBuffer.R.MemoryPtr.ToPointer();
            int* channelGreen = (int*)tempBuffer.G.MemoryPtr.ToPointer();
            int* channelBlue = (int*)tempBuffer.B.MemoryPtr.ToPointer();

            for (int columnIndex = 0; columnIndex < width; columnIndex++)
            {
                for (int lineIndex = 0; lineIndex < numberOfPixels; lineIndex++)
                {
                    // Pixels of one column lie in different rows, so each needs its own pointer,
                    // which also applies circular row wrapping.
                    int* ptr = GetPointer(usedRectangle.Left + columnIndex, usedRectangle.Top + lineIndex);
                    double R = (*ptr & 0x00FF0000) >> 16;
                    double G = (*ptr & 0x000FF00) >> 8;
                    double B = (*ptr & 0x00000FF);
                    // Gray is the truncated weighted sum, so pure white (255,255,255) gives 254.
                    channelGray[lineIndex] = (int)(0.2989 * R + 0.587 * G + 0.114 * B);
                    channelRed[lineIndex] = (int)(R);
                    channelGreen[lineIndex] = (int)(G);
                    channelBlue[lineIndex] = (int)(B);
                }
                // The number of rows read becomes the sample count for the mean, and the Init
                // buffer sizing covers it.
                EvaluateLine(columnIndex, numberOfPixels, mode);
            }
            tempBuffer.Unlock();

            UnlockSourceImage();
        }
    }
}
