using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace TubeBase
{
	/// <summary>
	/// Ring buffer of error positions. A slot value of 0 marks the slot empty, so an entry at
	/// position 0 would look empty to Top and EnsureMaxDistance.
	/// </summary>
	public class nqErrorQueue : IEnumerable
	{
		public struct nqErrorEntry
		{
			public long value;						// Distance of last entry in camera lines
			public long datalinePrev;
			public int RegXPrev;
			public long dataline;
			public int RegX;
			public int RegY;
			public double RegQuality;
		}	// struct

		public nqErrorQueue(int aMaxDistance)
		{
			mMaxDistance = aMaxDistance;
		}

		public nqErrorQueue(int aMaxDistance, int aSize) : this(aMaxDistance)
		{
			Queue = new nqErrorEntry[aSize];
		}

		protected nqErrorEntry[] Queue = new nqErrorEntry[256];
		protected int WritePos = 0;												// Queue write index
		protected int ReadPos = 0;												// Queue read index
		protected long InQueue = 0;												// Counter of entries in queue, used with interlocked commands
		protected int SignalDurationCounter = 0;								// Durstion counter for signal activation

		private object _mSynObj = new object();
		private int mMaxDistance = int.MaxValue;

		#region Methods
		public long Count()
		{
			return Interlocked.Read(ref InQueue);
		}

		public void Clear()
		{
			lock (_mSynObj)
			{
				Array.Clear(Queue, 0, Queue.Length);
				Interlocked.Exchange(ref InQueue, 0);
				WritePos = 0;
				ReadPos = 0;
			} // lock (_mSynObj)
		}

		protected internal long Top
		{
			get
			{
				// Read without the lock; returns 0 when the head slot is empty.
				return Queue[ReadPos].value;
			}
		}

		public void Dequeue()
		{
			lock (_mSynObj)
			{
				// Careful! get value in Queue while ReadPos pointer is still not incremented!
				// This behavior is intended in this implementation and no error
				Queue[ReadPos].value = 0;

				// Important: BEFORE decrementing queue length!
				if (Interlocked.Read(ref InQueue) > 0)
				{
					// ReadPos only moves when an entry exists; on an empty queue only the slot
					// value is cleared.
					ReadPos++;
					Interlocked.Decrement(ref InQueue);
				}

				// Check for overflow
				if (ReadPos >= Queue.Length)
				{
					ReadPos = 0;
				}
			} // lock (_mSynObj)
		}

		public bool IsEmpty()
		{
			return Interlocked.Read(ref InQueue) == 0;
		}

		public void InsertSignal(long aCurrentCameraPosition, long aPosition, long aDataLinePrev, int aRegXPrev, long aDataLine, int aRegX, int aRegY, double aRegQuality)
		{
			lock (_mSynObj)
			{
				if (Interlocked.Read(ref InQueue) >= Queue.Length)
				{
					// When full, the oldest entry is dropped. The lock is re-entrant, so the
					// nested Dequeue works.
					Dequeue();
				}

				EnsureMaxDistance(aCurrentCameraPosition);
				
				Queue[WritePos].datalinePrev = aDataLinePrev;
				Queue[WritePos].RegXPrev = aRegXPrev;
				Queue[WritePos].dataline = aDataLine;
				Queue[WritePos].RegX = aRegX;
				Queue[WritePos].RegY = aRegY;
				Queue[WritePos].RegQuality = aRegQuality;

				// Written after the other fields, since a nonzero value is what marks the slot
				// occupied.
				Queue[WritePos].value = aPosition;

				WritePos++;

				Interlocked.Increment(ref InQueue);

				// Check for overflow
				if (WritePos >= Queue.Length)
					WritePos = 0;
			} // lock (_mSynObj)
		}

		/// <summary>
		/// Checks if the entries together with the passed (current) distance exceed the max distance of the buffer and purges AS NESSESRAY
		/// </summary>
		/// <param name="aCurrentCameraPosition"></param>
		public void EnsureMaxDistance(long aCurrentCameraPosition)
		{
			// Example: current 10000, stripe height 100, max distance 5000 and repeat height 50
			// give 10100 - 5000 + 200 = 5300, so entries at 5300 or earlier are dropped.
			aCurrentCameraPosition += GD.Settings.CameraStripeHeight_lines;
			long oldestPositionToKeep = aCurrentCameraPosition - mMaxDistance;	// => Point B
			oldestPositionToKeep += 4 * GD.Settings.CameraRepeatHeightCorrected_lines;	// => Point C

			// Only the head is compared, so this assumes entries arrive in increasing position.
			// The loop stops at an empty slot.
			while (Top != 0 && Top <= oldestPositionToKeep) // equal shoul be neede, just in case...
			{
				Dequeue();
			}
		}

		public bool Process(long aAcquiredLines, int aSignalDuration_stripes, long aPresetSignalDistance_stripes = -1)
		{
			return true;
		}
		#endregion Methods



		#region Enumerator

		/// <summary>
		/// Walks the live array, not a copy, starting at the read index and wrapping at the array
		/// end.
		/// </summary>
		public class ErrorEnum : IEnumerator
		{
			private nqErrorEntry[] _errors;
			private int _writePos;
			private int _readPos;
			private int _elementCount;

			int position;
			int yieldCount = -1;

			public ErrorEnum(nqErrorEntry[] list, int aWitePos, int aReadPos, int aElementCount)
			{
				_errors = list;
				_writePos = aWitePos;
				_readPos = aReadPos;
				_elementCount = aElementCount;
				// Starts one before the first entry so the first MoveNext lands on it. When
				// ReadPos is 0, reading Current before MoveNext hits index -1 and becomes
				// InvalidOperationException.
				position = _readPos - 1;
			}

			public bool MoveNext()
			{
				yieldCount++;

				position++;
				if (position >= _errors.Length)
				{
					position = 0;
				}

				return yieldCount < _elementCount;
			}

			public void Reset()
			{
				yieldCount = -1;
				position = _readPos - 1;
			}

			public object Current
			{
				get
				{
					try
					{
						return _errors[position];
					}
					catch (IndexOutOfRangeException ex)
					{
						nqLog.LogException(ex);
						throw new InvalidOperationException();
					}
				}
			}
		}
		#endregion Enumerator



		#region IEnummerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Count and indices are read without the lock.
			return new ErrorEnum(Queue, WritePos, ReadPos, (int)Count());
		}

		#endregion IEnummerable Members
	}	// class nqErrorQueue
}
