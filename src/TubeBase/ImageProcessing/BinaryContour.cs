using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary contour image processing task
    /// </summary>
    public class BinaryContour : BinaryImageTask
    {
        #region Private fields

        /// <summary>
        /// Refilled for every foreground pixel, so its contents describe only the pixel currently
        /// being visited.
        /// </summary>
        protected Kernel kernel = new Kernel(3);

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryContour()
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
            // The whole buffer, row padding included, is pre-filled with 255. Anything not set to
            // 0 below, including pixels outside the ROI, therefore stays background.
            FillImageData(targetImagePointer, 255, (stride * height));

            byte* sourceBasePointer = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
            byte* targetBasePointer = executionInfo.GetStartPointer((byte*)targetImagePointer, stride);
            {
                byte* sourceRunPointer;
                byte* targetRunPointer;

                // The loop treats the base pointers as pixel (roi.Left, roi.Top). Rows advance by
                // stride and pixels by one byte, so the image must hold one byte per pixel.
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    sourceRunPointer = sourceBasePointer;
                    targetRunPointer = targetBasePointer;

                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // Only foreground pixels (any value other than 255) can become contour
                        // pixels.
                        if (*sourceRunPointer != 255)
                        {
                            kernel.FillBackgroundOnBoundary((IntPtr)sourceRunPointer, 1, x, y, stride, width, height);
                            foreach (byte spot in kernel.Data)
                            {
                                // One background value in the kernel is enough to mark the pixel
                                // as contour, so the scan stops at the first hit.
                                if (spot == 255)
                                {
                                    *targetRunPointer = 0;
                                    break;
                                }
                            }
                        }
                        sourceRunPointer++;
                        targetRunPointer++;
                    }

                    sourceBasePointer += stride;
                    targetBasePointer += stride;
                }
            }
        }
        #endregion
    }
}
