/*
 * Finds where a rectangular patch of a 32-bit template image lines up best in a live image. It
 * tries every shift within a small window and keeps the one with the lowest sum of absolute
 * differences. The constructor clips the patch and window to the template once and caches the
 * template's channel means. Run picks one of three scoring variants; each locks both buffers,
 * scans all shifts and returns the best shift with a quality where 1 means identical pixels.
 */
using System;
using System.Linq;
using System.Drawing;
using Native;

namespace TubeBase.PatternMatching
{
    public class FastPatternSearch
    {
        /// <summary>
        /// IntSAD and IntZSAD read each pixel as one 32-bit value and score its three lower bytes,
        /// with IntZSAD removing each region's channel means first. ByteSAD compares all four bytes
        /// one at a time.
        /// </summary>
        public enum SearchMode
        {
            IntSAD,
            IntZSAD,
            ByteSAD
        }

        private ExclusiveNativeBuffer templateImage;
        private Rectangle patternArea;
        /// <summary>
        /// Search window given as shifts relative to patternArea, inclusive at both ends; the
        /// constructor narrows them so every shifted patch stays inside the template.
        /// </summary>
        private int searchOffsetLeft;
        private int searchOffsetTop;
        private int searchOffsetRight;
        private int searchOffsetBottom;
        /// <summary>
        /// Result of GetAverage(templateImage, patternArea).
        /// </summary>
        private int[] templateAverage;

        /// <summary>
        /// Bounds of the whole template image, used to clip the pattern area.
        /// </summary>
        public Rectangle TemplateDomain
        {
            get { return new Rectangle(0, 0, templateImage.Width, templateImage.Height); }
        }

        public FastPatternSearch(ExclusiveNativeBuffer templateImage, Rectangle patternArea, int searchOffsetLeft = -5, int searchOffsetTop = -5, int searchOffsetRight = 5, int searchOffsetBottom = 5)
        {
            this.templateImage = templateImage;
            this.patternArea = patternArea;
            
            // Clipping comes before the offset checks so that those checks use the clipped patch.
            this.patternArea.Intersect(TemplateDomain);

            this.searchOffsetLeft = searchOffsetLeft;
            this.searchOffsetTop = searchOffsetTop;
            this.searchOffsetRight = searchOffsetRight;
            this.searchOffsetBottom = searchOffsetBottom;

            // A patch starting at x 3 with searchOffsetLeft -5 ends up with -3, so the leftmost
            // shift starts at column 0. The right and bottom limits use the template size, so the
            // live image is expected to be at least that large.
            while (this.searchOffsetLeft + this.patternArea.Left < 0)
            {
                this.searchOffsetLeft++;
            }

            while (this.searchOffsetTop + this.patternArea.Top < 0)
            {
                this.searchOffsetTop++;
            }

            while (this.searchOffsetRight + this.patternArea.Right > templateImage.Width)
            {
                this.searchOffsetRight--;
            }

            while (this.searchOffsetBottom + this.patternArea.Bottom > templateImage.Height)
            {
                this.searchOffsetBottom--;
            }

            // Computed once because the template patch does not change between runs; only the ZSAD
            // variant uses it.
            this.templateAverage = GetAverage(this.templateImage, this.patternArea);
        }

        /// <summary>
        /// Any mode other than IntZSAD or ByteSAD falls through to IntSAD.
        /// </summary>
        public PatternMatchingResult Run(ExclusiveNativeBuffer liveImage, SearchMode searchMode = SearchMode.IntSAD)
        {
            switch (searchMode)
            {
                case SearchMode.IntZSAD:
                    return Run4BytePointerZSAD(liveImage);
                case SearchMode.ByteSAD:
                    return Run1BytePointerSAD(liveImage);
                case SearchMode.IntSAD:
                default:
                    return Run4BytePointerSAD(liveImage);
            }
        }

