using System;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// This interface provides a method for executing connected component labeling on an object map.
    /// Although it is used for an object map. We can use it on an classification image as well
    /// </summary>
    public interface IConnectedComponentLabeling 
    {
        /// <summary>
        /// This method applies a connected component labeling algorithm on an object map
        /// </summary>
        int Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height, ref int strideApplied);
    }
}
