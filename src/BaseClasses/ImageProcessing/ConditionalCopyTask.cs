/*
 * Walks the ROI pixel by pixel and hands Evaluate the source and target address of each pixel. The
 * rule for what is copied lives entirely in Evaluate, which must be set before Execute. The pixel
 * format is chosen from the stride, and that choice also decides whether the addresses point at
 * bytes or at uints.
 */
namespace TubeBase.ImageProcessing
{
    using System;

    /// <summary>Task-объект производящий копирование с какими-либо условиями</summary>
    public class ConditionalCopyTask : ImageTask
    {
        /// <summary>Действие, выполняемое в методе Execute</summary>
        public Action<IntPtr, IntPtr> Evaluate { get; set; }

        /// <summary>Выполняет действие, определенное в поле Evaluate</summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Padding under 4 bytes means 8-bit pixels. For example, width 100 with stride 100
            // counts as gray, while width 100 with stride 400 counts as 32-bit color.
            bool isGray = stride - width < 4;

            var info = GetExecutionInfo(stride, width, height, isGray);
            var roi = info.Roi;

            if (isGray)
            {
                byte* localSourcePointer = info.GetStartPointer((byte*)sourceImagePointer, stride);
                byte* localTargetPointer = info.GetStartPointer((byte*)targetImagePointer, stride);

                for (int y = roi.Top; y < roi.Bottom; ++y)
                {
                    var pSrc = localSourcePointer;
                    var pDst = localTargetPointer;
                    for (int x = roi.Left; x < roi.Right; ++x)
                    {
                        Evaluate((IntPtr)pSrc, (IntPtr)pDst);
                        ++pSrc;
                        ++pDst;
                    }

                    localSourcePointer += stride;
                    localTargetPointer += stride;
                }
            }
            else
            {
                // In 32-bit mode a row is counted as width uints, so the stride is not used for
                // row stepping.
                uint* localSourcePointer = (uint*)info.GetStartPointer((int*)sourceImagePointer, width);
                uint* localTargetPointer = (uint*)info.GetStartPointer((int*)targetImagePointer, width);

                for (int y = roi.Top; y < roi.Bottom; ++y)
                {
                    var pSrc = localSourcePointer;
                    var pDst = localTargetPointer;
                    for (int x = roi.Left; x < roi.Right; ++x)
                    {
                        Evaluate((IntPtr)pSrc, (IntPtr)pDst);
                        ++pSrc;
                        ++pDst;
                    }

                    localSourcePointer += width;
                    localTargetPointer += width;
                }
            }
        }
    }
}
