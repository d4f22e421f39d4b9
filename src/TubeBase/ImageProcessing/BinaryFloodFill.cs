using System;
using System.Collections;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Implements a filling algorithm
    /// </summary>
    public class BinaryFloodFill : BinaryImageTask
    {
        #region Public members

        /// <summary>
        /// Gets or sets the seed where filling should start
        /// </summary>
        public Point Seed { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryFloodFill(Point seed)
        {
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
            // Non-generic stack, so every Point is boxed on push and unboxed on pop.
            Stack stack = new Stack();

            // Initialize target image data with 255
            FillImageData(targetImagePointer, 255, (stride * height));

            byte* basePointerSource = (byte*)sourceImagePointer;
            byte* basePointerTarget = (byte*)targetImagePointer;

            // Push the seed point and start the processing
            Point seed = Seed;
            stack.Push(seed);

            // Indexing with one byte per pixel, so both images must be 8-bit. The seed is not
            // range-checked and must lie inside the image.
            int index = seed.Y * stride + seed.X;
            // Read once before the loop. Every filled pixel must equal this exact value; there is
            // no tolerance.
            byte seedValue = basePointerSource[index];
            while (stack.Count > 0)
            {
                // pick process a element from the top of the stack
                Point p = (Point)stack.Pop();

                // A pixel can be pushed several times, so the visited test below runs on pop, not
                // on push.
                index = p.Y * stride + p.X;

                byte* sourceCurrent = basePointerSource + index;
                byte* targetCurrent = basePointerTarget + index;

                // fill pixels with the seed value that have not been filled yet
                if (*sourceCurrent == seedValue && *targetCurrent != 0x00)
                {
                    *targetCurrent = 0x00;
                    AddValidNeighboursToStack(stack, p, width, height);
                }
            }
        }
        #endregion


    }
}
