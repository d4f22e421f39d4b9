using System;
using System.Linq;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Extracts the connected component with the biggest bounding box
    /// </summary>
    public class BinaryGetBiggestConnectedComponent : BinaryComponentTask
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public BinaryGetBiggestConnectedComponent(IntPtr labelImage32bpp)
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

            var maxval = regions.Max(x => x.BoundingBoxSize);
            // On a tie in bounding box size, the first region in enumeration order wins. Size is
            // judged by bounding box, not by pixel count.
            var maxregion = regions.Where(x => x.BoundingBoxSize == maxval).First();
            maxregion.ToImage(targetImagePointer, stride, width, height, true);
        }
        #endregion


    }
}
