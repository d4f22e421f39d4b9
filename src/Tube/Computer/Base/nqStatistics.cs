/*
 * Collects run-time statistics for stripe acquisition and processing: per-camera line counts, the
 * lag between acquired and processed lines, machine speed derived from stripe timestamps, and
 * min/average/max windows for several stage timings. nqStatistics is fed by NewStripeArrived for
 * each incoming stripe and by RepeatProcessed as lines are consumed. Their difference, LineLag,
 * drives the overrun and LED-reset events. Each timing is gathered over
 * GD.Settings.StatisticsGuiUpdateInterval samples, reported through an event, and then restarted.
 * StatisticEntry and nqStatisticsFI keep one such window per fiStatisticEntry value and report
 * them all together.
 */
using System;
using System.Diagnostics;

using TubeHardware;
using TubeInterop;
using TubeSystem;
using TubeUtilities;

namespace TubeBase
{
	public class nqStatistics
	{
		public delegate void NewAverageStripesPerTickStatisticDelegate(double averageMachineSpeed);
		public event NewAverageStripesPerTickStatisticDelegate NewAverageStripesPerTickStatisticEvent;

		public delegate void NewMinAverageMaxStatisticDelegate(long min, double average, long max);
		public event NewMinAverageMaxStatisticDelegate NewStoreStripeStatisticEvent,
		                                             NewGuiFrameTimeStatisticEvent,
		                                             NewRegistrationHistogramMethodStatisticEvent,
		                                             NewRegistrationNCCMethodStatisticEvent,
		                                             NewInspectionStatisticEvent,
		                                             NewProcessNewStripesStatisticEvent,
		                                             NewLineLagStatisticEvent;

		public delegate void NewDataOverrunDelegate(long acquiredLines,
		                                            long processedLines,
		                                            long maxPendingLinesWarn,
		                                            long maxPendingLinesCritical,
		                                            long maxPendingLinesMessage);
		public event NewDataOverrunDelegate NewDataOverrunEvent;

		public delegate void ResetStatusLedDelegate();
		public event ResetStatusLedDelegate ResetStatusLedEvent;

		// Values, based on Computer Timestamps
		//
		static readonly double stopwatchFrequency_ticks_per_sec = Stopwatch.Frequency;
		/// <summary>
		/// Stopwatch ticks per millisecond; the speed properties multiply by this to turn a
		/// per-tick rate into a per-millisecond rate.
		/// </summary>
		static readonly double stopwatchFrequency_ticks_per_ms  = Stopwatch.Frequency / 1000d;

		double ComputerBasedLongAverageMachineSpeed_m_per_sec {
			get {
				// Same formula as the hardware-based speeds below, but using the Stopwatch
				// frequency and the computer-timestamp queue.
				return
					GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe
					* stopwatchFrequency_ticks_per_ms * LongQueueNewStripeArrivedComputerTimestamps.EntriesPerTick
					* GD.Settings.StripeCamera_StaticStripeCorrectionFactor;
			}
		}

		// Values, based on Hardware Timestamps
		//
		static readonly double hardwareFrequency_ticks_per_sec = 1e1 * 1e6;
		/// <summary>
		/// Fixed hardware clock of 1e7 ticks per second, which is 10,000 ticks per millisecond.
		/// </summary>
		static readonly double hardwareFrequency_ticks_per_ms  = 1e1 * 1e3;

		double HardwareBasedLongAverageMachineSpeed_m_per_sec {
			get {
				// Units: mm per stripe × ticks per ms × entries per tick gives mm per ms, which is
				// numerically equal to m per s, then scaled by the static correction factor. For
				// example, 2 mm × 10,000 ticks/ms × 0.0001 entries/tick = 2 m/s before correction.
				return
					GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe
					* hardwareFrequency_ticks_per_ms * LongQueueNewStripeArrivedHardwareTimestamps.EntriesPerTick
					* GD.Settings.StripeCamera_StaticStripeCorrectionFactor;
			}
		}

		/// <summary>
		/// Same formula, but over the 4-entry hardware queue instead of the 16-entry one.
		/// </summary>
		public double HardwareBasedShortAverageMachineSpeed_m_per_sec {
			get {
				return
					GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe
					* hardwareFrequency_ticks_per_ms * ShortQueueNewStripeArrivedHardwareTimestamps.EntriesPerTick
					* GD.Settings.StripeCamera_StaticStripeCorrectionFactor;
			}
		}

