namespace TubeBase
{
	/// <summary>
	/// Keeps the last N time stamps and gives the average rate between them (entries per tick).
	/// </summary>
	public abstract class nqAverageStatisticTimingQueue<T>
	{
		private readonly object mLock = new object();
		private readonly T[] mTimestamps;
		private int mCount;
		private int mNext;

		protected nqAverageStatisticTimingQueue(int aCapacity)
		{
			mTimestamps = new T[aCapacity < 2 ? 2 : aCapacity];
		}

		protected abstract double Ticks(T aOldest, T aNewest);

		public void NewValue(T aTimestamp)
		{
			lock (mLock)
			{
				mTimestamps[mNext] = aTimestamp;
				mNext = (mNext + 1) % mTimestamps.Length;
				if (mCount < mTimestamps.Length) { mCount++; }
			}
		}

		public void Reset()
		{
			lock (mLock)
			{
				mCount = 0;
				mNext = 0;
			}
		}

		/// <summary>
		/// Intervals between the kept time stamps divided by the ticks they span; 0 with fewer than two stamps.
		/// </summary>
		public double EntriesPerTick
		{
			get
			{
				lock (mLock)
				{
					if (mCount < 2) { return 0; }
					T oldest = mTimestamps[(mNext - mCount + mTimestamps.Length) % mTimestamps.Length];
					T newest = mTimestamps[(mNext - 1 + mTimestamps.Length) % mTimestamps.Length];
					double ticks = Ticks(oldest, newest);
					return ticks > 0 ? (mCount - 1) / ticks : 0;
				}
			}
		}
	}

	public class nqAverageStatisticLongTimingQueue : nqAverageStatisticTimingQueue<long>
	{
		public nqAverageStatisticLongTimingQueue(int aCapacity) : base(aCapacity) { }

		protected override double Ticks(long aOldest, long aNewest) { return aNewest - aOldest; }
	}

	public class nqAverageStatisticULongTimingQueue : nqAverageStatisticTimingQueue<ulong>
	{
		public nqAverageStatisticULongTimingQueue(int aCapacity) : base(aCapacity) { }

		protected override double Ticks(ulong aOldest, ulong aNewest) { return aNewest >= aOldest ? (double)(aNewest - aOldest) : 0; }
	}
}