        /// <summary>
        /// Zero-mean SAD: each channel's mean is subtracted from both template and live pixels
        /// before comparing, so a uniform brightness change between the images cancels out. If
        /// every live channel is 10 higher than the template, both means differ by 10 and every
        /// term is 0.
        /// </summary>
        public unsafe PatternMatchingResult Run4BytePointerZSAD(ExclusiveNativeBuffer liveImage)
        {
            int patternLeft = patternArea.Left;
            int patternTop = patternArea.Top;
            int patternWidth = patternArea.Width;
            int patternHeight = patternArea.Height;
            long pixelsNumber = patternWidth * patternHeight;
            int leftOffset = searchOffsetLeft;
            int topOffset = searchOffsetTop;
            int bottomOffset = searchOffsetBottom;
            int rightOffset = searchOffsetRight;

            int templateStride = templateImage.Stride;
            int liveStride = liveImage.Stride;
            int difference;
            // Worst possible sum, where all three channels of every pixel differ by 255; it is
            // also the start value, so any real match lowers it.
            int maxDifference = patternArea.Width * patternArea.Height * 3 * 255;
            int lowestDifference = maxDifference;
            int bestMatchX = 0;
            int bestMatchY = 0;

            // Both buffers stay locked during the pointer work and are unlocked just before
            // returning.
            templateImage.Lock();
            liveImage.Lock();


            // Strides are in bytes, so dividing by 4 gives the row length in 32-bit pixels; this
            // needs strides that are multiples of 4.
            int templateStrideInt = templateStride / 4;
            int liveStrideInt = liveStride / 4;

            // angenommen die Zeilenbreite der Puffer stimmt, dann können wir die Imagepointer vollends als Int-Pointer behandeln
            int rightDistTemplate = templateStrideInt - patternArea.Width;
            // Added after each patch row to skip from the end of that row to the patch start on
            // the next row.
            int rightDistLive = liveStrideInt - patternArea.Width;

            int* templatePointer = ((int*)templateImage.MemoryPtr) + patternArea.Left + patternArea.Top * templateStrideInt;
            int* startLivePointer = ((int*)liveImage.MemoryPtr);

            for (int offsetY = topOffset; offsetY <= bottomOffset; offsetY++)
            {
                for (int offsetX = leftOffset; offsetX <= rightOffset; offsetX++)
                {
                    #region bestimme Summe des Live-Bildbereiches für die Mittelwert-Bildung

                    int* livePointer = startLivePointer + (offsetY + patternTop) * liveStrideInt + offsetX + patternLeft;
                    // The live mean is recomputed for every shift because each shift covers a
                    // different live window.
                    long[] sums = new long[] { 0, 0, 0 };

                    for (int y = 0; y < patternHeight; y++)
                    {
                        for (int x = 0; x < patternWidth; x++)
                        {
                            sums[0] += Math.Abs((*livePointer & 0xFF));
                            sums[1] += Math.Abs((*livePointer >> 8 & 0xFF));
                            sums[2] += Math.Abs((*livePointer >> 16 & 0xFF));
                            livePointer++;
                        }
                        livePointer = livePointer + rightDistLive;
                    }

                    // Integer means, truncated the same way as in GetAverage.
                    int[] liveAverage = new int[] { (int)(sums[0] / pixelsNumber), (int)(sums[1] / pixelsNumber), (int)(sums[2] / pixelsNumber) };
                    
                    #endregion bestimme Summe des Live-Bildbereiches für die Mittelwert-Bildung

                    #region Berechne Nullsummentreue Summe der Differenzen

                    int* workTemplatePointer = templatePointer;
                    livePointer = startLivePointer + (offsetY + patternTop) * liveStrideInt + offsetX + patternLeft;
                    difference = 0;

                    for (int y = 0; y < patternHeight; y++)
                    {
                        for (int x = 0; x < patternWidth; x++)
                        {
                            difference += Math.Abs((*workTemplatePointer & 0xFF) - templateAverage[0] - (*livePointer & 0xFF) + liveAverage[0]);
                            difference += Math.Abs((*workTemplatePointer >> 8 & 0xFF) - templateAverage[1] - (*livePointer >> 8 & 0xFF) + liveAverage[1]);
                            difference += Math.Abs((*workTemplatePointer >> 16 & 0xFF) - templateAverage[2] - (*livePointer >> 16 & 0xFF) + liveAverage[2]);
                            workTemplatePointer++;
                            livePointer++;
                        }
                        workTemplatePointer = workTemplatePointer + rightDistTemplate;
                        livePointer = livePointer + rightDistLive;
                    }
                    #endregion Berechne Summe der absoluten Differenzen
                     // The strict less-than keeps the first shift found on ties, scanning top to
                     // bottom and then left to right.
                     if (difference < lowestDifference)
                    {
                        bestMatchX = offsetX;
                        bestMatchY = offsetY;
                        lowestDifference = difference;
                    }
                }
            }

            templateImage.Unlock();
            liveImage.Unlock();

            // Quality is 1 - lowest / max: a 10x10 patch has a max of 76500, so a lowest sum of
            // 7650 gives 0.9.
            return new PatternMatchingResult(bestMatchX, bestMatchY, 1 - (double)lowestDifference / (double)maxDifference);
        }