		public double AverageMachineSpeed_m_per_sec
		{
			// UseHardwareBasedTimingStatistic picks which timestamp source feeds the public speed;
			// NewStripeArrived fills both kinds of queue on every stripe regardless.
			get {
				return
					GD.SystemSettings.UseHardwareBasedTimingStatistic
					? HardwareBasedLongAverageMachineSpeed_m_per_sec
					: ComputerBasedLongAverageMachineSpeed_m_per_sec;
			}
		}

		/// <summary>
		/// Per-camera running totals of acquired lines, with room for 16 cameras, so the cams
		/// argument of NewStripeArrived and SynchroniseStatisticCounters must not exceed 16. Camera
		/// 0 is the reference for LineLag and for overrun reporting.
		/// </summary>
		long[] _accumulatedLines = new long[16];

		public long AccumulatedLines0 { get { return AccumulatedLines[0]; } }

		public long[] AccumulatedLines
		{
			get { return _accumulatedLines; }
		}

		/// <summary>
		/// Values of ProcessedLines and PassedLines as they stood before the latest RepeatProcessed
		/// call.
		/// </summary>
		public long LastProcessedLines { get; private set; }
		public long LastPassedLines    { get; private set; }


		public long CurrentLastProcessedLines { get; private set; } // Lines, processed during the last execution of CheckForPicture()
		public long ProcessedLines            { get; private set; } // Lines, processed during session run-time
		public long PassedLines               { get; private set; } // Lines, inspected during session run-time

		public long CurrentProcessedLines { get; private set; } // Lines, processed so far in current picture


		/// <summary>
		/// Lines acquired by camera 0 but not yet processed; this is negative if processing reports
		/// more lines than camera 0 has delivered.
		/// </summary>
		public long LineLag {
			get {
				return AccumulatedLines[0] - ProcessedLines;
			}
		}

		/// <summary>
		/// Window minimums start at long.MaxValue so the first sample always replaces them.
		/// </summary>
		long minStoreStripeTime = long.MaxValue;
		long minGuiFrameTime = long.MaxValue;
		long minRegistrationHistogramMethodTime = long.MaxValue;
		long minRegistrationNCCMethodTime = long.MaxValue;
		long minInspectionTime = long.MaxValue;
		long minProcessNewStripesTime = long.MaxValue;

		long minLineLag = long.MaxValue;


		nqAverageStatisticLongTimingQueue  LongQueueNewStripeArrivedComputerTimestamps = new nqAverageStatisticLongTimingQueue (16);
		nqAverageStatisticULongTimingQueue LongQueueNewStripeArrivedHardwareTimestamps = new nqAverageStatisticULongTimingQueue(16);
		nqAverageStatisticULongTimingQueue ShortQueueNewStripeArrivedHardwareTimestamps = new nqAverageStatisticULongTimingQueue(4);

		long averageStoreStripeTimeSum;
		long maxStoreStripeTime;
		int storeStripeTimesCount;

		long averageGuiFrameTimeSum;
		long maxGuiFrameTime;
		int GuiFrameTimesCount;

		long averageRegistrationHistogramMethodTimeSum;
		long maxRegistrationHistogramMethodTime;
		int registrationHistogramMethodTimesCount;

		long averageRegistrationNCCMethodTimeSum;
		long maxRegistrationNCCMethodTime;
		int registrationNCCMethodTimesCount;

		long averageInspectionTimeSum;
		long maxInspectionTime;
		int inspectionTimesCount;

		long averageProcessNewStripesTimeSum;
		long maxProcessNewStripesTime;
		int processNewStripesTimesCount;

		long averageLineLagSum;
		long maxLineLag;

		/// <summary>
		/// Fixed overrun threshold given at construction; it is checked alongside the two
		/// thresholds derived from settings.
		/// </summary>
		readonly long maxUnprocessedLinesMessage;

		int LineLagCount;

		public nqStatistics(int maxUnprocessedLinesMessage)
		{
			this.maxUnprocessedLinesMessage = maxUnprocessedLinesMessage;
		}

		public void ResetCurrentLastProcessedLinesCounters()
		{
			CurrentLastProcessedLines = 0;
			CurrentProcessedLines     = 0;
		}

