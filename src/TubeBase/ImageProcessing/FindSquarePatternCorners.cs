/*
 * Marks the corners of a checkerboard-like square pattern in an 8-bit gray image. For each ROI
 * pixel far enough from the edges, Execute points four Kernel windows at the areas above-left,
 * above-right, below-left and below-right of it. Evaluate then checks their histograms: each
 * window needs a narrow gray range, diagonal windows need similar peaks, and the two diagonals
 * must differ in brightness. A passing pixel becomes 0 in the target and any other scanned pixel
 * 255; 32-bit input throws.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics.Contracts;
using System.Linq;


namespace TubeBase.ImageProcessing
{
    public class FindSquarePatternCorners : ImageTask
    {
        private int kernelSize = 5;
        private int gap = 1;
        /// <summary>
        /// Four empty slots; the constructor's call to Initialize fills each one with a Kernel.
        /// </summary>
        private List<Kernel> kernels = new List<Kernel>(new Kernel[4]);

        public double PairMinimumSimilarity { get; set; } = 0.9;
        public double MinimumCrossDelta { get; set; } = 25;
        public int MaximumRange { get; set; } = 120;

        public FindSquarePatternCorners()
        {
            Initialize(kernelSize, gap);
        }

        public void Initialize(int kernelSize, int gap)
        {
            this.kernelSize = kernelSize;
            this.gap = Kernel.ToPositiveOddOrMinimum(gap, false);
            for (int i = 0; i < kernels.Count; i++)
            {
                kernels[i] = new Kernel(kernelSize);
            }
        }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            bool pixelsAsGrayValues = stride - width < sizeof(uint);

            var execInfo = GetExecutionInfo(stride, width, height, pixelsAsGrayValues);
            var rectangle = execInfo.Roi;

            int halfGap = gap / 2;
            // Pixels closer than border to an image edge are skipped so the windows stay inside
            // the image. With the defaults (kernel 5, gap 1, halfGap 0), border is 5.
            int border = kernelSize + halfGap;
            int left = Math.Max(rectangle.Left, border);
            int top = Math.Max(rectangle.Top, border);
            int right = Math.Min(rectangle.Right, width - border);
            int bottom = Math.Min(rectangle.Bottom, height - border);

            if (pixelsAsGrayValues)
            {
                // Offset of the first scanned pixel from the ROI start. The target is addressed
                // with the source stride, so it must share the source's layout.
                int firstPixel = (left - rectangle.Left) + (top - rectangle.Top) * stride;

                byte* posSource = execInfo.GetStartPointer((byte*)sourceImagePointer, stride) + firstPixel;
                byte* ptarget = execInfo.GetStartPointer((byte*)targetImagePointer, stride) + firstPixel;

                for (int y = top; y < bottom; y++)
                {
                    byte* pSource = posSource;
                    byte* pTarget = ptarget;

                    for (int x = left; x < right; x++)
                    {
                        // Windows start either border columns to the left or halfGap to the right
                        // of the pixel, and either border rows up or halfGap rows down. In kernel
                        // order this gives top-left, top-right, bottom-left and bottom-right.
                        kernels[0].ExternalData = CreateKernelInfo((IntPtr)(pSource - border - (border*stride)), stride, width, height);
                        kernels[1].ExternalData = CreateKernelInfo((IntPtr)(pSource + halfGap - (border * stride)), stride, width, height);
                        kernels[2].ExternalData = CreateKernelInfo((IntPtr)(pSource - border + (halfGap * stride)), stride, width, height);
                        kernels[3].ExternalData = CreateKernelInfo((IntPtr)(pSource + halfGap + (halfGap * stride)), stride, width, height);

                        *pTarget = Evaluate();
                        pSource++;
                        pTarget++;
                    }


                    posSource += stride;
                    ptarget += stride;
                }
            }
            else
                throw new NotSupportedException("'FindSquarePatternCorners' does not yet support color image processing.");

        }

        private Kernel.DataInfo CreateKernelInfo(IntPtr ptr, int stride, int width, int height)
        {
            return new Kernel.DataInfo()
            {
                StartPointer = ptr,
                ImageHeight = height,
                ImageWidth = width,
                Stride = stride,
            };
        }

        public byte Evaluate()
        {
            var histo1 = kernels[0].GetHistogram();
            var histo2 = kernels[1].GetHistogram();
            var histo3 = kernels[2].GetHistogram();
            var histo4 = kernels[3].GetHistogram();

            if (!Evaluate(histo1) || !Evaluate(histo2) || !Evaluate(histo3) || !Evaluate(histo4))
                return byte.MaxValue;

            int peakTopLeft, peakBottomRight, peakTopRight, peakBottomLeft;

            // Kernels 0 and 3 form one diagonal, kernels 1 and 2 the other.
            if (!Evaluate(histo1, histo4, out peakTopLeft, out peakBottomRight) || !Evaluate(histo2, histo3, out peakTopRight, out peakBottomLeft))
                return byte.MaxValue;

            if (!CrossCheck(peakTopLeft, peakBottomRight, peakTopRight, peakBottomLeft))
                return byte.MaxValue;

            return 0;
        }

        private bool CrossCheck(int peakTopLeft, int peakBottomRight, int peakTopRight, int peakBottomLeft)
        {
            // Uses integer averages of each diagonal's peaks. For example, 200 and 210 give 205,
            // 30 and 40 give 35, and |205 - 35| = 170 meets the default of 25.
            return Math.Abs((peakTopLeft + peakBottomRight)/2 - (peakTopRight+ peakBottomLeft)/2) >= MinimumCrossDelta;
        }

        private bool Evaluate(Histogram histo)
        {
            // find range - if it is to big it is not a square

            int left, right;
            if (!histo.GetRange(out left, out right))
                return false;

            // A window whose occupied gray values span more than MaximumRange is too mixed to be a
            // single square.
            return right - left <= MaximumRange;
        }

        private bool Evaluate(Histogram histo1, Histogram histo2, out int peak1, out int peak2)
        {
            peak1 = histo1.GetPeak();
            peak2 = histo2.GetPeak();
            // A peak at gray 0 fails the pair, which also keeps the division below from dividing
            // by zero.
            if (peak1 == 0 || peak2 == 0)
                return false;

            // Peaks 100 and 95 give |100/95 - 1| ≈ 0.053, which is within 1 - 0.9 = 0.1, so the
            // pair matches.
            return Math.Abs(((double)peak1 / peak2) - 1) <= 1 - PairMinimumSimilarity;
        }

    }

}
