/*
 * Combines two images with bitwise OR across the ROI. The result is written back into the source
 * image, and the target image is only read.
 */
namespace TubeBase.ImageProcessing
{
    /// <summary>Task объект для применения операции Boolean OR к двум бинарным изображениям</summary>
    public class BooleanOr : ImageTask
    {
        /// <summary>Применяет операцию Boolean OR к двум бинарным изображениям</summary>
        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            var info = GetExecutionInfo(stride, width, height);
            System.Drawing.Rectangle roi = info.Roi;

            // If the row padding is under 4 bytes, the image is treated as 8-bit and read as uints
            // covering four pixels each. Rows then span stride / 4 uints and x steps by 4.
            // Otherwise each uint is one 32-bit pixel and a row spans width uints. For example,
            // width 640 with stride 640 gives 160 uints per row.
            int widthForCycle = stride - width < 4 ? stride / 4 : width;

            uint* localSourcePointer = (uint*)info.GetLinePointer((int*)sourceImagePointer, widthForCycle) + roi.Left / (widthForCycle == width ? 1 : 4);
            uint* localTargetPointer = (uint*)info.GetLinePointer((int*)targetImagePointer, widthForCycle) + roi.Left / (widthForCycle == width ? 1 : 4);

            for (int y = roi.Top; y < roi.Bottom; ++y)
            {
                var pSrc = localSourcePointer;
                var pDst = localTargetPointer;
                for (int x = roi.Left; x < roi.Right; x += widthForCycle == width ? 1 : 4)
                {
                    *pSrc |= *pDst;
                    ++pSrc;
                    ++pDst;
                }

                localSourcePointer += widthForCycle;
                localTargetPointer += widthForCycle;
            }
        }
    }
}