		public void RegisterStoreStripeTime(long storeStripeTime)
		{
			// Each Register*Time method follows this pattern: fold the sample into min, sum and
			// max, and once the count reaches StatisticsGuiUpdateInterval, raise the event with
			// min, sum/count and max. For example, an interval of 3 with samples 4, 6 and 8
			// reports (4, 6.0, 8).
			minStoreStripeTime = Math.Min(minStoreStripeTime, storeStripeTime);
			averageStoreStripeTimeSum += storeStripeTime;
			maxStoreStripeTime = Math.Max(maxStoreStripeTime, storeStripeTime);
			storeStripeTimesCount++;

			if (storeStripeTimesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewStoreStripeStatisticEvent(minStoreStripeTime,
					                         (double)averageStoreStripeTimeSum / storeStripeTimesCount,
					                         maxStoreStripeTime);

				// Restarts the window. Max goes back to 0, so a window's reported max is never
				// below zero.
				minStoreStripeTime = long.MaxValue;
				averageStoreStripeTimeSum = 0;
				maxStoreStripeTime = 0;
				storeStripeTimesCount = 0;
			}
		}

		public void RegisterGuiFrameTime(long GuiFrameTime)
		{
			minGuiFrameTime = Math.Min(minGuiFrameTime, GuiFrameTime);
			averageGuiFrameTimeSum += GuiFrameTime;
			maxGuiFrameTime = Math.Max(maxGuiFrameTime, GuiFrameTime);
			GuiFrameTimesCount++;

			if (GuiFrameTimesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewGuiFrameTimeStatisticEvent(minGuiFrameTime,
					                          (double)averageGuiFrameTimeSum / GuiFrameTimesCount,
					                          maxGuiFrameTime);

				minGuiFrameTime = long.MaxValue;
				averageGuiFrameTimeSum = 0;
				maxGuiFrameTime = 0;
				GuiFrameTimesCount = 0;
			}
		}

		public void RegisterRegistrationHistogramMethodTime(long registrationHistogramMethodTime)
		{
			minRegistrationHistogramMethodTime = Math.Min(minRegistrationHistogramMethodTime, registrationHistogramMethodTime);
			averageRegistrationHistogramMethodTimeSum += registrationHistogramMethodTime;
			maxRegistrationHistogramMethodTime = Math.Max(maxRegistrationHistogramMethodTime, registrationHistogramMethodTime);
			registrationHistogramMethodTimesCount++;

			if (registrationHistogramMethodTimesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewRegistrationHistogramMethodStatisticEvent(minRegistrationHistogramMethodTime,
					                                         (double)averageRegistrationHistogramMethodTimeSum / registrationHistogramMethodTimesCount,
					                                         maxRegistrationHistogramMethodTime);

				minRegistrationHistogramMethodTime = long.MaxValue;
				averageRegistrationHistogramMethodTimeSum = 0;
				maxRegistrationHistogramMethodTime = 0;
				registrationHistogramMethodTimesCount = 0;
			}
		}

		public void RegisterRegistrationNCCMethodTime(long registrationNCCMethodTime)
		{
			minRegistrationNCCMethodTime = Math.Min(minRegistrationNCCMethodTime, registrationNCCMethodTime);
			averageRegistrationNCCMethodTimeSum += registrationNCCMethodTime;
			maxRegistrationNCCMethodTime = Math.Max(maxRegistrationNCCMethodTime, registrationNCCMethodTime);
			registrationNCCMethodTimesCount++;

			if (registrationNCCMethodTimesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewRegistrationNCCMethodStatisticEvent(minRegistrationNCCMethodTime,
					                                   (double)averageRegistrationNCCMethodTimeSum / registrationNCCMethodTimesCount,
					                                   maxRegistrationNCCMethodTime);

				minRegistrationNCCMethodTime = long.MaxValue;
				averageRegistrationNCCMethodTimeSum = 0;
				maxRegistrationNCCMethodTime = 0;
				registrationNCCMethodTimesCount = 0;
			}
		}

		public void RegisterInspectionTime(long inspectionTime)
		{
			minInspectionTime = Math.Min(minInspectionTime, inspectionTime);
			averageInspectionTimeSum += inspectionTime;
			maxInspectionTime = Math.Max(maxInspectionTime, inspectionTime);
			inspectionTimesCount++;

			if (inspectionTimesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewInspectionStatisticEvent(minInspectionTime,
					                        (double)averageInspectionTimeSum / inspectionTimesCount,
					                        maxInspectionTime);

				minInspectionTime = long.MaxValue;
				averageInspectionTimeSum = 0;
				maxInspectionTime = 0;
				inspectionTimesCount = 0;
			}
		}

		public void RegisterProcessNewStripesTime(long processNewStripesTime)
		{
			minProcessNewStripesTime = Math.Min(minProcessNewStripesTime, processNewStripesTime);
			averageProcessNewStripesTimeSum += processNewStripesTime;
			maxProcessNewStripesTime = Math.Max(maxProcessNewStripesTime, processNewStripesTime);
			processNewStripesTimesCount++;

			if (processNewStripesTimesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewProcessNewStripesStatisticEvent(minProcessNewStripesTime,
					                               (double)averageProcessNewStripesTimeSum / processNewStripesTimesCount,
					                               maxProcessNewStripesTime);

				minProcessNewStripesTime = long.MaxValue;
				averageProcessNewStripesTimeSum = 0;
				maxProcessNewStripesTime = 0;
				processNewStripesTimesCount = 0;
			}
		}

