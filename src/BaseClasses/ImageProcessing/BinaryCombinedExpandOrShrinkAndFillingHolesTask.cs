namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Сначала заполняются "дырки" чтобы избежать их разрастания при последующей обработке путём наращивания или сужения. 
    /// После наращивания или сужения результат записывается в target. 
    /// С высокой степенью вероятности можно делать in-place обработку 
    /// (можно передать один и тот же указатель как в source, так и в target)
    /// </summary>
    public class BinaryCombinedExpandOrShrinkAndFillingHolesTask : BinaryImageTask
    {
        /// <summary>
        /// Closing fills holes up to FillingHoleSize, and it always runs before dilation or
        /// erosion. Without that order a hole would grow or shrink along with the mask.
        /// </summary>
        private readonly BinaryClosing closingTask = new BinaryClosing();
        private readonly BinaryDilate dilationTask = new BinaryDilate();
        private readonly BinaryErode erosionTask = new BinaryErode();
        /// <summary>
        /// This task is used only in the final copy-back, when the last step wrote its result into
        /// the source buffer.
        /// </summary>
        private readonly GrayToGray grayToGrayTask = new GrayToGray
        {
            CheckTargetPixelForBackground = true,
            GrayValuesToCheck = new System.Collections.Generic.List<byte> { 0 },
            GrayValuesToSet = new System.Collections.Generic.List<byte> { 0 },
        };

        private int expansionSize = 3;

        /// <summary>Размер расширения или сужения в пикселах</summary>
        public int ExpansionSize
        {
            get => expansionSize;
            set
            {
                // Execute resets all kernels through SetNewKernel, so the value stored here is
                // what takes effect on each run.
                expansionSize = value;
                dilationTask.KernelSize = value;
                erosionTask.KernelSize = value;
            }
        }

        /// <summary>Размер тела "дырки", подлежащей заполнению в пикселах</summary>
        public int FillingHoleSize { get; set; }

        /// <inheritdoc />
        public override void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            // The properties are read once, so a change during a run does not mix settings.
            int fillingHoleSize = FillingHoleSize;
            int expansionSize = ExpansionSize;
            bool needToFillHoles = fillingHoleSize > 0;
            bool needToChangeMask = expansionSize != 0;
            // If both values are zero the method returns at once and the target buffer is left
            // unchanged.
            if (!needToChangeMask && !needToFillHoles)
                return;

            // The sign of ExpansionSize picks dilation (positive) or erosion (negative). Its
            // absolute value is the kernel size, so -3 erodes with a kernel of 3.
            bool needToExpand = needToChangeMask && expansionSize > 0;
            bool needToShrink = needToChangeMask && expansionSize < 0;

            closingTask.SetNewKernel(fillingHoleSize);
            dilationTask.SetNewKernel(System.Math.Abs(expansionSize));
            erosionTask.SetNewKernel(System.Math.Abs(expansionSize));

            nint actualSourceImagePointer = sourceImagePointer;
            // This starts at the source. Every path that reaches the step logic then points it at
            // the buffer that holds the latest result.
            nint actualTargetImagePointer = sourceImagePointer;
            nint originalTargetImagePointer = targetImagePointer;

            WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_source_initial", sourceImagePointer, stride, width, height);
            WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_target_initial", targetImagePointer, stride, width, height);

            if (needToFillHoles)
            {
                actualTargetImagePointer = targetImagePointer;

                // Closing writes its result into the target buffer.
                closingTask.Run(actualSourceImagePointer, actualTargetImagePointer, stride, width, height);

                WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_target_afterClosing", targetImagePointer, stride, width, height);

                if (needToExpand)
                {
                    // меняем значения указателей местами, что приводит к тому, что результат после манипуляций
                    // с sourceImage выведется в targetImage и наоборот, после манипуляций с targetImage - в sourceImage
                    SwapPointers(ref actualSourceImagePointer, ref actualTargetImagePointer);

                    dilationTask.Run(actualSourceImagePointer, actualTargetImagePointer, stride, width, height);

                    WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_source_afterDilation", sourceImagePointer, stride, width, height);
                }
                else if (needToShrink)
                {
                    // меняем значения указателей местами, что приводит к тому, что результат после манипуляций
                    // с sourceImage выведется в targetImage и наоборот, после манипуляций с targetImage - в sourceImage
                    SwapPointers(ref actualSourceImagePointer, ref actualTargetImagePointer);

                    erosionTask.Run(actualSourceImagePointer, actualTargetImagePointer, stride, width, height);

                    WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_source_afterErosion", sourceImagePointer, stride, width, height);
                }
            }
            else
            {
                if (needToExpand)
                {
                    actualTargetImagePointer = targetImagePointer;

                    dilationTask.Run(actualSourceImagePointer, actualTargetImagePointer, stride, width, height);

                    WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_target_afterDilation", targetImagePointer, stride, width, height);
                }
                else if (needToShrink)
                {
                    actualTargetImagePointer = targetImagePointer;

                    erosionTask.Run(actualSourceImagePointer, actualTargetImagePointer, stride, width, height);

                    WriteDebugImageAction?.Invoke(nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask) + "_target_afterErosion", targetImagePointer, stride, width, height);
                }
            }

            // After closing plus dilation or erosion, the result sits in the source buffer, and
            // the source's original content has been overwritten. The result is then moved into
            // the target.
            if (actualTargetImagePointer != originalTargetImagePointer)
            {
                // The whole target (stride * height bytes) is reset to 255 first. Any pixel that
                // grayToGrayTask does not write stays white.
                ImageTask.FillImageData(targetImagePointer, 255, stride * height);

                grayToGrayTask.Run(actualTargetImagePointer, originalTargetImagePointer, stride, width, height);
            }
        }
    }
}
