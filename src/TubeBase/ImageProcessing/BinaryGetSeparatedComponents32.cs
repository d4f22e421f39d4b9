using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Binary separated components image processing task
    /// </summary>
    public class BinaryGetSeparatedComponents32 : BinaryImageTask
    {
        #region Public members

        /// <summary>
        /// The 32bpp label image of the source image
        /// </summary>
        public IntPtr LabelImage32bpp;

        /// <summary>
        /// Gets or sets the minimum size in a component to be taken into account
        /// </summary>
        public int MinimumSize { get; set; }

        /// <summary>
        /// If each component bitmap should be returned inverted
        /// </summary>
        public Boolean Inverted { get; set; }

        /// <summary>
        /// Determines if components width or height is used as criterion when excluding uninted objects to be found for
        /// </summary>
        public bool IsExclusionCriterionWidthOrHeight { get; set; }

        /// <summary>
        /// The seed to use when excluding components in existing slices
        /// </summary>
        public Point Seed { get; set; }

        /// <summary>
        /// If we should check all pixel in the contour or only skip 5
        /// </summary>
        public Boolean CheckAllContourPixel { get; set; }

        /// <summary>
        /// Both modes write into the caller's source buffer: the inverted mode paints components
        /// there, the normal mode uses it as the fill result.
        /// </summary>
        public override bool ChangesSourceImage => true;

        #endregion

        #region Private members

        /// <summary>
        /// 3x3 image neighbouring kernel for border detection, target image
        /// </summary>
        protected Kernel kernel = new Kernel(3);

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryGetSeparatedComponents32()
        {
            // Default minimum of 50 pixels of bounding box width or height, applied by
            // ComponentIsTooSmall.
            MinimumSize = 50;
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
            Rectangle roi = GetExecutionInfo(stride, width, height, true).Roi;
            Stack stack = new Stack();

            // Contains is a linear search, run once for every ROI pixel in the repaint loop below.
            List<int> validLabelIDs = new List<int>();

            int labelsCount = 0;

            // Initialize target image data with 255
            Int64 totalTargetArea = ((Int64)stride * (Int64)height);
            FillImageData(targetImagePointer, 255, totalTargetArea);

            byte* basePointerTarget = (byte*)targetImagePointer + roi.Top * stride + roi.Left;
            // The label image has a row pitch of width ints with no padding, unlike the 8-bit
            // images, which use stride. It must hold at least width * height ints.
            int* basePointerCCL = (int*)LabelImage32bpp + roi.Top * width + roi.Left;
            FillImageData((IntPtr)basePointerTarget, 255, stride, roi.Height, roi.Width);
            // Setting every byte to 0xFF makes each int read as -1, the "not labelled" marker.
            // Labels outside the ROI are not reset.
            FillImageData((IntPtr)basePointerCCL, 255, width * 4, roi.Height, roi.Width * 4);

            Action<string, IntPtr, int, int, int> logAction = ImageTask.WriteDebugImageAction;
            logAction?.Invoke("ccl32_source", sourceImagePointer, stride, width, height);
            logAction?.Invoke("ccl32_label_init", LabelImage32bpp, stride*4, width, height);
            logAction?.Invoke("ccl32_target_init", targetImagePointer, stride, width, height);

            byte* basePointerSource = (byte*)sourceImagePointer;
            int* basePointerLabel = (int*)LabelImage32bpp;

            byte* lineSourcePointer = basePointerSource + roi.Top * stride;
            int* lineLabelPointer = basePointerLabel + roi.Top * width;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                for (int x = roi.Left; x < roi.Right; x++)
                {
                    byte* sourceRunPointer = lineSourcePointer + x;
                    int* labelRunPointer = lineLabelPointer + x;

                    // choose pixel zero and not labeled previously
                    if (*sourceRunPointer != 0x00 || *labelRunPointer != -1)
                    {
                        continue;
                    }

                    int top = y;
                    int left = x;
                    int bottom = y;
                    int right = x;

                    // We have a starting point in processing
                    labelsCount++;

                    // Push the seed point and start the processing
                    stack.Push(new Point(x, y));
                    // The seed itself is labelled when it is visited as the centre of its own 3x3
                    // neighbourhood. That pushes it a second time, which is harmless because its
                    // neighbours are labelled by then.
                    while (stack.Count > 0)
                    {
                        Point p = (Point)stack.Pop();
                        // The neighbourhood is clipped to the ROI. At p.X == roi.Left the columns
                        // run 0..1 instead of -1..1, so reads never leave the ROI.
                        int fromRowIndex = p.Y == roi.Top ? 0 : -1;
                        int toRowIndex = p.Y == (roi.Bottom - 1) ? 0 : 1;
                        int fromColIndex = p.X == roi.Left ? 0 : -1;
                        int toColIndex = p.X == (roi.Right - 1) ? 0 : 1;

                        // 3x3 neighbourhood including diagonals, so components are 8-connected.
                        for (int j = fromRowIndex; j <= toRowIndex; j++)
                        {
                            int neighY = p.Y + j;
                            int neighYStride = neighY * stride;
                            int neighYWidth = neighY * width;
                            for (int i = fromColIndex; i <= toColIndex; i++)
                            {
                                int neighX = p.X + i;
                                byte* cur = basePointerSource + neighYStride + neighX;
                                if (*cur == 0x00)
                                {
                                    int* curLabel = basePointerLabel + neighYWidth + neighX;
                                    // The label is set at push time, so apart from the seed each
                                    // pixel enters the stack at most once.
                                    if (*curLabel == -1)
                                    {
                                        *curLabel = labelsCount;
                                        Point pushPoint = new Point(neighX, neighY);
                                        stack.Push(pushPoint);

                                        // inspect the neighbour coordinate to determine if it forms a bigger bounding box
                                        if (pushPoint.X < left)
                                            left = pushPoint.X;
                                        if (pushPoint.Y < top)
                                            top = pushPoint.Y;
                                        if (pushPoint.X > right)
                                            right = pushPoint.X;
                                        if (pushPoint.Y > bottom)
                                            bottom = pushPoint.Y;
                                    }
                                }
                            }
                        }
                    }

                    // Right and bottom are inclusive pixel coordinates, hence the +1. A single
                    // pixel gives a 1x1 box.
                    Rectangle boundingBox = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                    // Labels of rejected components stay in the label image but are missing from
                    // validLabelIDs, so they are not repainted.
                    if (!ComponentIsTooSmall(boundingBox))
                    {
                        // We got a valid component that is bigger than what we want
                        validLabelIDs.Add(labelsCount);
                    }
                }

                lineSourcePointer += stride;
                lineLabelPointer += width;
            }

            if (Inverted)
            {
                // First clear the region of interest in the target image and then work with that image
                FillImageData((IntPtr)((byte*)targetImagePointer + roi.Top * stride + roi.Left), 255, stride, roi.Height, roi.Width);
            }

            // We need to paint again based on the valid component labels in the target image
            if (validLabelIDs.Count > 0)
            {
                // The inverted mode paints components into the source image; the normal mode
                // paints them into the whitened target.
                var sourcePointer = (byte*)(Inverted ? sourceImagePointer : targetImagePointer);
                var labelPointer = (int*)LabelImage32bpp;

                sourcePointer += roi.Top * stride;
                labelPointer += roi.Top * width;

                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    byte* runSourcePointer = sourcePointer;
                    int* runLabelPointer = labelPointer;

                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // The row pointers start at column 0, so absolute x indexes them.
                        if (validLabelIDs.Contains(runLabelPointer[x]))
                        {
                            runSourcePointer[x] = 0x00;
                        }
                    }
                    labelPointer += width;
                    sourcePointer += stride;
                }
            }
            logAction?.Invoke("ccl32_target2", targetImagePointer, stride, width, height);


            // Apply filling to the temporary target image to get the area of the blobs filled
            BinaryFill fillTask = new BinaryFill(Seed);
            fillTask.Roi = roi;

            // Inverted = first fill target image and then work with that image for 8bpp output
            var workTarget = Inverted ? targetImagePointer : sourceImagePointer;
            var workSource = Inverted ? sourceImagePointer : targetImagePointer;

            // First fill with white, else noise confuses the stack and we get a mess
            FillImageData((IntPtr)((byte*)workTarget + roi.Top * stride + roi.Left), 255, stride, roi.Height, roi.Width);
            fillTask.Execute(workSource, workTarget, stride, width, height);
            logAction?.Invoke("ccl32_filled", workTarget, stride, width, height);
            if (Inverted)
            {
                // In the inverted mode the filled result already sits in the target.
                return;
            }

            var invert = new BinaryInvert()
            {
                Roi = roi
            };
            // Writes the inverted fill result back from the source buffer into the target, only
            // within the ROI.
            invert.Execute(workTarget, workSource, stride, width, height);
        }

        /// <summary>
        /// Helper function
        /// </summary>
        private bool ComponentIsTooSmall(Rectangle boundingBox)
        {
            // With MinimumSize 50, an 80x10 box is rejected in this mode because its height is
            // below 50.
            if (IsExclusionCriterionWidthOrHeight)
            {
                return boundingBox.Width < MinimumSize || boundingBox.Height < MinimumSize;
            }
            // Here only boxes below the minimum in both directions are rejected, so the same 80x10
            // box is kept.
            return boundingBox.Width < MinimumSize && boundingBox.Height < MinimumSize;
        }
        #endregion


    }
}
