/*
 * Carries one work item's paired line counters, correction lines and registration data between
 * threads. A shared static blocking queue holds pending items in first-in-first-out order, and a
 * shared auto-reset event is available for signalling. The array fields start null and must be
 * assigned by the creator before ToString can be called.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace TubeBase
{
	public class nqTask
	{
		public int[] AcquiredLines;
		public long[] AccumulatedLines;
		public int MaxCorrectionLines = 0;
		public int[] MasterCorrectionLines;
		public readonly nqTaskType TaskType;
		public long DataLinePrev;
		public int RegXPrev;
		public long DataLine;
		public int RegX;
		public int RegY;
		public bool EmergencyError;
		public double RegQuality;

		public nqTask(nqTaskType aTaskType)
		{
			TaskType = aTaskType;
		}

		public override string ToString()
		{
			// Reads indices 0 and 1 of AcquiredLines, AccumulatedLines and MasterCorrectionLines,
			// so all three must hold at least two elements.
			return String.Format("Task: type {0}, acquired lines [{1},{2}], accumulated lines [{3},{4}], data line {5},  reg X {6}, reg Y {7}, reg Quality {8}, MaxCorrectionLines {9}, MasterCorrectionLines [{10},{11}]",
				TaskType.ToString(), AcquiredLines[0], AcquiredLines[1], AccumulatedLines[0], AccumulatedLines[1], DataLine, RegX, RegY, RegQuality, MaxCorrectionLines, MasterCorrectionLines[0], MasterCorrectionLines[1]);
		}

		public static readonly nqTask Default = new nqTask(nqTaskType.ttDefault);

		/// <summary>
		/// Backed by a ConcurrentQueue, so Take returns items in insertion order and blocks while
		/// the collection is empty.
		/// </summary>
		public static BlockingCollection<nqTask> ConcurrentTasks = new BlockingCollection<nqTask>(new ConcurrentQueue<nqTask>());
		/// <summary>
		/// Each Set releases one waiting thread, and the event then resets by itself.
		/// </summary>
		public static AutoResetEvent _queueNotifier = new AutoResetEvent(false);
	}	// class nqTask
}