		void RegisterLineLag()
		{
			// Samples LineLag after RepeatProcessed has added the new lines, so each sample is the
			// lag just after a repeat; unlike the timings, it can be negative.
			long lineLag = LineLag;

			minLineLag = Math.Min(minLineLag, lineLag);
			averageLineLagSum += lineLag;
			maxLineLag = Math.Max(maxLineLag, lineLag);
			LineLagCount++;

			if (LineLagCount >= GD.Settings.StatisticsGuiUpdateInterval) {
				NewLineLagStatisticEvent(minLineLag,
					                     (double)averageLineLagSum / LineLagCount,
					                     maxLineLag);

				minLineLag = long.MaxValue;
				averageLineLagSum = 0;
				maxLineLag = 0;
				LineLagCount = 0;
			}
		}

		/// <summary>
		/// The thresholds scale with repeat height. For example, 1000 lines, 2 live-view repeats
		/// and RepeatsInReferenceImageMinus1 = 1 give 1000 × (2+1+4) = 7000 for warn and 1000 × 10
		/// = 10000 for critical.
		/// </summary>
		long MaxUnprocessedLinesWarn     { get { return GD.Settings.CameraRepeatHeightCorrected_lines * ( GD.Production.NumberOfRepeatsToShowInLiveView + GD.SystemSettings.RepeatsInReferenceImageMinus1 + 4 ); } }
		long MaxUnprocessedLinesCritical { get { return GD.Settings.CameraRepeatHeightCorrected_lines * ( GD.Production.NumberOfRepeatsToShowInLiveView + GD.SystemSettings.RepeatsInReferenceImageMinus1 + 7 ); } }

		public void NewStripeArrived(int[] aMissedTriggers, ulong hardwareTimestamp, int[] acquiredLines, int cams)
		{
			for (int i = 0; i < cams; ++i) {
				// Each trigger yields one stripe, and missed triggers add whole stripes: a stripe
				// height of 512 with 2 missed triggers counts 1536 lines. acquiredLines is filled
				// in place for the caller.
				acquiredLines[i] = GD.Settings.CameraStripeHeight_lines * (1 + aMissedTriggers[i]);
				AccumulatedLines[i] += acquiredLines[i];
			}

			long lineLag = LineLag;

			// A negative lag, or reaching any threshold, reports an overrun with the current
			// totals and limits. Otherwise, if the status LED is set, the LED-reset event fires
			// instead.
			if (lineLag < 0 || lineLag >= MaxUnprocessedLinesWarn || lineLag >= MaxUnprocessedLinesCritical || lineLag >= maxUnprocessedLinesMessage) {
				if (NewDataOverrunEvent != null)
					NewDataOverrunEvent(AccumulatedLines0, ProcessedLines, MaxUnprocessedLinesWarn, MaxUnprocessedLinesCritical, maxUnprocessedLinesMessage);
			}
			else if (GD.Production.LEDSet && ResetStatusLedEvent != null){
				ResetStatusLedEvent();
			}

			// Timestamps are queued on every stripe, overrun or not, so all three speed queues
			// receive the same arrivals.
			LongQueueNewStripeArrivedComputerTimestamps. NewValue(Stopwatch.GetTimestamp());
			LongQueueNewStripeArrivedHardwareTimestamps.NewValue(hardwareTimestamp);
			ShortQueueNewStripeArrivedHardwareTimestamps.NewValue(hardwareTimestamp);
		}

		public void SynchroniseStatisticCounters(int cams)
		{
			// Copies camera 0's total to the other cameras, so their counts continue from the
			// reference camera's value.
			for (int i = 1; i < cams; ++i) {
				AccumulatedLines[i] = AccumulatedLines[0];
			}
		}

		public void RepeatProcessed(int numberOfNewlyProcessedLines, int numberOfNewlyPassedLines)
		{
			// ProcessedLines must be updated before RegisterLineLag so that the sampled lag
			// includes these lines.
			LastProcessedLines = ProcessedLines;
			ProcessedLines    += numberOfNewlyProcessedLines;

			RegisterLineLag();

			// The Current* counters cover the current picture and are cleared by
			// ResetCurrentLastProcessedLinesCounters; the session totals are not.
			CurrentLastProcessedLines  = CurrentProcessedLines;
			CurrentProcessedLines     += numberOfNewlyProcessedLines;

			LastPassedLines  = PassedLines;
			PassedLines     += numberOfNewlyPassedLines;
		}

