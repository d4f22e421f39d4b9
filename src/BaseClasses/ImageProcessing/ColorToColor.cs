/*
 * Remaps colors in a 32-bit image over the ROI. Each source pixel is tested against ColorsToCheck
 * in order, and the first match writes the matching ColorsToSet entry into the target pixel.
 * Target pixels with no match are left as they were.
 */
namespace TubeBase.ImageProcessing
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>Task-объект для проверки и установки значений для 32 битного (цвет) изображения</summary>
    public class ColorToColor : ImageTranslateTask
    {
        /// <summary>Список значений цвета для проверки</summary>
        public List<Color> ColorsToCheck { get; set; }

        /// <summary>Список соответствующих цветов для установки в случае соответствия в ColorsToCheck</summary>
        public List<Color> ColorsToSet { get; set; }

        /// <summary>Оператор присваивания</summary>
        public IAssignOperator<uint> AssignOperator { get; set; } = new AssignEqualsUint();

        /// <summary>Оператор сравнения</summary>
        public ICompareOperator<Color, Color> CompareOperator { get; set; } = new CompareEqualsColorWithoutAlpha();

        /// <inheritdoc />
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            CheckTargetImageSize(width, height);

            Roi = GetExecutionInfo(stride, width, height).Roi;

            // Source rows are counted in uints and assumed to be exactly width pixels long, with
            // no padding.
            int strideSrc = width;
            // If no positive target width is set, the target is assumed to have the same row
            // length as the source.
            int strideDst = TargetImageSize.Width <= 0 ? width : TargetImageSize.Width;

            GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, strideSrc, strideDst, out var localSourcePointer, out var localTargetPointer);

            var assignOperator = AssignOperator;
            var comparator = CompareOperator;

            var colorsToCheck = ColorsToCheck;
            var uintsToSet = UintsFromColorList(ColorsToSet);

            int h = NumberOfLinesToProcess;
            int w = NumberOfPixelToProcessPerLine;
            uint* pSrc, pDst;

            for (int y = 0; y < h; ++y)
            {
                pSrc = localSourcePointer;
                pDst = localTargetPointer;

                for (int x = 0; x < w; ++x)
                {
                    // The first match wins, so earlier entries take priority. The list built from
                    // ColorsToSet needs an entry for every index of ColorsToCheck.
                    for (int i = 0; i < colorsToCheck.Count; ++i)
                    {
                        // The raw 32-bit pixel is read as ARGB. The default comparator ignores
                        // alpha.
                        if (!comparator.Compare(colorsToCheck[i], Color.FromArgb((int)*pSrc))) continue;
                        assignOperator.Assign(uintsToSet[i], pDst);
                        break;
                    }
                    ++pSrc;
                    ++pDst;
                }

                localSourcePointer += strideSrc;
                localTargetPointer += strideDst;
            }
        }
    }
}
