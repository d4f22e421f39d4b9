/*
 * Marks the outermost foreground pixels of a binary image as seen from the four sides of the
 * region of interest. The target is first set to background, then four independent passes run:
 * each row is scanned from its left end and from its right end, and each column from its top and
 * from its bottom. In each scan only the first pixel with value 0 is copied to the target as 0,
 * and the scan stops there. Pixels hidden behind another foreground pixel in all four directions,
 * such as holes or concave parts, stay 255.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary simple contour image processing task
    /// </summary>
    public class BinaryContourSimple : BinaryImageTask
    {
        #region Private fields

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryContourSimple()
        {
        }

        #endregion

        #region ImageTask overrides

        /// <summary>
        /// Executes the task based on raw pointer data
        /// </summary>
        /// <param name="sourceImagePointer">Pointer to start of the underlying source image</param>
        /// <param name="targetImagePointer">Pointer to start of the underlying target image</param>
        /// <param name="stride">Stride of the underlying image</param>
        /// <param name="width">Width of the underlying image</param>
        /// <param name="height">Height of the underlying image</param>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ExecutionInfo executionInfo = GetExecutionInfo(stride, width, height, true);
            Rectangle roi = executionInfo.Roi;
            // Every target pixel starts as background, so only the pixels hit by the four scans
            // end up as 0; the whole buffer is filled, not just the region of interest.
            FillImageData(targetImagePointer, 255, (stride * height));

            // Both walks begin from these start pointers, and all later offsets (roi.Width-1, x,
            // stride_height) are counted from them.
            byte* sourceBasePointer = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
            byte* targetBasePointer = executionInfo.GetStartPointer((byte*)targetImagePointer, stride);
            {
                byte* sourceRunPointer;
                byte* targetRunPointer;

                // scan from left
                byte* currentLineSourcePointer = sourceBasePointer;
                byte* currentLineTargetPointer = targetBasePointer;
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    sourceRunPointer = currentLineSourcePointer;
                    targetRunPointer = currentLineTargetPointer;

                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // Only an exact 0 counts as foreground here; other non-255 values are
                        // passed over, and a row with no 0 leaves its target row untouched.
                        // Example: for a row 255,0,0,255,0,255 this pass marks index 1 and stops.
                        if (*sourceRunPointer == 0)
                        {
                            *targetRunPointer = 0;
                            break;
                        }
                        sourceRunPointer++;
                        targetRunPointer++;
                    }

                    currentLineSourcePointer += stride;
                    currentLineTargetPointer += stride;
                }

                // scan from right
                
                currentLineSourcePointer = sourceBasePointer + roi.Width-1;
                currentLineTargetPointer = targetBasePointer + roi.Width-1;
                
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    sourceRunPointer = currentLineSourcePointer;
                    targetRunPointer = currentLineTargetPointer;

                    // For the same row 255,0,0,255,0,255 this pass marks index 4, so index 2 stays
                    // 255 in the result.
                    for (int x = roi.Width - 1; x >= 0; x--)
                    {
                        if (*sourceRunPointer == 0)
                        {
                            *targetRunPointer = 0;
                            break;
                        }
                        sourceRunPointer--;
                        targetRunPointer--;
                    }

                    currentLineSourcePointer += stride;
                    currentLineTargetPointer += stride;
                }

                // scan from top
                for (int x = 0; x < roi.Width; x++)
                {
                    sourceRunPointer = sourceBasePointer + x;
                    targetRunPointer = targetBasePointer + x;

                    // Columns are walked by adding stride, so each step moves one row down.
                    for (int y = 0; y < roi.Height; y++)
                    {
                        if (*sourceRunPointer == 0)
                        {
                            *targetRunPointer = 0;
                            break;
                        }
                        sourceRunPointer += stride;
                        targetRunPointer += stride;
                    }
                }

                // scan from bottom
                int stride_height = stride * (roi.Height - 1);
                for (int x = 0; x < roi.Width; x++)
                {
                    // stride_height is the offset of the last row of the region, from where the
                    // bottom scan moves up one stride per step.
                    sourceRunPointer = sourceBasePointer + stride_height + x;
                    targetRunPointer = targetBasePointer + stride_height + x;

                    for (int y = roi.Height-1; y >=0; y--)
                    {
                        if (*sourceRunPointer == 0)
                        {
                            *targetRunPointer = 0;
                            break;
                        }
                        sourceRunPointer -= stride;
                        targetRunPointer -= stride;
                    }
                }

            }
        }
        #endregion
    }
}