		public void ResetAverageMachineSpeedStatistic()
		{
			// Resets all three timestamp queues together, so the computer-based and hardware-based
			// speeds restart at the same point.
			LongQueueNewStripeArrivedComputerTimestamps .Reset();
			LongQueueNewStripeArrivedHardwareTimestamps .Reset();
			ShortQueueNewStripeArrivedHardwareTimestamps.Reset();
		}
	}

	/// <summary>
	/// A single min/sum/max window. With count true, RegisterTime advances the window and may close
	/// it itself. With count false, only SyncCount advances it, which lets nqStatisticsFI close
	/// every entry at the same moment.
	/// </summary>
	public class StatisticEntry
	{
		public long MinTime => minTime;
		public long MaxTime => maxTime;
		/// <summary>
		/// Sum of all registered times divided by the count. Under nqStatisticsFI the count is
		/// cycles from SyncCount, so several times registered in one cycle add up into that cycle's
		/// share of the average.
		/// </summary>
		public double AvgTime => (double)averageTimeSum / timesCount;

		public delegate void NewMinAverageMaxStatisticDelegate();
		public event NewMinAverageMaxStatisticDelegate StatisticEvent;

		long minTime = long.MaxValue;
		long averageTimeSum;
		long maxTime;
		int timesCount;

		public void RegisterTime(long time, bool count)
		{
			minTime = Math.Min(minTime, time);
			averageTimeSum += time;
			maxTime = Math.Max(maxTime, time);

			if (count) {
				timesCount++;

				if (timesCount >= GD.Settings.StatisticsGuiUpdateInterval) {
					StatisticEvent();
					minTime = long.MaxValue;
					averageTimeSum = 0;
					maxTime = 0;
					timesCount = 0;
				}
			}
		}

		/// <summary>
		/// Returns whether the window is full; with reset false, the caller decides when to clear
		/// it.
		/// </summary>
		public bool SyncCount(bool reset)
		{
			timesCount++;
			bool ret = timesCount >= GD.Settings.StatisticsGuiUpdateInterval;

			if ( ret && reset ) {
				SyncReset();
			}

			return ret;
		}

		public void SyncReset()
		{
			minTime = long.MaxValue;
			averageTimeSum = 0;
			maxTime = 0;
			timesCount = 0;
		}
	}

	public class nqStatisticsFI
	{
		/// <summary>
		/// Entries are stored at their enum's integer value, so fiStatisticEntry's values need to
		/// run from 0 without gaps.
		/// </summary>
		fiStatisticEntry[] entryTypes =
			(fiStatisticEntry[])Enum.GetValues(typeof(fiStatisticEntry));

		StatisticEntry[] entries;

		public delegate void fiCollectedStatisticDelegate(StatisticEntry[] entries);
		public event fiCollectedStatisticDelegate fiCollectedStatisticEvent;

		public nqStatisticsFI()
		{
			entries = new StatisticEntry[entryTypes.Length];

			foreach (fiStatisticEntry entry in entryTypes) {
				entries[(int)entry] = new StatisticEntry();
				entries[(int)entry].StatisticEvent += nqStatisticsFI_StatisticEvent;

			}
		}

		/// <summary>
		/// Advances every entry by one cycle. If any entry's window is full, all entries are
		/// reported in one event and then all are reset together, keeping their windows aligned.
		/// </summary>
		public void SyncCount()
		{
			bool sendMessage = false;

			foreach (fiStatisticEntry entry in entryTypes) {
				sendMessage |= entries[(int)entry].SyncCount(false);
			}

			if (sendMessage && fiCollectedStatisticEvent != null)
				fiCollectedStatisticEvent(entries);

			if (sendMessage)
				foreach (fiStatisticEntry entry in entryTypes) {
					entries[(int)entry].SyncReset();
				}
		}

		/// <summary>
		/// Adds the time without counting a cycle; the window advances only through SyncCount.
		/// </summary>
		public void RegisterTimeTicks(fiStatisticEntry entry, long time) {
			entries[(int)entry].RegisterTime(time, false);
		}

		/// <summary>
		/// Runs only when an entry's RegisterTime is called with count true, which this class's own
		/// calls never do.
		/// </summary>
		void nqStatisticsFI_StatisticEvent()
		{
			if (fiCollectedStatisticEvent != null)
				fiCollectedStatisticEvent(entries);
		}
	}
}
