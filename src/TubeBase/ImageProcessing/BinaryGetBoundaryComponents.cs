using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Extracts the connected components that touch the image border
    /// </summary>
    public class BinaryGetBoundaryComponents : BinaryComponentTask
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryGetBoundaryComponents(IntPtr labelImage32bpp)
            : base(labelImage32bpp)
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
        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Regions come from the label image passed to the constructor, not from the source
            // pointer.
            var regions = ccl.Regions;
            if (regions.Count == 0)
            {
                // With no regions the target is left exactly as the caller passed it.
                return;
            }

            foreach (var region in regions)
            {
                var rect = region.BoundingBox;
                // Right and Bottom are exclusive, since Right is Left plus Width. Right == width
                // therefore means the box reaches the last column.
                if (rect.Left==0 || rect.Top==0 || rect.Right==width || rect.Bottom==height)
                {
                    // Every matching region is drawn into the same target, so several border
                    // components accumulate there.
                    region.ToImage(targetImagePointer, stride, width, height, true);
                }
            }
        }
        #endregion


    }
}
