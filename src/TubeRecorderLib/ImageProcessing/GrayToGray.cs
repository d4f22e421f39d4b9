/*
 * Replaces gray values through a lookup: for each pixel in the region of interest, the first index
 * i where GrayValuesToCheck[i] equals the source byte selects GrayValuesToSet[i], which
 * AssignOperator writes into the target at the same position. Source and target share one stride.
 * With CheckTargetPixelForBackground set, only target pixels that currently hold 255 are touched,
 * so values already written there are kept. Pixels whose source value is not in the list leave the
 * target unchanged.
 */
using System;
using System.Collections.Generic;

namespace TubeBase.ImageProcessing
{
    public class GrayToGray : ImageTask
    {
        #region Objects

        public IAssignOperator<byte> AssignOperator { get; set; } = new AssignEqualsByte();

        public GrayToGray() { }

        #endregion

        #region Properties

        /// <summary>
        /// When true, only target pixels equal to 255 may be written.
        /// </summary>
        public bool CheckTargetPixelForBackground { get; set; }

        /// <summary>
        /// Paired by index with GrayValuesToSet; with check {10, 20} and set {1, 2}, a source 20
        /// assigns 2.
        /// </summary>
        public List<byte> GrayValuesToCheck { get; set; }

        public List<byte> GrayValuesToSet { get; set; }

        #endregion

        public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ExecutionInfo execInfo = GetExecutionInfo(stride, width, height, true);

            System.Drawing.Rectangle roi = execInfo.Roi;

            byte* ptrSrcStart = execInfo.GetStartPointer((byte*)sourceImagePointer, stride);
            byte* ptrDstStart = execInfo.GetStartPointer((byte*)targetImagePointer, stride);
            byte* ptrSrc, ptrDst;

            IAssignOperator<byte> assignOperator = AssignOperator;
            List<byte> grayValuesToCheck = GrayValuesToCheck;
            List<byte> grayValuesToSet = GrayValuesToSet;

            // The test is hoisted out of the pixel loops, so the two branches differ only in the
            // 255 check.
            if (CheckTargetPixelForBackground)
            {
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    ptrSrc = ptrSrcStart;
                    ptrDst = ptrDstStart;
                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // Pixels already changed from 255 are skipped, so a second source cannot
                        // overwrite them.
                        if (*ptrDst == 255)
                        {
                            for (int i = 0; i < grayValuesToCheck.Count; i++)
                            {
                                // The break makes the first matching entry win if a value is
                                // listed twice.
                                if (grayValuesToCheck[i] == *ptrSrc)
                                {
                                    assignOperator.Assign(grayValuesToSet[i], ptrDst);
                                    break;
                                }
                            }
                        }
                        ptrSrc++;
                        ptrDst++;
                    }
                    ptrSrcStart += stride;
                    ptrDstStart += stride;
                }
            }
            else
            {
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    ptrSrc = ptrSrcStart;
                    ptrDst = ptrDstStart;
                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        for (int i = 0; i < grayValuesToCheck.Count; i++)
                        {
                            if (grayValuesToCheck[i] == *ptrSrc)
                            {
                                assignOperator.Assign(grayValuesToSet[i], ptrDst);
                                break;
                            }
                        }
                        ptrSrc++;
                        ptrDst++;
                    }
                    ptrSrcStart += stride;
                    ptrDstStart += stride;
                }
            }
        }
    }
}