        /// <summary>
        /// Plain SAD over the three lower bytes of each 32-bit pixel with no mean removal, so
        /// brightness differences count in full.
        /// </summary>
        public unsafe PatternMatchingResult Run4BytePointerSAD(ExclusiveNativeBuffer liveImage)
        {
            int patternLeft = patternArea.Left;
            int patternTop = patternArea.Top;
            int patternWidth = patternArea.Width;
            int patternHeight = patternArea.Height;

            int leftOffset = searchOffsetLeft;
            int topOffset = searchOffsetTop;
            int bottomOffset = searchOffsetBottom;
            int rightOffset = searchOffsetRight;

            int templateStride = templateImage.Stride;
            int liveStride = liveImage.Stride;
            int difference;
            int maxDifference = patternArea.Width * patternArea.Height * 3 * 255;
            int lowestDifference = maxDifference;
            int bestMatchX = 0;
            int bestMatchY = 0;
            
            templateImage.Lock();
            liveImage.Lock();

            int templateStrideInt = templateStride / 4;
            int liveStrideInt = liveStride / 4;

            // angenommen die Zeilenbreite der Puffer stimmt, dann können wir die Imagepointer vollends als Int-Pointer behandeln
            int rightDistTemplate = templateStrideInt - patternArea.Width;
            int rightDistLive = liveStrideInt - patternArea.Width;

            int* templatePointer = ((int*)templateImage.MemoryPtr) + patternArea.Left + patternArea.Top * templateStrideInt;
            int* startLivePointer = ((int*)liveImage.MemoryPtr);

            for (int offsetY = topOffset; offsetY <= bottomOffset; offsetY++)
            {
                for (int offsetX = leftOffset; offsetX <= rightOffset; offsetX++)
                {
                    #region Berechne Summe der Differenzen

                    int* workTemplatePointer = templatePointer;

                    // Shifted live position: the patch's own position plus the current offset,
                    // counted in pixels.
                    int* livePointer = startLivePointer + (offsetY + patternTop) * liveStrideInt + offsetX + patternLeft;


                    difference = 0;

                    for (int y = 0; y < patternHeight; y++)
                    {
                        for (int x = 0; x < patternWidth; x++)
                        {
                            difference += Math.Abs((*workTemplatePointer & 0xFF) - (*livePointer & 0xFF));
                            difference += Math.Abs((*workTemplatePointer >> 8 & 0xFF) - (*livePointer >> 8 & 0xFF));
                            difference += Math.Abs((*workTemplatePointer >> 16 & 0xFF) - (*livePointer >> 16 & 0xFF));
                            workTemplatePointer++;
                            livePointer++;
                        }
                        workTemplatePointer = workTemplatePointer + rightDistTemplate;
                        livePointer = livePointer + rightDistLive;
                    }
                    #endregion Berechne Summe der absoluten Differenzen
                    if (difference < lowestDifference)
                    {
                        bestMatchX = offsetX;
                        bestMatchY = offsetY;
                        lowestDifference = difference;
                    }
                }
            }

            templateImage.Unlock();
            liveImage.Unlock();

            return new PatternMatchingResult(bestMatchX, bestMatchY, 1 - (double)lowestDifference / (double)maxDifference);
        }

