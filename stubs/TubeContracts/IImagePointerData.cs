// Stand-in for the maker's TubeContracts assembly: IImagePointerData, the description of a raw image pointer.
using System;

namespace TubeContracts.Imaging
{
    public interface IImagePointerData
    {
        int BytesPerPixel { get; set; }

        int Height { get; set; }

        int ImageStride { get; set; }

        int Width { get; set; }

        object LockObject { get; set; }

        IntPtr Pointer { get; set; }
    }
}
