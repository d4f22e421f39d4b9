
namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Interface for image
    /// </summary>
    public interface IImage 
    {
        /// <summary>
        /// Width of the image
        /// </summary>
        int Width { get; }

        /// <summary>
        /// Height of the image
        /// </summary>
        int Height { get; }

        /// <summary>
        /// Stride of the image if there is any
        /// </summary>
        int Stride { get; }

        /// <summary>
        /// Image pointer of a bitmap
        /// </summary>
        System.IntPtr ImagePointer { get; }

        /// <summary>
        /// If true, it is a gray scaled image, otherwise it is a rgb image
        /// </summary>
        bool IsGray { get; }

        /// <summary>
        /// Returns the underlying image as object, so callers cast to the concrete type.
        /// </summary>
        object ImageObject { get;  }

        /// <summary>
        /// Keep each Lock matched by an UnLock, also when an error occurs in between.
        /// </summary>
        void Lock();

        void UnLock();
    }
}
