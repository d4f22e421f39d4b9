/*
 * Applies a per-pixel operation supplied by a subclass to two source images of the same layout and
 * writes the result to a target image. Only the region given by GetExecutionInfo is processed.
 * SourceImagePointer2 must be set before Execute, and Bias is available for subclasses to add to
 * each result.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public abstract class ArithmeticalTask : ImageTask
    {
        public byte Bias { get; set; }
        public IntPtr SourceImagePointer2 { get; set; }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Row padding under 4 bytes means one byte per pixel; otherwise pixels are treated as
            // 32-bit.
            var isGrey = (stride - width) < 4;
            var info = GetExecutionInfo(stride, width, height, isGrey);
            var roi = info.Roi;
            
            if (isGrey)
            {
                var startPointerSrc = info.GetStartPointer((byte*)sourceImagePointer, stride);
                var startPointerSrc2 = info.GetStartPointer((byte*)SourceImagePointer2, stride);
                var startPointerTarg = info.GetStartPointer((byte*) targetImagePointer, stride);

                
                // Each row restarts from the saved row start, and the start then advances by a
                // full stride, so row padding is skipped.
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    var sPtrSrc = startPointerSrc;
                    var sPtrSrc2 = startPointerSrc2;
                    var sPtrTarg = startPointerTarg;

                    for (var x = roi.Left; x < roi.Right; x++)
                    {
                        *sPtrTarg = Operate(*sPtrSrc, *sPtrSrc2);
                        sPtrSrc++;
                        sPtrSrc2++;
                        sPtrTarg++;
                    }
                    startPointerSrc += stride;
                    startPointerSrc2 += stride;
                    startPointerTarg += stride;
                }
                return;
            }

            // In the 32-bit path, start pointers use width as the row length in pixels, so these
            // images are expected to have no row padding.
            var startPointerSrc4 = (uint*) info.GetStartPointer((int*) sourceImagePointer, width);
            var startPointerSrc2_4 = (uint*) info.GetStartPointer((int*) SourceImagePointer2, width);
            var startPointerTarg4 = (uint*)info.GetStartPointer((int*)targetImagePointer, width);

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                var sPtrSrc = startPointerSrc4;
                var sPtrSrc2 = startPointerSrc2_4;
                var sPtrTarg = startPointerTarg4;

                // Each target pixel gets alpha 0xFF, and its three lower bytes are combined one
                // channel at a time; the top byte of the sources is not read.
                for (var x = roi.Left; x < roi.Right; x++)
                {
                    *sPtrTarg = 0xFF000000; // set alpha byte to full opacity
                    *sPtrTarg |= Operate((byte)(*sPtrSrc), (byte)(*sPtrSrc2));
                    *sPtrTarg |= (uint)Operate((byte)(*sPtrSrc >> 8), (byte)(*sPtrSrc2 >> 8)) << 8;
                    *sPtrTarg |= (uint)Operate((byte)(*sPtrSrc >> 16), (byte)(*sPtrSrc2 >> 16)) << 16;
                    sPtrSrc++;
                    sPtrSrc2++;
                    sPtrTarg++;
                }
                startPointerSrc4 += width;
                startPointerSrc2_4 += width;
                startPointerTarg4 += width;
            }
        }

        /// <summary>
        /// Combines one channel value from each source into one target value. It is called once per
        /// pixel for 8-bit images and three times per pixel for 32-bit images.
        /// </summary>
        public abstract byte Operate(byte input1, byte input2);
    }
}
