using System;
using System.Collections.Generic;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary end point search image processing task
    /// </summary>
    public class BinaryFindEndPoints : BinaryImageTask
    {
        #region Private fields

        /// <summary>
        /// Refilled for every foreground pixel and handed to IsEndPointAdvanced, so its contents
        /// hold only for the current pixel.
        /// </summary>
        protected Kernel kernel = new Kernel(3);

        private List<Point> pointsFound = new List<Point>();
        #endregion

        #region Public members

        /// <summary>
        /// The points found after execution
        /// </summary>
        public List<Point> PointsFound => pointsFound;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryFindEndPoints()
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
            // Clearing at the start keeps results from building up across runs. PointsFound
            // exposes this same list, so a reference a caller kept is emptied here too.
            pointsFound.Clear();

            byte* sourceBasePointer = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
            {
                byte* sourceRunPointer;

                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    sourceRunPointer = sourceBasePointer;

                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // Pixels equal to 255 are background and are never reported.
                        if (*sourceRunPointer != 255)
                        {
                            kernel.FillBackgroundOnBoundary((IntPtr)sourceRunPointer, 1, x, y, stride, width, height);
                            if (IsEndPointAdvanced(kernel))
                            {
                                // Coordinates are in full-image space, because x and y run over
                                // the ROI bounds rather than from zero.
                                pointsFound.Add(new Point(x, y));
                            }
                        }
                        sourceRunPointer++;
                    }

                    // Rows advance by stride, not width, to step over any padding at the end of
                    // each row.
                    sourceBasePointer += stride;
                }
            }
        }
        #endregion


    }
}
