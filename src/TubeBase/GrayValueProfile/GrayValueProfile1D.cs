/*
 * Builds a one-dimensional colour profile along a region of interest of an image or native buffer,
 * smooths it, and finds intensity edges with sub-pixel positions, selecting the edge nearest a
 * reference position. Init sizes the profile buffer to the ROI's length along the processing
 * direction, plus a scratch buffer for the pixels across it. Process stores the source and clamps
 * any horizontal shift. It then runs FillBuffer in a subclass, which locks the source, reads it
 * through GetPointer and reduces each position via EvaluateLine and SetColor. Next the chosen
 * channel is filtered and FindEdges scans it, with each stage timed. The edge arrays are reused
 * and cleared on every run, and Dispose releases both native buffers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Native;
using TubeBase.Exceptions;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace TubeBase.GrayValueProfile
{
    public abstract class GrayValueProfile1D : IDisposable
    {


        /// <summary>
        /// Allocation happens here, so its cost is recorded in CreationTime rather than in the
        /// per-call timings.
        /// </summary>
        public GrayValueProfile1D(Rectangle roi, bool isVerticalProcessing)
        {
            Init(roi, isVerticalProcessing);
        }


        public TimeSpan CreationTime { get; private set; }

        public TimeSpan BufferFillTime { get; private set; }

        public TimeSpan FilterTime { get; private set; }

        public TimeSpan EdgeDetectionTime { get; private set; }

        /// <summary>
        /// Returns null until FindEdges has selected an edge; after a run with no selection the
        /// slot it points to has been cleared to null.
        /// </summary>
        public Edge BestEdge
        {
            get
            {
                if (bestEdgeIndex < 0)
                {
                    return null;
                }
                return Edges[bestEdgeIndex];
            }
        }

        /// <summary>
        /// Covers only the three stages of the most recent Process call.
        /// </summary>
        public TimeSpan ProcessingTime => BufferFillTime + FilterTime + EdgeDetectionTime;

        public TimeSpan TotalTime => CreationTime + ProcessingTime;

        /// <summary>
        /// Equals the ROI height for vertical profiles and the ROI width for horizontal ones.
        /// </summary>
        public int NumberOfElements => colorBuffer == null ? 0 : colorBuffer.Gray.Width;

        public Edge[] Edges => edges;

        /// <summary>
        /// FindEdges stores edges packed from index 0, so this count is also the number of leading
        /// non-null entries.
        /// </summary>
        public int NumberOfEdges => edges.Count(x => x != null);


        /// <summary>
        /// One slot per profile element, the most transitions a profile of that length can produce.
        /// </summary>
        protected Edge[] edges;

        protected int bestEdgeIndex = -1;

        /// <summary>
        /// Start/end pairs of every detected run, in scan order; a pair whose indices were negated
        /// is a run of falling values, and unused entries hold int.MaxValue.
        /// </summary>
        protected int[] signedEdgeBorderIndices;

        /// <summary>
        /// The default of -1 keeps every bit of the row index, so GetPointer does not wrap rows
        /// unless LockSourceImage loads a circular mask.
        /// </summary>
        private int rowMask = -1;

        /// <summary>
        /// Holds the profile itself: one entry per position in each of the gray, red, green and
        /// blue channels.
        /// </summary>
        protected ExclusiveNativeBufferGrRGBTuple colorBuffer;

        /// <summary>
        /// Holds the pixels across the profile at the current position until EvaluateLine reduces
        /// them to one entry.
        /// </summary>
        protected ExclusiveNativeBufferGrRGBTuple tempBuffer;

        protected Rectangle roi;

        protected ExclusiveNativeBuffer sourceBuffer;

        protected Bitmap sourceBitmap;

        protected BitmapData sourceBitmapData;

        /// <summary>
        /// Added to the ROI's X in FillBuffer; Process clamps it so the shifted ROI stays inside
        /// the source columns.
        /// </summary>
        protected int shiftX;

        private IntPtr sourceImagePointer;

        /// <summary>
        /// Added to every requested row in GetPointer; taken from the buffer's TopLine when locking
        /// a native buffer.
        /// </summary>
        private int bufferLineOffset;

        /// <summary>
        /// Row length in 32-bit pixels, used by GetPointer to step from one row to the next.
        /// </summary>
        private int sourceBufferWidth;


        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released the buffers, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        public void Process(ExclusiveNativeBuffer sourceBuffer, IDistanceMonitoringConfiguration settings, GrayValueProfileEvaluationMode evaluationMode, bool rotate = false, int shiftX = 0, GrayValueProfile1D referenceProfile = null)
        {
            this.sourceBuffer = sourceBuffer;
            // Clamping example: roi.Left 10 with shift -15 gives shift -10, so the ROI starts at
            // column 0; roi.Right 1000 in a 1024-wide source with shift 40 gives 24.
            if (shiftX != 0)
            {
                var sourceSize = new Rectangle(0, 0, sourceBuffer.ColumnsInUse, sourceBuffer.RowsInUse);
                if (roi.Left + shiftX < 0)
                {
                    shiftX = -roi.Left;
                }
                else if (roi.Right + shiftX > sourceSize.Width)
                {
                    shiftX = sourceSize.Width - roi.Right;
                }
            }
            this.shiftX = shiftX;
            Process(evaluationMode, settings.FilterType, settings.ColorChannel, settings.EdgeThreshold, settings.MinimumGradientPerEdgePixel,
                settings.EdgeDetectionMethod, rotate, referenceProfile);
        }

        public void Process(Bitmap sourceBitmap, IDistanceMonitoringConfiguration settings, GrayValueProfileEvaluationMode evaluationMode, bool rotate = false, GrayValueProfile1D referenceProfile = null)
        {
            // shiftX is not touched on this path and keeps its current value, which is 0 on a new
            // instance.
            this.sourceBitmap = sourceBitmap;
            Process(evaluationMode, settings.FilterType, settings.ColorChannel, settings.EdgeThreshold, settings.MinimumGradientPerEdgePixel,
                settings.EdgeDetectionMethod, rotate, referenceProfile);
        }

        private void Process(GrayValueProfileEvaluationMode mode, GrayValueProfileFilterType filter, GrayValueProfileChannelIndex channelIndex, int threshold, int minGradient,
            GrayValueProfilePreciseEdgeDetectionMethod method, bool rotate, GrayValueProfile1D referenceProfile)
        {
            // The profile stays locked across all three stages because each of them dereferences
            // raw pointers into it.
            colorBuffer.Lock();

            Stopwatch watch = new Stopwatch();
            watch.Start();
            FillBuffer(mode, filter, rotate);
            watch.Stop();
            BufferFillTime = watch.Elapsed;

            watch.Restart();
            // Only this channel is filtered and searched; the other channels keep their unfiltered
            // values.
            ExclusiveNativeBuffer b = BufferFromChannel(channelIndex);
            ApplyFilter(filter, b);
            watch.Stop();
            FilterTime = watch.Elapsed;

            watch.Restart();
            FindEdges(b, threshold, minGradient, method, referenceProfile);
            watch.Stop();
            EdgeDetectionTime = watch.Elapsed;

            colorBuffer.Unlock();
        }

        /// <summary>
        /// Leaves the channel locked; the caller must release it with UnlockSpecificChannel or
        /// UnlockAllChannels when done with the pointer.
        /// </summary>
        public IntPtr GetChannelPointer(GrayValueProfileChannelIndex channelIndex)
        {
            var buffer = BufferFromChannel(channelIndex);
            buffer.Lock();
            return buffer.MemoryPtr;
        }

        public void UnlockSpecificChannel(GrayValueProfileChannelIndex channelIndex)
        {
            BufferFromChannel(channelIndex).Unlock();
        }

        public void UnlockAllChannels()
        {
            colorBuffer.Unlock();
        }

        /// <summary>
        /// Example: a vertical 40×200 ROI gives a profile of 200, a scratch buffer of 40, 200 edge
        /// slots and 400 border slots.
        /// </summary>
        protected void Init(Rectangle roi, bool isVerticalProcessing)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            this.roi = roi;
            int bufferSizeDimension1 = isVerticalProcessing ? roi.Height : roi.Width;
            int bufferSizeDimension2 = 1;
            colorBuffer = new ExclusiveNativeBufferGrRGBTuple(0, bufferSizeDimension1, bufferSizeDimension2)
            {
                ColumnsInUse = bufferSizeDimension1,
                RowsInUse = bufferSizeDimension2
            };
            // At least three entries, because the MeanValue and MeanValueRobust reads use three
            // samples even when the ROI is thinner.
            int numberOfAveragedLines = Math.Max(3, isVerticalProcessing ? roi.Width : roi.Height);
            tempBuffer = new ExclusiveNativeBufferGrRGBTuple(0, numberOfAveragedLines, bufferSizeDimension2)
            {
                ColumnsInUse = numberOfAveragedLines,
                RowsInUse = bufferSizeDimension2
            };
            int maxNumberOfEdges = isVerticalProcessing ? roi.Height : roi.Width;
            edges = new Edge[maxNumberOfEdges];
            signedEdgeBorderIndices = new int[maxNumberOfEdges * 2];

            watch.Stop();
            CreationTime = watch.Elapsed;
        }

        /// <summary>
        /// Any value other than RED, GREEN or BLUE selects the gray channel.
        /// </summary>
        protected ExclusiveNativeBuffer BufferFromChannel(GrayValueProfileChannelIndex channelIndex)
        {
            switch (channelIndex)
            {
                case GrayValueProfileChannelIndex.RED:
                    return colorBuffer.R;
                case GrayValueProfileChannelIndex.GREEN:
                    return colorBuffer.G;
                case GrayValueProfileChannelIndex.BLUE:
                    return colorBuffer.B;
                default:
                    return colorBuffer.Gray;
            }
        }

        /// <summary>
        /// Implementations must lock and unlock the source around reading and must write every
        /// profile position through EvaluateLine.
        /// </summary>
        protected abstract void FillBuffer(GrayValueProfileEvaluationMode mode, GrayValueProfileFilterType filter, bool rotate);

        /// <summary>
        /// Reduces samples 0 to linesToProcess-1 of the scratch buffer into profile entry
        /// colorBufferIndex. Modes other than the four listed write nothing.
        /// </summary>
        protected unsafe void EvaluateLine(int colorBufferIndex, double linesToProcess, GrayValueProfileEvaluationMode mode)
        {
            int* channelGray = (int*)tempBuffer.Gray.MemoryPtr.ToPointer();
            int* channelRed = (int*)tempBuffer.R.MemoryPtr.ToPointer();
            int* channelGreen = (int*)tempBuffer.G.MemoryPtr.ToPointer();
            int* channelBlue = (int*)tempBuffer.B.MemoryPtr.ToPointer();
            switch (mode)
            {
                case GrayValueProfileEvaluationMode.SinglePixel:
                    {
                        // Uses only the first sample, whatever linesToProcess is.
                        SetColor(colorBufferIndex, channelGray[0], *channelRed, *channelGreen, *channelBlue);
                        break;
                    }
                case GrayValueProfileEvaluationMode.MeanValue:
                case GrayValueProfileEvaluationMode.MeanValueFullRoi:
                    {
                        // Linear mean value
                        int[] sum = new int[4] { 0, 0, 0, 0 };
                        for (int i = 0; i < linesToProcess; i++)
                        {
                            sum[0] += channelGray[i];
                            sum[1] += channelRed[i];
                            sum[2] += channelGreen[i];
                            sum[3] += channelBlue[i];
                        }
                        // Integer truncation of the mean: samples 10, 11 and 13 give 34/3, stored
                        // as 11.
                        SetColor(colorBufferIndex, (int)(sum[0] / linesToProcess), (int)(sum[1] / linesToProcess), (int)(sum[2] / linesToProcess), (int)(sum[3] / linesToProcess));
                        break;
                    }
                case GrayValueProfileEvaluationMode.MeanValueRobust:
                    {
                        // Median
                        SetColor(colorBufferIndex, GetMedian(channelGray[0], channelGray[1], channelGray[2]),
                            GetMedian(*channelRed, channelRed[1], channelRed[2]),
                            GetMedian(*channelGreen, channelGreen[1], channelGreen[2]),
                            GetMedian(*channelBlue, channelBlue[1], channelBlue[2]));
                        break;
                    }
            }
        }

        /// <summary>
        /// The index must lie within the profile length, because the four channel pointers are
        /// written without checks.
        /// </summary>
        protected unsafe void SetColor(int colorBufferIndex, int gray, int red, int green, int blue)
        {
            int* channelGray = (int*)colorBuffer.Gray.MemoryPtr.ToPointer();
            int* channelRed = (int*)colorBuffer.R.MemoryPtr.ToPointer();
            int* channelGreen = (int*)colorBuffer.G.MemoryPtr.ToPointer();
            int* channelBlue = (int*)colorBuffer.B.MemoryPtr.ToPointer();
            channelGray[colorBufferIndex] = gray;
            channelRed[colorBufferIndex] = red;
            channelGreen[colorBufferIndex] = green;
            channelBlue[colorBufferIndex] = blue;
        }

        protected void ApplyFilter(GrayValueProfileFilterType filter, ExclusiveNativeBuffer buffer)
        {
            if (filter == GrayValueProfileFilterType.NoFilter) return;
            if (filter == GrayValueProfileFilterType.GaussianFilter)
            {
                ApplyGaussFilter(buffer);
                return;
            }
            // GrayValueProfileFilterType.AverageFilter
            ApplyAverageFilter(buffer);
        }

        /// <summary>
        /// Five-tap 1-2-4-2-1 smoothing; at the ends the missing taps' weight is folded into nearby
        /// taps so each kernel still sums to 10. Results are written to a separate array first, so
        /// every output sees unfiltered neighbours. The ends reach two neighbours ahead, so the
        /// profile needs at least four entries. Example: values 0,0,10,10,10 give (0+0+40+20+10)/10
        /// = 7 at index 2.
        /// </summary>
        protected unsafe void ApplyGaussFilter(ExclusiveNativeBuffer buffer)
        {
            int* p = (int*)buffer.MemoryPtr.ToPointer();
            int bufferSize = buffer.Width;

            int[] filtered = new int[bufferSize];

            for (int i = 0; i < bufferSize; i++)
            {
                if (i == 0)
                {   // 1/10 * (4 4 2)
                    filtered[i] = (int)((4.0 * p[i] + 4.0 * p[i + 1] + 2.0 * p[i + 2]) / 10.0);
                }
                else if (i == 1)
                {   // 1/10 * (2 4 2 2)
                    filtered[i] = (int)((2.0 * p[i - 1] + 4.0 * p[i] + 2.0 * p[i + 1] + 2.0 * p[i + 2]) / 10.0);
                }
                else if (i == bufferSize - 2)
                {   // 1/10 * (2 2 4 2)
                    filtered[i] = (int)((2.0 * p[i - 2] + 2.0 * p[i - 1] + 4.0 * p[i] + 2.0 * p[i + 1]) / 10.0);
                }
                else if (i == bufferSize - 1)
                {   // 1/10 * (4 4 2)
                    filtered[i] = (int)((4.0 * p[i] + 4.0 * p[i - 1] + 2.0 * p[i - 2]) / 10.0);
                }
                else
                {   // 1/10 * (1 2 4 2 1)
                    filtered[i] = (int)((1.0 * p[i - 2] + 2.0 * p[i - 1] + 4.0 * p[i] + 2.0 * p[i + 1] + 1.0 * p[i + 2]) / 10.0);
                }
            }

            for (int i = 0; i < bufferSize; i++)
            {   // Copy over
                p[i] = filtered[i];
            }
        }

        /// <summary>
        /// Three-tap mean; each end counts its single neighbour twice. For example, p0=3 and p1=6
        /// give (3+12)/3 = 5 at index 0. Needs at least two entries.
        /// </summary>
        protected unsafe void ApplyAverageFilter(ExclusiveNativeBuffer buffer)
        {
            int* p = (int*)buffer.MemoryPtr.ToPointer();
            int bufferSize = buffer.Width;

            int[] filtered = new int[bufferSize];

            for (int i = 0; i < bufferSize; i++)
            {
                if (i == 0)
                {
                    filtered[i] = (int)((p[i] + 2 * p[i + 1]) / 3.0);
                }
                else if (i == bufferSize - 1)
                {
                    filtered[i] = (int)((p[i] + 2 * p[i - 1]) / 3.0);
                }
                else
                {
                    // Integer division, so 1,2,2 averages to 1.
                    filtered[i] = (p[i - 1] + p[i] + p[i + 1]) / 3;
                }
            }

            for (int i = 0; i < bufferSize; i++)
            {   // Copy over
                p[i] = filtered[i];
            }
        }

        /// <summary>
        /// Scans the profile for runs of steep steps whose total change reaches the threshold,
        /// turns each run into an Edge with a sub-pixel position, and keeps the one closest to the
        /// reference position as the best edge.
        /// </summary>
        protected unsafe void FindEdges(ExclusiveNativeBuffer buffer, int threshold, int minGradient, GrayValueProfilePreciseEdgeDetectionMethod method, GrayValueProfile1D referenceProfile)
        {
            // posEdgeIndex is the next free slot in edges, starting at 0.
            int posEdgeIndex = ClearEdges();
            int edgeBorderIndex = ClearSignedBorderIndices();

            int lastFallIndex = 0;
            int lastRisingIndex = 0;
            bool considerReferenceProfile = referenceProfile != null;
            // A reference profile without a selected edge leaves this profile with no edges and no
            // new selection.
            if (considerReferenceProfile && referenceProfile.BestEdge == null)
            {
                return;
            }
            // With a reference, only runs in the same direction as the reference's best edge are
            // collected; without one, both directions are collected.
            bool refProfileIsJustRising = referenceProfile != null && !referenceProfile.BestEdge.IsFalling;
            bool refProfileIsJustFalling = referenceProfile != null && referenceProfile.BestEdge.IsFalling;
            int* ptrChannel = (int*)buffer.MemoryPtr.ToPointer();
            int bufferSize = buffer.Width;
            // Without a reference the edge nearest the profile centre wins: 200 elements give a
            // reference of 100.
            double halfBufferSize = bufferSize / 2.0;
            // Measurement Rising and falling edge can have the same reference position as in some tilt adjustment cases the
            // rising and falling edges are very close to each other or even interlaced.
            double closestRisingEdge = bufferSize;
            // Starting at the full profile length, so any edge inside the profile beats the
            // initial value.
            double closestFallingEdge = bufferSize;
            double referencePosition = halfBufferSize;
            int bestIndexRising = -1;
            int bestIndexFalling = -1;
            if (considerReferenceProfile)
            {
                referencePosition = referenceProfile.BestEdge.Position;
            }

            // ignore the first pixel because a falling edge there already is too close to the image border (shifting edges)
            for (int i = 1; i < bufferSize; i++)
            {
                // Each step from prevValue to recentValue either extends a run of falling values
                // that began at lastRisingIndex or ends it. Example with minGradient 5 and
                // threshold 30 on values 100,100,80,60,58: the drops of 20 extend the run, and the
                // final drop of 2 ends it with 100-60 = 40, so the pair (1, 3) is stored negated.
                // The mirror logic handles rising runs from lastFallIndex.
                int recentValue = ptrChannel[i];
                int prevValue = ptrChannel[i - 1];
                int lastRisingValue = ptrChannel[lastRisingIndex];
                int lastFallValue = ptrChannel[lastFallIndex];
                // last pixel gradient is too high, will be ignored if we are currently checking a falling edge only
                if (!refProfileIsJustRising && prevValue - recentValue < minGradient)
                {
                    // The run from lastRisingIndex to i-1 is kept only if its total drop reaches
                    // the threshold.
                    if (lastRisingValue - prevValue >= threshold)
                    {
                        // Negation marks the pair as a falling run; the end entry's sign is what
                        // the evaluation loop later reads.
                        signedEdgeBorderIndices[edgeBorderIndex++] = -lastRisingIndex;
                        signedEdgeBorderIndices[edgeBorderIndex++] = -i + 1;
                    }
                    // The next possible falling run starts at the current pixel.
                    lastRisingIndex = i;
                }
                // last pixel gradient is too high, will be ignored if we are currently checking a rising edge only
                if (!refProfileIsJustFalling && recentValue - prevValue < minGradient)
                {
                    // The run from lastFallIndex to i-1 is kept only if its total rise reaches the
                    // threshold.
                    if (prevValue - lastFallValue >= threshold)
                    {
                        signedEdgeBorderIndices[edgeBorderIndex++] = lastFallIndex;
                        signedEdgeBorderIndices[edgeBorderIndex++] = i - 1;
                    }
                    lastFallIndex = i;
                }
            }

            // noise might lead to incomplete edges. Try to fix that.
            int edgeBorderIndicesCount = SignedEdgeBorderIndicesCount();
            int startOfEvaluatedRange = 0;
            int endOfEvaluatedRange = edgeBorderIndicesCount - 1;
            // A single pair is enough; the first pair is dropped if it starts within two pixels of
            // index 0, and the last pair is dropped if it ends on the last index.
            if (endOfEvaluatedRange > 0)
            {   // the range is not empty
                if (Math.Abs(signedEdgeBorderIndices[0]) < 3)
                {   // avoid first edge border too close to image border
                    startOfEvaluatedRange += 2;
                }
                if (Math.Abs(signedEdgeBorderIndices[endOfEvaluatedRange]) > bufferSize - 2)
                {   // avoid last edge border too close to image border
                    endOfEvaluatedRange -= 2;
                }
            }
            for (int i = startOfEvaluatedRange; i <= endOfEvaluatedRange; i += 2)
            {
                // Whatever the direction, risingEdgeIndex is the run's start and fallingEdgeIndex
                // its end; only the end entry's sign tells the direction.
                int risingEdgeIndex = signedEdgeBorderIndices[i];
                int fallingEdgeIndex = signedEdgeBorderIndices[i + 1];
                bool isFalling = fallingEdgeIndex < 0;
                fallingEdgeIndex = Math.Abs(fallingEdgeIndex);
                risingEdgeIndex = Math.Abs(risingEdgeIndex);

                // The first pair averages from the profile start up to its run start, and the last
                // stored pair averages from its run end to the profile end. Other pairs use one
                // extra pixel on each side.
                int avgStart = i == 0 ? 0 : Math.Max(0, risingEdgeIndex - 1);
                double leftAverage = GetAverage(ptrChannel, avgStart, risingEdgeIndex);
                avgStart = fallingEdgeIndex;
                int avgEnd = i == (edgeBorderIndicesCount - 2) ? bufferSize - 1 : Math.Min(bufferSize - 1, fallingEdgeIndex + 1);
                double rightAverage = GetAverage(ptrChannel, avgStart, avgEnd);

                // A single-step run: its end index is the position, so a step from 40 to 41 gives
                // 41.
                if (risingEdgeIndex == fallingEdgeIndex - 1)
                {   // Absolute accurate edge
                    edges[posEdgeIndex] = new Edge(risingEdgeIndex, fallingEdgeIndex, leftAverage, rightAverage, fallingEdgeIndex);
                    // calculate difference to reference frame
                    double tmpClosestMatch = fallingEdgeIndex - referencePosition;
                    if (isFalling)
                    {   // find the closest Falling edge, so if they are interlaced a Rising one can not outrun it
                        DetermineBestEdgeIndex(tmpClosestMatch, posEdgeIndex, ref closestFallingEdge, ref bestIndexFalling);
                    }
                    else
                    {
                        DetermineBestEdgeIndex(tmpClosestMatch, posEdgeIndex, ref closestRisingEdge, ref bestIndexRising);
                    }
                    // Advances only when an edge is stored, which keeps edges packed from index 0.
                    posEdgeIndex++;
                }
                else
                {   // There is a passage from dark to light or vice versa
                    // A NaN result drops the run, so it neither takes a slot nor competes for best
                    // edge.
                    double exactEdge = double.NaN;
                    if (method == GrayValueProfilePreciseEdgeDetectionMethod.Centroid)
                    {
                        exactEdge = SubPixelDetectionCentroid(ptrChannel, risingEdgeIndex, fallingEdgeIndex);
                    }
                    else
                    {   // GrayValueProfilePreciseEdgeDetectionMethod.Inflection
                        exactEdge = SubPixelDetectionInflection(ptrChannel, risingEdgeIndex, fallingEdgeIndex, isFalling);
                    }
                    if (!double.IsNaN(exactEdge))
                    {
                        edges[posEdgeIndex] = new Edge(risingEdgeIndex, fallingEdgeIndex, leftAverage, rightAverage, exactEdge);
                        // calculate difference to reference frame
                        double tmpClosestMatch = exactEdge - referencePosition;
                        if (isFalling)
                        {   // find the closest Falling edge, so if they are interlaced a Rising one can not outrun it
                            DetermineBestEdgeIndex(tmpClosestMatch, posEdgeIndex, ref closestFallingEdge, ref bestIndexFalling);
                        }
                        else
                        {
                            DetermineBestEdgeIndex(tmpClosestMatch, posEdgeIndex, ref closestRisingEdge, ref bestIndexRising);
                        }
                        posEdgeIndex++;
                    }
                }
            }

            // The comparison is strict, so on a tie the rising candidate wins. If neither
            // direction found an edge, both values still equal bufferSize, and bestIndexRising of
            // -1 leaves no selection.
            bool isFallingBest = Math.Abs(closestFallingEdge) < Math.Abs(closestRisingEdge);
            bestEdgeIndex = isFallingBest ? bestIndexFalling : bestIndexRising;
            if (bestEdgeIndex >= 0)
            {
                // Only the selected edge gets its signed distance to the reference.
                edges[bestEdgeIndex].Distance = isFallingBest ? closestFallingEdge : closestRisingEdge;
            }
        }

        /// <summary>
        /// A non-null sourceBitmap always takes precedence over sourceBuffer. The bitmap is locked
        /// read-only in its own pixel format, and its pixels are then read as 32-bit ints through
        /// GetPointer.
        /// </summary>
        protected void LockSourceImage()
        {
            if (sourceBitmap != null)
            {
                sourceBufferWidth = sourceBitmap.Width;
                sourceBitmapData = sourceBitmap.LockBits(new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height), ImageLockMode.ReadOnly, sourceBitmap.PixelFormat);
                sourceImagePointer = sourceBitmapData.Scan0;
            }
            else
            {
                if (sourceBuffer.IsCircular)
                {
                    rowMask = (int)sourceBuffer.CircularRowsMask;
                }
                sourceBufferWidth = sourceBuffer.Width;
                sourceBuffer.Lock();
                bufferLineOffset = sourceBuffer.TopLine;
                sourceImagePointer = sourceBuffer.MemoryPtr;
            }
        }


        /// <summary>
        /// The addition binds before the mask. Example: offset 1000, top 30 and mask 1023 give 1030
        /// &amp; 1023 = 6, which wraps into a circular buffer.
        /// </summary>
        protected unsafe int* GetPointer(int left, int top)
        {
            int projectedRow = bufferLineOffset + top & rowMask;
            return (int*)sourceImagePointer.ToPointer() + projectedRow * sourceBufferWidth + left;
        }

        /// <summary>
        /// Mirrors the rectangle in both axes, which is a 180° turn about the source centre.
        /// Example: in a 1024×768 source, (100, 50, 200, 3) becomes (724, 715, 200, 3).
        /// </summary>
        protected Rectangle RotateRectangle(Rectangle rectangleToRotate)
        {
            int sourceWidth = sourceBitmap != null ? sourceBitmap.Width : sourceBuffer.ColumnsInUse;
            int sourceHeight = sourceBitmap != null ? sourceBitmap.Height : sourceBuffer.RowsInUse;
            return new Rectangle(
                sourceWidth - rectangleToRotate.Left - rectangleToRotate.Width,
                sourceHeight - rectangleToRotate.Top - rectangleToRotate.Height,
                rectangleToRotate.Width,
                rectangleToRotate.Height);
        }

        /// <summary>
        /// Must follow LockSourceImage with the same source set, so that the same branch releases
        /// what was locked.
        /// </summary>
        protected void UnlockSourceImage()
        {
            if (sourceBitmap != null)
            {
                sourceBitmap.UnlockBits(sourceBitmapData);
            }
            else
            {
                sourceBuffer.Unlock();
            }
        }


        /// <summary>
        /// Stores the signed distance, but compares by magnitude and only on a strict improvement,
        /// so the earliest of equally close edges stays.
        /// </summary>
        private void DetermineBestEdgeIndex(double distanceToReference, int edgeIndex, ref double closestDistance, ref int bestIndex)
        {
            double abs = Math.Abs(distanceToReference);
            double minAbs = Math.Abs(closestDistance);
            if (abs < minAbs)
            {
                closestDistance = distanceToReference;
                bestIndex = edgeIndex;
            }
        }

        /// <summary>
        /// Inclusive on both ends: values 10 and 20 at indices 4..5 give 15.
        /// </summary>
        private unsafe double GetAverage(int* ptrChannel, int startIndex, int stopIndex)
        {
            int sum = 0;
            for (int i = startIndex; i <= stopIndex; i++)
            {
                sum += ptrChannel[i];
            }
            double divider = stopIndex - startIndex + 1;
            return sum / divider;
        }

        /// <summary>
        /// Weights each step between consecutive pixels by its absolute size and returns the
        /// weighted mean step, placed at the later pixel of that step. Example: start 10, stop 13
        /// and values 0,10,30,40 give steps 10,20,10, num 40 and den 40, so the result is 10+1+1 =
        /// 12.
        /// </summary>
        private unsafe double SubPixelDetectionCentroid(int* ptrChannel, int startIndex, int stopIndex)
        {
            int len = stopIndex - startIndex;
            int[] difference = new int[len];
            for (int i = startIndex + 1, j = 0; i <= stopIndex; i++, j++)
            {
                int prevValue = ptrChannel[i - 1];
                int value = ptrChannel[i];
                difference[j] = Math.Abs(value - prevValue);
            }

            long num = 0;
            long den = 0;
            for (int i = 0; i < len; i++)
            {
                int value = difference[i];
                num += i * value; // numerator is a multiple of the difference to avoid gaps causing errors
                den += value; // as they just don't add up to the denominator
            }
            return startIndex + (((double)num / (double)den) + 1);
        }

        /// <summary>
        /// Takes the discrete second difference at each index from start to stop, reading one pixel
        /// beyond each end. For falling runs the array is reversed so the search runs in the same
        /// sense. It finds the first change from non-negative to negative curvature and
        /// interpolates linearly. Example for a rising run at start 10 with curvature 4,2,-2,-4:
        /// i=2 and fraction 2/4, giving 10+2+0.5-0.5 = 12. It returns NaN if no such change exists.
        /// </summary>
        private unsafe double SubPixelDetectionInflection(int* ptrChannel, int startIndex, int stopIndex, bool isFalling)
        {
            int len = stopIndex - startIndex + 1;
            int[] curvature = new int[len];
            for (int i = startIndex; i <= stopIndex; i++)
            {
                int prevValue = ptrChannel[i - 1];
                int value = ptrChannel[i];
                int nextValue = ptrChannel[i + 1];
                int location = i - startIndex;
                if (isFalling) location = len - 1 - location;
                curvature[location] = prevValue + nextValue - value - value;
            }
            for (int i = 1; i < curvature.Count(); i++)
            {
                int prevCurvature = curvature[i - 1];
                if (curvature[i] < 0 && prevCurvature >= 0)
                {
                    int num = curvature[(i - 1)];
                    int den = -curvature[i];
                    int total = num + den;
                    double edgeFinder = (double)num / (double)total;
                    if (!isFalling)
                    {
                        return (startIndex + i + edgeFinder - 0.5);
                    }
                    else
                    {
                        return (stopIndex - i + 1.5 - edgeFinder);
                    }
                }

            }
            return double.NaN;
        }

        /// <summary>
        /// XOR-ing all three values with the minimum and the maximum cancels those two, leaving the
        /// middle value. Example: 7,3,5 give 5; duplicates also work, as 4,4,9 give 4.
        /// </summary>
        private int GetMedian(int n1, int n2, int n3)
        {
            int min = Math.Min(n1, Math.Min(n2, n3));
            int max = Math.Max(n1, Math.Max(n2, n3));
            return n1 ^ n2 ^ n3 ^ min ^ max;
        }

        /// <summary>
        /// Returns 0 so the caller can use it directly as the first write index.
        /// </summary>
        private int ClearEdges()
        {
            for (int i = 0; i < edges.Count(); i++)
            {
                edges[i] = null;
            }
            return 0;
        }

        private int ClearSignedBorderIndices()
        {
            for (int i = 0; i < signedEdgeBorderIndices.Count(); i++)
            {
                // int.MaxValue marks a free slot; SignedEdgeBorderIndicesCount counts everything
                // else.
                signedEdgeBorderIndices[i] = int.MaxValue;
            }
            return 0;
        }

        private int SignedEdgeBorderIndicesCount()
        {
            return signedEdgeBorderIndices.Count(x => x != int.MaxValue);
        }


        ~GrayValueProfile1D()
        {
            // Dispose(false) still releases both native buffers, because Dispose does not check
            // the flag.
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            colorBuffer?.Dispose();
            tempBuffer?.Dispose();
        }
    }
}
