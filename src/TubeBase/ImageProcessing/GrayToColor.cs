using System.Collections.Generic;
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Maps 8-bit gray source pixels to 32-bit target pixels through a lookup. Pixels whose value
    /// is not listed leave the target unchanged.
    /// </summary>
    public class GrayToColor : ImageTranslateTask
    {
        public IAssignOperator<UInt32> AssignOperator { get; set; } = new AssignEqualsUint();

        /// <summary>
        /// List of gray values that should be set to desired color.
        /// Table is created form GrayValuesToCheck/ColorsToSet mapping
        /// </summary>
        public List<Byte> GrayValuesToCheck { get; set; }

        /// <summary>
        /// List of colors to replace gray values defined in <see cref="GrayValuesToCheck"/>.
        /// Table is created form GrayValuesToCheck/ColorsToSet mapping
        /// </summary>
        public List<Color> ColorsToSet { get; set; }

        /// <summary>
        /// Implementing abstract Execute method.
        /// </summary>
        /// <param name="sourceImagePointer">Prointer to the source image data memory space.</param>
        /// <param name="targetImagePointer">Prointer to the target image data memory space.</param>
        /// <param name="stride">Image raster start memeory offset of the nex line.</param>
        /// <param name="width">Image width to be processed.</param>
        /// <param name="height">Image height to be processed.</param>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            CheckTargetImageSize(width, height);
            int targetWidth = TargetImageSize.Width;

            byte* posSource;
            uint* psTarget;
            GetStartPointersGrayscaleToColor(sourceImagePointer, targetImagePointer, stride, targetWidth,
                out posSource, out psTarget);

            var processSource = posSource;
            var processTarget = psTarget;
            var assignmentOperator = AssignOperator;
            var grayValuesToCheck = GrayValuesToCheck;
            // Colors are picked by the index of the matching gray value, so ColorsToSet needs at
            // least as many entries as GrayValuesToCheck.
            var colorsToSet = ImageTask.UintsFromColorList(ColorsToSet);

            int heightToProcess = NumberOfLinesToProcess;
            int widthToProcess = NumberOfPixelToProcessPerLine;

            for (int y = 0; y < heightToProcess; y++)
            {
                processSource = posSource;
                processTarget = psTarget;
                for (int x = 0; x < widthToProcess; x++)
                {
                    // The first match wins: if a gray value is listed twice, only its earlier
                    // color is used.
                    for (int i = 0; i < grayValuesToCheck.Count; i++)
                    {
                        if (grayValuesToCheck[i] == *processSource)
                        {
                            assignmentOperator.Assign(colorsToSet[i], processTarget);
                            break;
                        }
                    }
                    processSource++;
                    processTarget++;
                }

                // The source steps by its byte stride and the target by targetWidth uint pixels,
                // so target rows must be packed with no padding.
                posSource += stride;
                psTarget += targetWidth;
            }
        }
    }
}
