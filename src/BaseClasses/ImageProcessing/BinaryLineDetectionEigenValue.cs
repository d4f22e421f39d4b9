/*
 * Separates line-like strokes from noise in a binary image. For each non-white pixel inside the
 * ROI, it flood-fills the connected pixels of value 0 inside a kernel-sized window. It then takes
 * the smaller eigenvalue of the 2x2 covariance of their window coordinates. Every pixel of that
 * window set keeps the smallest eigenvalue seen across all windows in smallEigenvalueBuffer.
 * Pixels whose value ends below Threshold are then written as 0 into a target prefilled with 255.
 * A small eigenvalue means little spread across the main direction, which is how collinear points
 * score.
 */
namespace TubeBase.ImageProcessing
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>Task-объект, позволяющий отделить линии от шума на результате бинаризации предобработанного изображения</summary>
    public class BinaryLineDetectionEigenValue : BinaryKernelTask
    {
        /// <summary>Буфер всех минимальных собственных значений</summary>
        protected float[] smallEigenvalueBuffer;

        /// <summary>Все возможные варианты для 8 связности</summary>
        protected static PixelInfo[] AllNeighbours =
        {
            new PixelInfo { X = -1,Y = -1},
            new PixelInfo { X = 0,Y = -1},
            new PixelInfo { X = 1,Y = -1},
            new PixelInfo { X = -1,Y = 0},
            new PixelInfo { X = 1,Y = 0},
            new PixelInfo { X = -1,Y = 1},
            new PixelInfo { X = 0,Y = 1},
            new PixelInfo { X = 1,Y = 1}
        };

        /// <summary>Для изображений размером до 3 пикселей </summary>
        protected Dictionary<Point, PixelInfo[]> neighboursToCheck = new Dictionary<Point, PixelInfo[]>
        {
            { new Point(-1, -1), new PixelInfo[0] },
            { new Point(-1, 0), new[]
                {
                    new PixelInfo { X = 0,Y = -1},
                    new PixelInfo { X = 1,Y = -1},
                    new PixelInfo { X = 1,Y = 0},
                    new PixelInfo { X = 0,Y = 1},
                    new PixelInfo { X = 1,Y = 1}
                } },
            { new Point(-1, 1), new PixelInfo[0] },
            { new Point(0, -1), new[]
                {
                    new PixelInfo { X = -1,Y = 0},
                    new PixelInfo{ X = -1,Y = 1},
                    new PixelInfo { X = 0,Y = 1},
                    new PixelInfo { X = 1,Y = 0},
                    new PixelInfo { X = 1,Y = 1}
                } },
            { new Point(0, 0), AllNeighbours },
            { new Point(0, 1), new[]
                {
                    new PixelInfo { X = -1,Y = -1},
                    new PixelInfo { X = -1,Y = 0},
                    new PixelInfo { X = 0,Y = -1},
                    new PixelInfo { X = 1,Y = -1},
                    new PixelInfo { X = 1,Y = 0}
                } },
            { new Point(1, -1), new PixelInfo[0] },
            { new Point(1, 0), new[]
                {
                    new PixelInfo { X = -1,Y = -1},
                    new PixelInfo { X = -1,Y = 0},
                    new PixelInfo { X = -1,Y = 1},
                    new PixelInfo { X = 0,Y = -1},
                    new PixelInfo { X = 0,Y = 1}
                } },
            { new Point(1, 1), new PixelInfo[0] }
        };

        /// <summary>Пороговое значение для пикселя. Ниже этого значения - шум</summary>
        public float Threshold { get; set; } = 0.125f;
        /// <summary>Конструктор класса</summary>
        public BinaryLineDetectionEigenValue(int width, int height)
        {
            // The buffer holds one value per pixel and is indexed y * width + x. The width and
            // height given here must match those later passed to Execute.
            smallEigenvalueBuffer = new float[width * height];
        }

        /// <summary>Размера ядра свертки для вычислений</summary>
        public int KernelSize
        {
            get => kernel.Size;
            // Replacing the kernel also changes kernel.Radius, which Execute uses to clip the scan
            // area and to pick keys in neighboursToCheck.
            set => kernel = new Kernel(value);
        }

        /// <summary>Выполняет вычисления</summary>
        /// <param name="sourceImagePointer">Указатель самого изображения</param>
        /// <param name="targetImagePointer">Указатель результирующего изображения</param>
        /// <param name="stride">Stride</param>
        /// <param name="width">Ширина изображения в пикселях</param>
        /// <param name="height">Высота изображения в пикселях</param>
        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            Queue<PixelInfo> queue = new Queue<PixelInfo>();
            var info = GetExecutionInfo(stride, width, height);
            Rectangle roi = info.Roi;

            int kernelSize = kernel.Size;
            int halfKernelSize = kernel.Radius;

            // The whole target image starts white, not only the ROI. Only pixels that pass the
            // threshold in the final loop are set to 0.
            ImageTask.FillImageData(targetImagePointer, 255, stride * height);

            // Resetting the buffer every run keeps minima from an earlier call from leaking into
            // this one.
            InitBuffer();

            // The scan area is the ROI clipped by the kernel radius on each side, so a window
            // centred at (x, y) never reads outside the image.
            int xStart = roi.Left > halfKernelSize ? roi.Left : halfKernelSize;
            int yStart = roi.Top > halfKernelSize ? roi.Top : halfKernelSize;
            int xEnd = roi.Right < width - halfKernelSize ? roi.Right : width - halfKernelSize;
            int yEnd = roi.Bottom < height - halfKernelSize ? roi.Bottom : height - halfKernelSize;

            byte* startSourcePointer = (byte*)sourceImagePointer;

            byte* currentPointer;

            double x1Sqrsum;
            double x2Sqrsum;
            double x1x2Sum;
            double x1Avg;
            double x2Avg;
            double pixelCount;

            // This is an offset from the image base, not from the ROI start. startSourcePointer
            // moves one stride per row, so currentPointer lands on (xStart, y).
            int shiftToStartPointOfKernel = yStart * stride + xStart;

            for (int y = yStart; y < yEnd; ++y)
            {
                currentPointer = startSourcePointer + shiftToStartPointOfKernel;
                for (int x = xStart; x < xEnd; ++x)
                {
                    x1Sqrsum = 0;
                    x2Sqrsum = 0;
                    x1x2Sum = 0;
                    x1Avg = 0;
                    x2Avg = 0;
                    pixelCount = 0;

                    // The seed test accepts any non-white value, but the fill below only collects
                    // pixels that are exactly 0.
                    if (*currentPointer != 255)
                    {
                        // Kernel cells act as visit marks. A value of 255 means unseen and 254
                        // means queued. Lower non-zero values mean rejected, and 0 means part of
                        // the set. The centre is marked 0 but is never added to the coordinate
                        // sums.
                        kernel.Fill(255);
                        kernel.SetAt(halfKernelSize, halfKernelSize, 0);

                        foreach (var t in AllNeighbours)
                        {
                            queue.Enqueue(t);
                            kernel.DecrementAt(t.X + halfKernelSize, t.Y + halfKernelSize);
                        }

                        while (queue.Count > 0)
                        {
                            var p = queue.Dequeue();

                            byte* pixelPointer = p.Pointer(currentPointer, stride);
                            int localX = p.X + halfKernelSize;
                            int localY = p.Y + halfKernelSize;

                            // A pixel is rejected if it is not 0 or its cell already fell below
                            // 254. The decrement takes it under 254 so it is never queued again.
                            if (kernel.GetAt(localX, localY) < 254 || *pixelPointer != 0)
                            {
                                // mimic count--
                                kernel.DecrementAt(localX, localY);
                                continue;
                            }

                            ++pixelCount;

                            // Sums are kept in window-local coordinates from 0 to kernelSize - 1.
                            // This is enough for the covariance, since it does not depend on the
                            // origin.
                            x1Avg += localX;
                            x2Avg += localY;

                            x1Sqrsum += System.Math.Pow(localX, 2);
                            x2Sqrsum += System.Math.Pow(localY, 2);

                            x1x2Sum += localX * localY;

                            kernel.SetAt(localX, localY, 0);

                            // Integer division by the radius maps an offset to -1, 0 or 1 per
                            // axis, which is 1 only on the window border. Edge keys list only
                            // inward neighbours, and corner keys list none, so the fill never
                            // leaves the window. With radius 1 every queued neighbour is on the
                            // border, so the fill stops after the first ring.
                            foreach (var pp in neighboursToCheck[new Point(p.X / halfKernelSize, p.Y / halfKernelSize)])
                            {
                                PixelInfo next = new PixelInfo { X = pp.X + p.X, Y = pp.Y + p.Y };
                                int i = next.X + halfKernelSize;
                                int j = next.Y + halfKernelSize;

                                // Only cells still at 255 are queued. This keeps each window cell
                                // from being queued twice.
                                if (kernel.GetAt(i, j) != 255)
                                    continue;

                                queue.Enqueue(next);
                                kernel.DecrementAt(i, j);
                            }
                        }
                    }

                    if (pixelCount > 0)
                    {
                        x1Avg /= pixelCount;
                        x2Avg /= pixelCount;

                        double x1AvgSqr = x1Avg * x1Avg;
                        double x2AvgSqr = x2Avg * x2Avg;

                        double varX1 = x1Sqrsum / pixelCount - x1AvgSqr;
                        double varX2 = x2Sqrsum / pixelCount - x2AvgSqr;
                        double varX1X2 = x1x2Sum / pixelCount - x1Avg * x2Avg;

                        // The formula gives the smaller eigenvalue of [[varX1, varX1X2], [varX1X2,
                        // varX2]]. With kernel size 3, take set pixels at local (0,1) and (2,1).
                        // Then varX1 = 4/2 - 1 = 1, varX2 = 2/2 - 1 = 0 and varX1X2 = 2/2 - 1 = 0,
                        // so ev1 = 0.5 * (1 - 1) = 0. That is below the default 0.125, so these
                        // pixels become black.
                        float ev1 = (float)(0.5 * (varX1 + varX2 - System.Math.Sqrt(System.Math.Pow(varX1 - varX2, 2) + 4 * System.Math.Pow(varX1X2, 2))));

                        var k = kernel.Data;
                        for (int i = 0; i < k.Length; i++)
                        {
                            if (k[i] != 0)
                                continue;

                            int kernelX = i % kernelSize;
                            int kernelY = i / kernelSize;

                            int actualX = x + kernelX - halfKernelSize;
                            // This maps the window cell back to image coordinates. The buffer
                            // keeps the minimum over every window in which the pixel was part of a
                            // collected set.
                            int bufferIndex = (y + kernelY - halfKernelSize) * width + actualX;

                            if (ev1 < smallEigenvalueBuffer[bufferIndex])
                                smallEigenvalueBuffer[bufferIndex] = ev1;
                        }
                    }

                    ++currentPointer;
                }

                startSourcePointer += stride;
            }

            // записываем результат работы
            byte* targetPointer = (byte*)targetImagePointer;
            byte* localTargetPointer;

            for (int y = 0; y < height; ++y)
            {
                localTargetPointer = targetPointer;
                for (int x = 0; x < width; ++x)
                {
                    // Pixels never reached keep float.MaxValue and stay white. The output pass
                    // covers the full image, not just the ROI.
                    if (smallEigenvalueBuffer[y * width + x] < Threshold)
                    {
                        *localTargetPointer = 0;
                    }
                    ++localTargetPointer;
                }

                targetPointer += stride;
            }
        }

        /// <summary>Определяет среднее для строки или столбца</summary>
        /// <param name="start">Начальная точка</param>
        /// <param name="offset">Смещение</param>
        /// <param name="kernelSize">Размер ядра свертки</param>
        /// <returns>Среднее</returns>
        protected double CalculateCoordinateAverage(int start, int offset, int kernelSize)
        {
            int kernelSizeMinusOne = kernelSize - 1;
            double firstPartSum = kernelSize / 2.0 * kernelSizeMinusOne;
            double secondPartSum = 0;
            for (int i = 0; i < kernelSize; ++i)
            {
                // start * kernelSize + firstPartSum equals the sum of the kernelSize consecutive
                // integers beginning at start. For start = 0, offset = 1 and kernelSize = 3, the
                // steps add 3, 6 and 9, and 18 / 9 returns 2.
                secondPartSum += start * kernelSize + firstPartSum;
                start += offset;
            }

            return secondPartSum / (kernelSize * kernelSize);
        }

        /// <summary>Инициализация буфера малых собственных значений</summary>
        protected void InitBuffer()
        {
            for (int i = 0; i < smallEigenvalueBuffer.Length; ++i)
            {
                // float.MaxValue ensures that any computed eigenvalue replaces it on the first
                // comparison.
                smallEigenvalueBuffer[i] = float.MaxValue;
            }
        }

        /// <summary>Структура информации о координатах пикселя</summary>
        protected struct PixelInfo
        {
            /// <summary>X-координата</summary>
            public int X;

            /// <summary>Y-координата</summary>
            public int Y;

            /// <summary>Указатель на первый байт в пикселе</summary>
            public unsafe byte* Pointer(byte* originalPointer, int stride) =>
                originalPointer + Y * stride + X;

            /// <summary>Переопределенный метод ToString</summary>
            public override string ToString() => $"X = {X}; Y = {Y}";
        }
    }
}
