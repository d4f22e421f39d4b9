using System;
using System.Collections;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Implements a filling algorithm
    /// </summary>
    public class BinaryFill : BinaryImageTask
    {
        #region Public members

        /// <summary>
        /// Gets or sets the seed where filling should start
        /// </summary>
        public Point Seed { get; set; }

        /// <summary>
        /// If the target image coming in should be preserved
        /// </summary>
        public bool SuppressFillTargetWithBackground { get; set; }
        #endregion

        #region Private members

        /// <summary>
        /// 3x3 image neighbouring kernel for border detection, source image
        /// </summary>
        protected Kernel kernelSource = new Kernel(3);

        /// <summary>
        /// 3x3 image neighbouring kernel for border detection, target image
        /// </summary>
        protected Kernel kernelTarget = new Kernel(3);

        /// <summary>
        /// Dilatation filter
        /// </summary>
        protected Kernel kernelFill = new Kernel(KernelFill);
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryFill(Point seed)
        {
            // The seed is in image coordinates and is used directly as an index, so it must lie
            // inside the image and the ROI.
            Seed = seed;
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
            // A non-generic stack, so each Point is boxed on push and unboxed on pop. Pixels are
            // handled last in, first out.
            Stack stack = new Stack();

            // Initialize target image data with 255
            if (!SuppressFillTargetWithBackground)
            {
                // Only the ROI rectangle is reset to 255. Target pixels outside it keep their
                // value.
                FillImageData((IntPtr)((byte*)targetImagePointer + (roi.Top * stride) + roi.Left), 255, stride, roi.Height, roi.Width);
            }
            byte* basePointerSource = (byte*)sourceImagePointer;
            byte* basePointerTarget = (byte*)targetImagePointer;

            // Push 0 at the seed point and start point the processing
            Point seed = Seed;
            stack.Push(seed);
            // The seed is marked with 0 in the target before any neighbour is examined.
            basePointerTarget[seed.Y * stride + seed.X] = 0;

            // Ends when the stack is empty. New pixels are pushed only by
            // WriteKernelDataAndPushForegroundPixel.
            while (stack.Count > 0)
            {
                Point p = (Point)stack.Pop();
                // The index is relative to the image start, not to the ROI.
                int indexer = p.Y * stride + p.X;
                byte* sourceCurrent = basePointerSource + indexer;
                byte* targetCurrent = basePointerTarget + indexer;

                // There is significant common code here with region growing
                kernelSource.FillBackgroundOnBoundary((IntPtr)sourceCurrent, 1, p.X, p.Y, stride, roi);

                // dilate the target neighbourhood by the fill kernel to find edges that serve the filling
                kernelTarget.FillBackgroundOnBoundary((IntPtr)targetCurrent, 1, p.X, p.Y, stride, roi);
                kernelTarget.Dilate(kernelFill);

                // take the intersection between the 3x3 neighbour image and the dilated version of target image
                // to have a selective way of choosing which edges should determine the filling region limits
                kernelTarget.Intersect(kernelSource);

                // write the data in the 3x3 kernel to the target image and push foreground elements on the stack
                WriteKernelDataAndPushForegroundPixel(kernelTarget, stack, basePointerTarget, p.X, p.Y, stride, width, height, roi);
            }
        }
        #endregion
    }
}
