namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Класс, позволяющий найти непрерывные линии на бинарном изображении, идущие вдоль строк или столбцов
    /// </summary>
    public class BinaryContinuousLineDetector : BinaryImageTask
    {
        /// <summary>Режим распознавания линий</summary>
        public PassageDetectionMode Mode { get; set; } = PassageDetectionMode.Both;

        /// <summary>Запись о найденном совпадении для строк</summary>
        public class Match
        {
            /// <summary>Конструктор </summary>
            public Match(int finalPos = -1)
            {
                // A FinalPosition of -1 means no matching row or column has been recorded yet.
                FinalPosition = finalPos;
                NumberOfConsecutiveMatches = 0;
            }
            /// <summary>Финальная позиция искомой области</summary>
            public int FinalPosition { get; set; }
            /// <summary>Количество подряд идущих подходящих строк (столбцов)</summary>
            public int NumberOfConsecutiveMatches { get; set; }
        }

        /// <summary>Найденные совпадения для строк</summary>
        public System.Collections.Generic.List<Match> HorizontalMatches { get; private set; } = new System.Collections.Generic.List<Match>();

        /// <summary>Найденные совпадения для столбцов</summary>
        public System.Collections.Generic.List<Match> VerticalMatches { get; private set; } = new System.Collections.Generic.List<Match>();

        /// <summary>Добавили ли мы строку или столбец в найденные совпадения</summary>
        public bool HasHorizontalMatches => HorizontalMatches.Count > 0;

        /// <summary>Добавили ли мы строку или столбец в найденные совпадения</summary>
        public bool HasVerticalMatches => VerticalMatches.Count > 0;

        /// <summary>Минимальный процент качества совпадения строки. Если количество черных пикселей в строке соответствует проценту больше или равно этому, 
        /// строка добавляется в HorizontalMatches.</summary>
        public double MinimumQualityPercentage { get; set; } = 0.95;

        /// <summary>
        /// Добавляем подходящие строки, столбцы в HorizontalMatches,HorizontalMatches
        /// </summary>
        /// <param name="sourceImagePointer">Указатель на исходное изображение</param>
        /// <param name="targetImagePointer">resulting image</param>
        /// <param name="stride">Stride</param>
        /// <param name="width">Ширина исходного изображения в пикселах</param>
        /// <param name="height">Высота исходного изображения в пикселах</param>
        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            // Results from the previous run are cleared, so the lists only describe the last
            // image.
            HorizontalMatches.Clear();
            VerticalMatches.Clear();

            var info = GetExecutionInfo(stride, width, height);
            System.Drawing.Rectangle roi = info.Roi;

            int blackPixels;
            int linesCount = 0;

            int finalPos = -1;

            // The threshold is truncated. A ROI width of 100 at 0.95 needs 95 pixels, and a width
            // of 10 needs 9, because 9.5 becomes 9.
            int minimumPixelsForHorizontal = (int)(roi.Width * MinimumQualityPercentage);
            int minimumPixelsForVertical = (int)(roi.Height * MinimumQualityPercentage);

            // Both scans start at the top-left pixel of the ROI, not at the image origin.
            byte* startSourcePointer = info.GetStartPointer((byte*)sourceImagePointer, stride);

            byte* currentRowPointer = startSourcePointer;
            byte* currentColumnPointer;

            if (Mode.HasFlag(PassageDetectionMode.Horizontal))
            {
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    bool end = false;
                    blackPixels = 0;
                    currentColumnPointer = currentRowPointer;
                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        // Any value other than 255 counts as black, not only 0.
                        if (*currentColumnPointer != 255)
                            ++blackPixels;
                        ++currentColumnPointer;
                    }

                    // Rows that pass in a row form one run. FinalPosition is the last row of the
                    // run in absolute coordinates. For example, rows 10, 11 and 12 give
                    // FinalPosition 12 with a count of 3.
                    if (blackPixels >= minimumPixelsForHorizontal)
                    {
                        ++linesCount;
                        finalPos = y;
                        // A run that reaches the last ROI row is closed here, because no failing
                        // row will follow it.
                        if (y == roi.Bottom - 1)
                            end = true;
                    }
                    else if (linesCount > 0)
                        end = true;

                    if (end)
                    {
                        HorizontalMatches.
                            Add(new Match
                            {
                                FinalPosition = finalPos,
                                NumberOfConsecutiveMatches = linesCount
                            });
                        linesCount = 0;
                    }
                    // Rows are advanced by stride, so padding bytes at the end of a row are
                    // skipped.
                    currentRowPointer += stride;
                }
            }

            if (Mode.HasFlag(PassageDetectionMode.Vertical))
            {
                // Horizontal state is reset, so the column scan starts with no open run.
                finalPos = -1;
                currentRowPointer = startSourcePointer;
                linesCount = 0;

                for (int x = roi.Left; x < roi.Right; x++)
                {
                    blackPixels = 0;
                    currentColumnPointer = currentRowPointer;
                    for (int y = roi.Top; y < roi.Bottom; y++)
                    {
                        if (*currentColumnPointer != 255)
                            ++blackPixels;

                        // Walking down a column steps by stride, one row at a time.
                        currentColumnPointer += stride;
                    }
                    // Columns use the same rule as rows, with the threshold based on the ROI
                    // height.
                    if (blackPixels >= minimumPixelsForVertical)
                    {
                        ++linesCount;
                        finalPos = x;
                    }
                    else if (finalPos >= 0)
                    {
                        VerticalMatches.
                            Add(new Match
                            {
                                FinalPosition = finalPos,
                                NumberOfConsecutiveMatches = linesCount
                            });
                        linesCount = 0;
                        finalPos = -1;
                    }

                    // The next column is one byte to the right of the current top pixel.
                    ++currentRowPointer;
                }

                // A run that touches the right edge of the ROI is flushed after the loop. The row
                // scan instead closes such a run inside its loop.
                if (finalPos >= 0)
                {
                    VerticalMatches.
                        Add(new Match
                        {
                            FinalPosition = finalPos,
                            NumberOfConsecutiveMatches = linesCount
                        });
                    linesCount = 0;
                }
            }
        }

        /// <summary>Режимы работы для BinaryContinuousLineDetector</summary>
        [System.Flags]
        public enum PassageDetectionMode
        {
            /// <summary>Искать только горизонтальные линии</summary>
            Horizontal = 1,
            /// <summary>Искать только вертикальные линии</summary>
            Vertical = 2,
            /// <summary>Искать и горизонтальные, и вертикальные линии</summary>
            Both = Horizontal | Vertical
        }
    }
}
