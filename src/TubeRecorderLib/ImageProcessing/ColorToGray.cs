/*
 * Maps chosen colors of a 32-bit color source to gray values in an 8-bit target that may have its
 * own size and offset. For each pixel in the region of interest, the entries of ColorsToCheck are
 * tried in order with CompareOperator. The first match writes the gray value at the same index of
 * GrayValuesToSet through AssignOperator, and pixels with no match leave the target as it was. The
 * start pointers and the clipped loop counts come from the ImageTranslateTask base.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class ColorToGray : ImageTranslateTask
    {
        #region Constructors

        public ColorToGray() { }

        /// <summary>
        /// The two lists are paired by index: a match on ColorsToCheck[j] writes
        /// GrayValuesToSet[j].
        /// </summary>
        public ColorToGray(List<Color> colorsToCheck, List<byte> grayValuesToSet)
        {
            ColorsToCheck = colorsToCheck;
            GrayValuesToSet = grayValuesToSet;
        }

        #endregion

        #region Objects

        public IAssignOperator<byte> AssignOperator { get; set; } = new AssignEqualsByte();

        public ICompareOperator<Color, Color> CompareOperator { get; set; } = new CompareEqualsColorWithoutAlpha();

        public List<Color> ColorsToCheck { get; set; }

        public List<byte> GrayValuesToSet { get; set; }

        #endregion

        public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            CheckTargetImageSize(width, height);
            // A null Roi becomes the full source frame and stays set after this call, so a later
            // call on an image of another size reuses it.
            if (Roi == null) Roi = new Rectangle(0, 0, width, height);

            // The source is read as one uint per pixel, so its line step is counted in pixels and
            // equals the width.
            int colorStride = width;
            // The gray target line step is the target width rounded up to a multiple of four; a
            // width of 61 gives 64.
            int grayStride = GetStrideGrayFromWidth(TargetImageSize.Width);

            uint* ptrCol;
            byte* ptrGray;
            GetStartPointersColorToGrayscale(sourceImagePointer, targetImagePointer, colorStride, grayStride, out ptrCol, out ptrGray);

            uint* startCol = ptrCol;
            byte* startGray = ptrGray;

            IAssignOperator<byte> assignOp = AssignOperator;
            ICompareOperator<Color, Color> compareOp = CompareOperator;
            List<Color> colorsToCheck = ColorsToCheck;
            int countOfOuterLoop = NumberOfLinesToProcess;
            int countOfInnerLoop = NumberOfPixelToProcessPerLine;

            for (int lineIndex = 0; lineIndex < countOfOuterLoop; lineIndex++)
            {
                ptrCol = startCol;

                ptrGray = startGray;

                for (int pixelIndex = 0; pixelIndex < countOfInnerLoop; pixelIndex++)
                {
                    for (int j = 0; j < colorsToCheck.Count; j++)
                    {
                        // The cast passes the packed 32-bit pixel to Color.FromArgb, and the break
                        // lets the first matching entry win when a color is listed twice.
                        if (compareOp.Compare(colorsToCheck[j], Color.FromArgb((int)*ptrCol)))
                        {
                            assignOp.Assign(GrayValuesToSet[j], ptrGray);
                            break;
                        }
                    }
                    ptrCol++;
                    ptrGray++;
                }
                startCol += colorStride;
                startGray += grayStride;
            }
        }
    }
}