        /// <summary>
        /// Byte-wise SAD that walks 4 bytes per pixel, so the top byte of each pixel is compared as
        /// well.
        /// </summary>
        public unsafe PatternMatchingResult Run1BytePointerSAD(ExclusiveNativeBuffer liveImage)
        {
            int patternLeft = patternArea.Left;
            int patternTop = patternArea.Top;
            int patternWidth = patternArea.Width;
            int patternHeight = patternArea.Height;
            int leftOffset = searchOffsetLeft;
            int topOffset = searchOffsetTop;
            int bottomOffset = searchOffsetBottom;
            int rightOffset = searchOffsetRight;

            int templateStride = templateImage.Stride;
            int liveStride = liveImage.Stride;

            int difference;
            int maxDifference = patternArea.Width * patternArea.Height * 3 * 255;
            int lowestDifference = maxDifference;
            int bestMatchX = 0;
            int bestMatchY = 0;

            templateImage.Lock();
            liveImage.Lock();

            // Bytes between the end of a patch row and the start of the next, since rows here are
            // walked in bytes rather than in pixels.
            int templateStrideOffset = templateImage.Stride - (patternArea.Width * 4);
            int liveStrideOffset = liveImage.Stride - (patternArea.Width * 4);

            byte* startTemplatePointer = ((byte*)templateImage.MemoryPtr) + patternArea.Left * 4 + patternArea.Top * templateStride;
            byte* startLivePointer = ((byte*)liveImage.MemoryPtr);

            int patternWidth4 = patternWidth * 4;

            for (int offsetY = topOffset; offsetY <= bottomOffset; offsetY++)
            {
                for (int offsetX = leftOffset; offsetX <= rightOffset; offsetX++)
                {
                    #region Berechne Summe der Differenzen

                    byte* templatePointer = startTemplatePointer;
                    byte* livePointer = startLivePointer + (offsetY + patternTop) * liveStride + (offsetX + patternLeft) * 4;

                    difference = 0;

                    for (int y = 0; y < patternHeight; y++)
                    {
                        for (int x = 0; x < patternWidth4; x++)
                        {
                            difference += Math.Abs((*templatePointer) - (*livePointer));
                            templatePointer++;
                            livePointer++;
                        }
                        templatePointer = templatePointer + templateStrideOffset;
                        livePointer = livePointer + liveStrideOffset;
                    }
                    #endregion Berechne Summe der absoluten Differenzen
                    if (difference < lowestDifference)
                    {
                        bestMatchX = offsetX;
                        bestMatchY = offsetY;
                        lowestDifference = difference;
                    }
                }
            }

            templateImage.Unlock();
            liveImage.Unlock();

            return new PatternMatchingResult(bestMatchX, bestMatchY, 1 - (double)lowestDifference / (double)maxDifference);
        }

        /// <summary>
        /// Returns the truncated integer mean of each of the three lower bytes over roi, ordered
        /// bits 0-7, 8-15 and 16-23; values 10, 11 and 12 in one channel give 11.
        /// </summary>
        protected unsafe int[] GetAverage(ExclusiveNativeBuffer image, Rectangle roi)
        {
            long pixelsNumber = roi.Width * roi.Height;
            int strideInPixels = image.Stride / 4;
            long[] sums = new long[] { 0, 0, 0 };

            image.Lock();

            // Pixels to skip from the end of one roi row to the start of the next.
            int rowOffset = strideInPixels - roi.Width;

            int* dataPtr = (((int*)image.MemoryPtr) + roi.Left + roi.Top * strideInPixels);
            for (int y = 0; y < roi.Height; y++)
            {
                for (int x = 0; x < roi.Width; x++)
                {
                    sums[0] += Math.Abs((*dataPtr & 0xFF));
                    sums[1] += Math.Abs((*dataPtr >> 8 & 0xFF));
                    sums[2] += Math.Abs((*dataPtr >> 16 & 0xFF));
                    dataPtr++;
                }
                dataPtr += rowOffset;
            }
            
            image.Unlock();
            
            return new int[] { (int)(sums[0]/pixelsNumber), (int)(sums[1]/pixelsNumber), (int)(sums[2]/pixelsNumber) };
        }
    }
}
