namespace TubeBase.ImageProcessing
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Task-объект для компрессии классической RGB-картинки (32 бита на пиксель) в картинку из 8-битных пикселей
    /// </summary>
    public class ColorChannelCompressToByte : ImageTranslateTask
    {
        /// <summary>Свойство для получения компрессора, используемого для данного task-объекта</summary>
        public IColorChannelCompressor Compressor { get; set; } = new BlueChannelCompressor();

        /// <summary>Делегат, позволяющий компрессовать только по условию.</summary>
        public Func<IntPtr, IntPtr, long> ConditionalCompress { get; set; }

        /// <summary>Маска для сравнения цветов указанных в пикселях. Если маска - null, то сравнения не происходит</summary>
        public Color? MaskColor { get; set; }

        /// <summary>Если значение установлено в true, то пиксель будет компрессован только
        /// если цвет указанный в маске, НЕ подходит. В противном случае будет компрессован
        /// только при совпадении. Если маска не используется, то значение данного поля не имеет смысла</summary>
        public bool CheckConditionMaskNegative { get; set; }

        /// <summary>Mirrors the result image around X axis</summary>
        public bool MirrorX { get; set; }

        /// <summary>Mirrors the result image around Y axis</summary>
        public bool MirrorY { get; set; }

        /// <summary>Количество сжатых пикселей</summary>
        public long CompressedPixelCount { get; set; }

        /// <summary>
        /// Получения указателей на текущие пиксели в исходном и результирующем изображениях.
        /// В данном случае изображение записывается с конца и снизу вверх
        /// </summary>
        /// <param name="sourceImagePointer">Указатель на первый байт исходного изображения</param>
        /// <param name="targetImagePointer">Указатель на первый (и единственный) байт результирующего изображения</param>
        /// <param name="strideSrc">Stride исходного изображения</param>
        /// <param name="strideDst">Stride результирующего изображения</param>
        /// <param name="ptrSrc">Начальный пиксель исходного изображения</param>
        /// <param name="ptrDst">Начальный пиксель результирующего изображения</param>
        /// <param name="dstStepX">Shift in x axis</param>
        /// <param name="dstStepY">Shift in y axis</param>
        protected unsafe void GetStartPointersColorToColor(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out uint* ptrSrc, out uint* ptrDst, out int dstStepX, out int dstStepY)
        {
            // By default the target is filled forwards in both directions.
            dstStepX = dstStepY = 1;
            GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, strideSrc, strideDst, out ptrSrc, out ptrDst);

            if (MirrorX)
            {
                dstStepX = -1;
                // With MirrorX the fill starts at the last uint of the first target row and moves
                // left.
                ptrDst += strideDst - 1;
            }

            if (MirrorY)
            {
                dstStepY = -1;
                // With MirrorY the fill starts at the last target row and moves up one row at a
                // time.
                ptrDst += strideDst * (TargetImageSize.Height - 1);
            }
        }

        /// <summary>Компрессует пиксель не зависимо от цвета указанного в маске</summary>
        /// <param name="sourceImagePointer">Указатель на текущий пиксель исходного изображения</param>
        /// <param name="targetImagePointer">Указатель на текущий пиксель результирующего изображения</param>
        /// <returns>Возвращает 1 в случае компрессии пикселя, 0 в противном случае</returns>
        public unsafe long UnconditionalCompress(IntPtr sourceImagePointer, IntPtr targetImagePointer)
        {
            Compressor.Compress((uint*)sourceImagePointer, (uint*)targetImagePointer);
            return 1;
        }
        /// <summary>Совершает компрессию пиксела только если цвет указанный в маске совпадает
        /// с цветом в пикселе исходного изображения</summary>
        /// <param name="sourceImagePointer">Указатель на текущий пиксель исходного изображения</param>
        /// <param name="targetImagePointer">Указатель на текущий пиксель результирующего изображения</param>
        /// <returns>Возвращает 1 в случае компрессии пикселя, 0 в противном случае</returns>
        public unsafe long CompressCheckMaskPositive(IntPtr sourceImagePointer, IntPtr targetImagePointer)
        {
            uint* srcImagePtr = (uint*)sourceImagePointer;
            ulong srcPixel = *srcImagePtr;

            // This is a bitwise overlap test, not an equality test. Any set bit shared with
            // ToArgb() of the mask counts as a match, alpha bits included.
            if ((srcPixel & (ulong)MaskColor.Value.ToArgb()) != 0)
            {
                Compressor.Compress(srcImagePtr, (uint*)targetImagePointer);
                return 1;
            }
            return 0;
        }
        /// <summary>Совершает компрессию пиксела только если цвет указанный в маске НЕ совпадает
        /// с цветом в пикселе исходного изображения</summary>
        /// <param name="sourceImagePointer">Указатель на текущий пиксель исходного изображения</param>
        /// <param name="targetImagePointer">Указатель на текущий пиксель результирующего изображения</param>
        /// <returns>Возвращает 1 в случае компрессии пикселя, 0 в противном случае</returns>
        public unsafe long CompressCheckMaskNegative(IntPtr sourceImagePointer, IntPtr targetImagePointer)
        {
            uint* srcImagePtr = (uint*)sourceImagePointer;
            ulong srcPixel = *srcImagePtr;

            if ((srcPixel & (ulong)MaskColor.Value.ToArgb()) == 0)
            {
                Compressor.Compress(srcImagePtr, (uint*)targetImagePointer);
                return 1;
            }
            return 0;
        }

        /// <inheritdoc />
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,  int height)
        {
            CheckTargetImageSize(width,height);

            CompressedPixelCount = 0;

            // A delegate set by the caller is kept. Otherwise one is chosen from MaskColor and
            // CheckConditionMaskNegative for this run and cleared at the end, so the next run
            // chooses again.
            var unconditional = ConditionalCompress == null;

            if (unconditional)
            {
                ConditionalCompress = UnconditionalCompress;
                if (MaskColor != null)
                {
                    if (CheckConditionMaskNegative)
                        ConditionalCompress = CompressCheckMaskNegative;
                    else
                        ConditionalCompress = CompressCheckMaskPositive;
                }
            }

            var info = GetExecutionInfo(stride, width, height);
            Roi = info.Roi;

            // Source rows are read as width uints, one per 32-bit pixel, and the stride argument
            // is not used here.
            int srcStride = width;
            // The target is 8-bit and is written four pixels per uint, so its byte stride is
            // divided by 4.
            int dstStride = GetStrideGrayFromWidth(TargetImageSize.Width) / 4;

            // MirrorX reverses the bytes inside each packed uint, while dstStepX = -1 reverses the
            // order of the uints. Together they mirror the whole row.
            Compressor.ByteOrderInverse = MirrorX;
            
            GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, srcStride, dstStride, out var localSourcePointer, out var localTargetPointer, out var dstStepX, out var dstStepY);

            uint* pSrc,pDst;
            int height4 = NumberOfLinesToProcess;
            // The width is rounded up to whole groups of four. For width 10, fullGroups is 2 and
            // width4 is 3, and the last group holds 2 real pixels plus 2 zeros.
            int width4 = width / 4;
            int fullGroups = width / 4;
            uint* tail = stackalloc uint[4];
            // Row step in uints. It is negative when MirrorY is set.
            int shift = dstStride * dstStepY;
            while (width4 * 4 < width) width4++;
            for (int y = 0; y < height4; ++y)
            {
                pSrc = localSourcePointer;
                pDst = localTargetPointer;
                for (int x = 0; x < width4; ++x)
                {
                    uint* pIn = pSrc;
                    // The partial last group is copied into tail, padded with zeros, so the
                    // compressor never reads past the end of the row.
                    if (x == fullGroups)
                    {
                        for (int i = 0; i < 4; ++i)
                            tail[i] = i < width - fullGroups * 4 ? pSrc[i] : 0;
                        pIn = tail;
                    }
                    // Each call covers four pixels, so the counter grows by at most 1 per group of
                    // four.
                    CompressedPixelCount += ConditionalCompress((IntPtr)pIn, (IntPtr)pDst);
                    pSrc += 4;
                    pDst+= dstStepX;
                }

                localSourcePointer += srcStride;
                localTargetPointer += shift;
            }

            if (unconditional)
                ConditionalCompress = null;
        }
    }
}
