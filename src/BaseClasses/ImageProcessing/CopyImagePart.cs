/*
 * Copies the ROI of the source image row by row into a target image of TargetImageSize. It handles
 * both 8-bit images, stepped in bytes by stride, and 32-bit images, stepped in uints by width.
 */
namespace TubeBase.ImageProcessing
{
    using System;
    using System.Drawing;

    /// <summary>Класс для копирования части изображения</summary>
    public class CopyImagePart : ImageTranslateTask
    {
        /// <summary>Копирует часть исходного изображения в результирующее</summary>
        /// <param name="sourceImagePointer">Указатель на первый байт исходного изображения</param>
        /// <param name="targetImagePointer">Указатель на первый байт результирующего изображения</param>
        /// <param name="stride">Stride исходного изображения</param>
        /// <param name="width">Ширина исходного изображения в пикселах</param>
        /// <param name="height">Высота исходного изображения в пикселах</param>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // A missing Roi defaults to the whole image. The assignment stays on the object, so
            // later calls reuse it.
            if (Roi == null)
            {
                Roi = new Rectangle(0, 0, width, height);
            }
            CheckTargetImageSize(width, height);

            Rectangle roi = Roi.Value;

            // Padding under 4 bytes selects the 8-bit path, for example width 100 with stride 100.
            bool isGrayImage = stride - width < 4;

            int srcStride = isGrayImage ? stride : width;
            // The target row length comes from TargetImageSize.Width. It is converted to a gray
            // stride on the 8-bit path and used directly as a uint count for 32-bit images.
            int dstStride = isGrayImage ? GetStrideGrayFromWidth(TargetImageSize.Width) : TargetImageSize.Width;

            int height4 = NumberOfLinesToProcess;
            int width4 = GetNumberOfBytesToProcessPerLine(isGrayImage);
            
            if (isGrayImage)
            {
                GetStartPointersGray(sourceImagePointer, targetImagePointer, srcStride, dstStride, out
                    byte* localSourcePointer, out byte* localTargetPointer);
                for (int y = 0; y < height4; ++y)
                {
                    // Each row is a single block copy of width4 units taken from
                    // GetNumberOfBytesToProcessPerLine, so rows are never copied pixel by pixel.
                    CopyImageData((IntPtr)localSourcePointer, (IntPtr)localTargetPointer, width4);

                    localSourcePointer += srcStride;
                    localTargetPointer += dstStride;
                }
            }
            else
            {
                GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, srcStride, dstStride, out
                    uint* localSourcePointer, out uint* localTargetPointer);
                for (int y = 0; y < height4; ++y)
                {
                    CopyImageData((IntPtr)localSourcePointer, (IntPtr)localTargetPointer, width4);

                    localSourcePointer += srcStride;
                    localTargetPointer += dstStride;
                }
            }
        }
    }
}
