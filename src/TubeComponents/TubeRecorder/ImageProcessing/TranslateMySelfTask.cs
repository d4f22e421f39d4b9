/*
 * Moves the region of interest of an image in place by the offset given by the base class, filling
 * the pixels it leaves behind with ColorToSet. Both 8-bit gray and 32-bit color layouts are
 * handled. When the target lies after the source in memory, the copy runs from the last pixel
 * backwards so that overlapping pixels are read before they are overwritten.
 */
using System;
using System.Drawing;

namespace TubeBase.ImageProcessing
{
    public class TranslateMySelfTask : ImageTranslateTask
    {
        public Color ColorToSet { get; set; } = Color.Black;

        protected override Point TargetStartLocation { get { return TargetImageOffset; } }

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // With no Roi the whole image is moved.
            if (Roi == null) Roi = new Rectangle(0, 0, width, height);
            CheckTargetImageSize(width, height);
            // Gray rows are width bytes padded by fewer than 4 bytes; anything wider is read as
            // 32-bit color.
            bool isGrayScale = stride - width < 4;
            int lineCount = NumberOfLinesToProcess;
            int lineLength = NumberOfPixelToProcessPerLine;
            // The passed target is ignored, so the move always happens inside the source buffer.
            targetImagePointer = sourceImagePointer; // for the moment they are  the same;
            unsafe
            {
                if (isGrayScale)
                {
                    // Gray images take only the red component of the fill colour.
                    byte color = ColorToSet.R;
                    byte* sourceHor, targetHor;
                    GetStartPointersGray(sourceImagePointer, targetImagePointer, stride, stride, out sourceHor, out targetHor);
                    bool backward = targetHor > sourceHor; // a shift right or down runs from the last pixel back (i mirrors x and y), so each is read before it is overwritten
                    for (int y = 0; y < lineCount; y++)
                    {
                        byte* src = sourceHor;
                        byte* trg = targetHor;
                        for (int x = 0; x < lineLength; x++)
                        {
                            // Forward, i is 0 and src and trg walk on. Backward, i mirrors the
                            // position: with 3 lines of 4 pixels and stride 8, step (0,0) reaches
                            // offset 19, the last pixel, and step (2,3) reaches offset 0, the
                            // first.
                            int i = backward ? (lineCount - 1 - 2 * y) * stride + lineLength - 1 - 2 * x : 0;
                            trg[i] = src[i];
                            // The fill comes after the copy, so pixels that are later written as
                            // targets lose it, and only uncovered vacated pixels keep the colour.
                            src[i] = color;
                            src++;
                            trg++;
                        }
                        sourceHor += stride;
                        targetHor += stride;
                    }
                }
                else
                {
                    // The colour is written with its alpha byte.
                    uint color = (uint)ColorToSet.ToArgb();
                    uint* sourceHor, targetHor;
                    // Colour rows are width uints apart, so width serves as the pitch for both
                    // pointers.
                    GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, width, width, out sourceHor, out targetHor);
                    bool backward = targetHor > sourceHor;
                    for (int y = 0; y < lineCount; y++)
                    {
                        uint* src = sourceHor;
                        uint* trg = targetHor;
                        for (int x = 0; x < lineLength; x++)
                        {
                            int i = backward ? (lineCount - 1 - 2 * y) * width + lineLength - 1 - 2 * x : 0;
                            trg[i] = src[i];
                            src[i] = color;
                            src++;
                            trg++;
                        }
                        sourceHor += width;
                        targetHor += width;
                    }
                }
            }
        }
    }
}
