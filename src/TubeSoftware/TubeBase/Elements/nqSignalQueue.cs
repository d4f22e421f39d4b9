using System;
using System.Collections.Generic;
using System.Linq;
using TubeLog;
using AuxiliaryFunctions;
using System.Threading;

namespace TubeBase
{
	/// <summary>
	/// Schedules an output by line position. InsertSignal queues a position, and Process sets the
	/// output once acquired lines pass the head entry. The output is reset after a stripe count, or
	/// by the one-shot timer in timer mode.
	/// </summary>
	public class nqSignalQueue
	{
		protected struct nqSignalEntry
		{
			public long value;                       // Distance of last entry in camera lines
			public long dataline;
			public int RegX;
			public int RegY;
			public double RegQuality;
			public Func<long, bool> func;
		}	// struct

		/// <summary>
		/// Set and reset are invoked without null checks; preset may be null because Process checks
		/// it. Clear and the timer tick pass true, and Process passes false.
		/// </summary>
		public nqSignalQueue(Func<bool, bool> aSetIOMethod, Func<bool, bool> aResetIOMethod, Func<bool, bool> aPresetIOMethod)
		{
			mSetIOMethod = aSetIOMethod;
			mResetIOMethod = aResetIOMethod;
			mPresetIOMethod = aPresetIOMethod;

			mTimer = new nqTimer
			{
				Mode = TimerMode.OneShot,
				Resolution = 10
			};

			mTimer.Tick += mTimer_Tick;
		}

		public int? SignalDurationTime_ms 
		{
			get
			{
				if (mUseDurationTimer)
				{
					return mDurationTimerIntervalMs;
				}
				else
				{
					return null;
				}
			}

			// Stopping the timer first keeps a tick from the old interval from firing after the
			// change. Null switches back to stripe counting.
			set
			{
				lock (_mSynObj)
				{
					mTimer.Stop();
					if (value == null)
					{
						mUseDurationTimer = false;
						mDurationTimerIntervalMs = 0;
					}
					else
					{
						mUseDurationTimer = true;
						mDurationTimerIntervalMs = (int)value;
					}
				} // lock (_mSynObj)
			}
		}
	
		/// <summary>
		/// There are 1025 slots, but both indices wrap at Length - 1, so only 1024 are used and the
		/// last slot is never written.
		/// </summary>
		protected volatile nqSignalEntry[] Queue = new nqSignalEntry[1024 + 1];
		protected long WritePos = 0;											// Queue write index, used with interlocked commands
		protected long ReadPos = 0;												// Queue read index, used with interlocked commands
		protected long InQueue = 0;												// Counter of entries in queue, used with interlocked commands
		protected int SignalDurationCounter = 0;								// Durstion counter for signal activation
		protected bool lastSignalState = false;

		private object _mSynObj = new object();
		private Func<bool, bool> mPresetIOMethod = null;
		private Func<bool, bool> mSetIOMethod = null;
		private Func<bool, bool> mResetIOMethod = null;
		private bool mUseDurationTimer = false;
		private int mDurationTimerIntervalMs = 0;

		#region Timer
		private nqTimer mTimer;
		#endregion Timer

		public event SignalDelegateEx EvtInsertSignal;
		public event SignalDelegate EvtReachedSignal;

		#region Methods

		public long Count()
		{
			return Interlocked.Read(ref InQueue);
		}

		public void Clear()
		{
			lock (_mSynObj)
			{
				Thread.MemoryBarrier();
				
				mTimer.Stop();
				
				// Modification request 2017.02.23
				// STOP ALL AIR JETS
				mResetIOMethod(true);

				Array.Clear(Queue, 0, Queue.Length);
				Interlocked.Exchange(ref InQueue, 0);
				Interlocked.Exchange(ref WritePos, 0);
				Interlocked.Exchange(ref ReadPos, 0);

				Thread.MemoryBarrier();
			} // lock (_mSynObj)
		}

		protected internal long Top
		{
			get
			{
				return Queue[Interlocked.Read(ref ReadPos)].value;
			}
		}

		protected void Dequeue()
		{
			lock (_mSynObj)
			{
				long iReadPos = Interlocked.Read(ref ReadPos);

				// Careful! get value in Queue while ReadPos pointer is still not incremented!
				// This behavior is intended in this implementation and no error
				Queue[iReadPos].value = 0;

				// Interlocked can only be done on long variables
				iReadPos++;

				// Important: BEFORE decrementing queue length!
				if (Interlocked.Read(ref InQueue) > 0)
				{
					Interlocked.Decrement(ref InQueue);
				}

				// Check for overflow
				if (iReadPos >= Queue.Length - 1)
				{
					iReadPos = 0;
				}

				// Save interlocked only back to ReadPos in the end!
				Interlocked.Exchange(ref ReadPos, iReadPos);
			} // lock (_mSynObj)
		}

		protected bool IsEmpty()
		{
			return Interlocked.Read(ref InQueue) == 0;
		}

		public void InsertSignal(
			long			aCurrentCameraPosition,
			long			aPosition, 
			long			aDataLine, 
			int				aRegX, 
			int				aRegY, 
			double			aRegQuality, 
			Func<long, bool> aFunctor = null
			)
		{
			lock (_mSynObj)
			{
				long iLocalWritePos = Interlocked.Read(ref WritePos);

				Queue[iLocalWritePos].dataline = aDataLine;
				Queue[iLocalWritePos].RegX = aRegX;
				Queue[iLocalWritePos].RegY = aRegY;
				Queue[iLocalWritePos].RegQuality = aRegQuality;

				Queue[iLocalWritePos].func = aFunctor;
				// Written last, since a nonzero value marks the slot occupied. The functor later
				// receives this position.
				Queue[iLocalWritePos].value = aPosition;

				// Interlocked is possible on long variables only
				iLocalWritePos++;

				Interlocked.Increment(ref InQueue);
				
				// Check for overflow
				if (iLocalWritePos >= Queue.Length - 1)
					iLocalWritePos = 0;

				// Put local copy back in ffe
				Interlocked.Exchange(ref WritePos, iLocalWritePos);

				Thread.MemoryBarrier();
			} // lock (_mSynObj)
		}

		/// <summary>
		/// Handlers run inside the lock, so Process and InsertSignal wait until they return.
		/// </summary>
		public void NotifySubscribers(long aCurrentCameraPosition, long aPosition, long aDataLinePrev, int aRegXPrev, long aDataLine, int aRegX, int aRegY, double aRegQuality)
		{
			lock (_mSynObj)
			{
				if (EvtInsertSignal != null)
				{
					EvtInsertSignal(aCurrentCameraPosition, aPosition, aDataLinePrev, aRegXPrev, aDataLine, aRegX, aRegY, aRegQuality);
				} // if
			} // lock (_mSynObj)
		}

		public void ClearOldEntries(long aLineStamp)
		{
			lock (_mSynObj)
			{
				Thread.MemoryBarrier();

				// Removes head entries at or before aLineStamp. Only the head is tested, so
				// entries are assumed to be ordered by position.
				while (!IsEmpty() && Top <= aLineStamp)
				{
					Dequeue();
				}

				Thread.MemoryBarrier();
			} // lock (_mSynObj)
		}

		public bool Process_OLD(long aAcquiredLines, int aSignalDuration_stripes, long aPresetSignalDistance_lines = -1)
		{
			lock (_mSynObj)
			{
				bool fResult = false;

				Thread.MemoryBarrier();

				long iReadPos = Interlocked.Read(ref ReadPos);
				long iQueueTop = Queue[iReadPos].value;

				// if NEW entry in queue activates WHILE IO SHOULD STAY ACTIVE form old entry:
				// REactivate IO to compensate for missed latch of new and decrement by 2 since 
				// counters have been incremented twice since 2 IOs had been reactivated
				if (mPresetIOMethod != null && aPresetSignalDistance_lines > 0 &&
					aAcquiredLines + aPresetSignalDistance_lines > iQueueTop && iQueueTop > 0)
				{
					fResult |= PresetIO();
				}

				// Normal case when current distance has reached end position of next queue entry
				if (aAcquiredLines > iQueueTop && iQueueTop > 0)
				{
					TubeLog.nqLog.LogTraceInfo("nqSignalQueue.Process: iReadPos = {0}; iQueueTop = {1}", new object[] { iReadPos, iQueueTop });
					if (SignalDurationCounter == 0)
					{
						// Save "serial #" of current entry before deleting it from queue
						Func<long, bool>	fnCallback = Queue[iReadPos].func;
						long				lineNo = Queue[iReadPos].dataline;
						int					regX = Queue[iReadPos].RegX;
						int					regY = Queue[iReadPos].RegY;
						double				regQuality = Queue[iReadPos].RegQuality;

						this.Dequeue();

						// @2017.06.06: if emulate OLD behavoiur ...
						if (!mUseDurationTimer)
						{
							SignalDurationCounter = aSignalDuration_stripes;
						}
						else
						{
							// recalculate multiplier for signal duration in case more queue entries are coming
							if (!IsEmpty())
							{
								long nextReadPos = Interlocked.Read(ref ReadPos);
								int multiplier = (int)(Math.Round((double)((Queue[nextReadPos].value - aAcquiredLines)) / (double)GD.Settings.CameraStripeHeight_lines) + 1);
								SignalDurationCounter = Math.Max(1, multiplier - aSignalDuration_stripes);
							}
							else
							{
								SignalDurationCounter = aSignalDuration_stripes;
							}
							mTimer.ReStartInterval((uint)mDurationTimerIntervalMs);
						}

						fResult = true;
						SetIO();

						// Is there a callback function?
						if (fnCallback != null)
						{
							fnCallback(iQueueTop);
						}

						// Is there a subscriber in charge?
						if (EvtReachedSignal != null)
						{
							EvtReachedSignal(aAcquiredLines, iReadPos, lineNo, regX, regY, regQuality);
						}
					} // if (counter == 0)
					else
					{
						SignalDurationCounter = 0;
						ResetIO();
						fResult = true;
					} // else part
				}
				// Unconditionally decrement SignalDurationCounter if greater 0 to ensure a stop at 0
				else if (SignalDurationCounter > 0)
				{
					SignalDurationCounter--;
					if (SignalDurationCounter == 0)
					{
						if (!mUseDurationTimer)
						{
							ResetIO();
							fResult = true;
						}
						else
						{
							if (!IsEmpty())
							{
								ResetIO();
								fResult = true;
							}
						}
					} // if (counter == 0)
				} // if (counter == 0 ... else part

				if (Top == 0)
				{
					Interlocked.Exchange(ref InQueue, 0);
				}

				return fResult;
			} // lock (_mSynObj)
		}

		/// <summary>
		/// Called with the current line count. Returns true when the output was set or reset, or a
		/// preset fired.
		/// </summary>
		public bool Process(long aAcquiredLines, int aSignalDuration_stripes, long aPresetSignalDistance_lines = -1)
		{
			lock (_mSynObj)
			{
				bool fSetIO = false;
				bool fResetIO = false;
				bool fPresetIO = false;

				Thread.MemoryBarrier();

				long iReadPos = Interlocked.Read(ref ReadPos);
				long iQueueTop = Queue[iReadPos].value;

				// if NEW entry in queue activates WHILE IO SHOULD STAY ACTIVE form old entry:
				// REactivate IO to compensate for missed latch of new and decrement by 2 since 
				// counters have been incremented twice since 2 IOs had been reactivated
				if (mPresetIOMethod != null && aPresetSignalDistance_lines > 0 &&
					aAcquiredLines + aPresetSignalDistance_lines > iQueueTop && iQueueTop > 0)
				{
					// Fires on every call while the head lies within the preset distance. Example:
					// acquired 9900, preset 200 and head 10000 give 10100 > 10000.
					fPresetIO |= PresetIO();
				}

				// Normal case when current distance has reached end position of next queue entry
				if (aAcquiredLines > iQueueTop && iQueueTop > 0)
				{
					TubeLog.nqLog.LogTraceInfo("nqSignalQueue.Process: iReadPos = {0}; iQueueTop = {1}", new object[] { iReadPos, iQueueTop });
					// An entry counts as reached only once passed, and a head of 0 means empty. If
					// the previous signal is still counting down, this call only resets the
					// output, and the entry stays queued for a later call.
					if (SignalDurationCounter == 0)
					{
						// Save "serial #" of current entry before deleting it from queue
						Func<long, bool> fnCallback = Queue[iReadPos].func;
						long lineNo = Queue[iReadPos].dataline;
						int regX = Queue[iReadPos].RegX;
						int regY = Queue[iReadPos].RegY;
						double regQuality = Queue[iReadPos].RegQuality;

						this.Dequeue();

						// @2017.06.06: if emulate OLD behavoiur ...
						if (!mUseDurationTimer)
						{
							SignalDurationCounter = aSignalDuration_stripes;
						}
						else
						{
							// recalculate multiplier for signal duration in case more queue entries are coming
							if (!IsEmpty())
							{
								long nextReadPos = Interlocked.Read(ref ReadPos);
								// Example: next entry at 10450, acquired 10000 and stripe height
								// 100 give 4.5. Math.Round rounds halves to even, so this becomes
								// 4, plus 1 gives 5. With a duration of 2 stripes, the counter
								// becomes 3.
								int multiplier = (int)(Math.Round((double)((Queue[nextReadPos].value - aAcquiredLines)) / (double)GD.Settings.CameraStripeHeight_lines) + 1);
								SignalDurationCounter = Math.Max(1, multiplier - aSignalDuration_stripes);
							}
							else
							{
								SignalDurationCounter = aSignalDuration_stripes;
							}
							// Restarting on every reached entry extends the active time when
							// entries follow closely.
							mTimer.ReStartInterval((uint)mDurationTimerIntervalMs);
						}

						// In timer mode the output is set only if the timer is running.
						if (!mUseDurationTimer || mTimer.IsRunning)
						{
							fSetIO |= SetIO();
						}

						// Is there a callback function?
						if (fnCallback != null)
						{
							// Gets the position saved before Dequeue, because Dequeue zeroes the
							// slot value.
							fnCallback(iQueueTop);
						}

						// Is there a subscriber in charge?
						if (EvtReachedSignal != null)
						{
							EvtReachedSignal(aAcquiredLines, iReadPos, lineNo, regX, regY, regQuality);
						}
					} // if (counter == 0)
					else
					{
						SignalDurationCounter = 0;
						// In timer mode a running timer still owns the release.
						if (!mUseDurationTimer || !mTimer.IsRunning)
						{
							fResetIO |= ResetIO();
						}
					} // else part
				}
				// Unconditionally decrement SignalDurationCounter if greater 0 to ensure a stop at 0
				else if (SignalDurationCounter > 0)
				{
					SignalDurationCounter--;
					if (SignalDurationCounter == 0)
					{
						if (!mUseDurationTimer)
						{
							fResetIO |= ResetIO();
						}
						else
						{
							if (!IsEmpty() && !mUseDurationTimer)
							{
								fResetIO |= ResetIO();
							}
						}
					} // if (counter == 0)
				} // if (counter == 0 ... else part

				// An empty head slot means nothing is pending, so the count is forced to 0 to stay
				// in step with the buffer.
				if (Top == 0)
				{
					Interlocked.Exchange(ref InQueue, 0);
				}

				// Set and reset lie on exclusive branches, so at most one of them is true here.
				return ((fSetIO ^ fResetIO) || fPresetIO);
			} // lock (_mSynObj)
		}
		
		protected bool SetIO()
		{
			mSetIOMethod(false);
			return true;
		}

		protected bool ResetIO()
		{
			mResetIOMethod(false);
			return true;
		}

		protected bool PresetIO()
		{
			mPresetIOMethod(false);
			return true;
		}

		protected bool SetIO_TODO()
		{
			mSetIOMethod(false);
			bool fResult = !lastSignalState;
			lastSignalState = true;
			return fResult;
		}

		protected bool ResetIO_TODO()
		{
			mResetIOMethod(false);
			bool fResult = lastSignalState;
			lastSignalState = false;
			return fResult;
		}

		protected bool PresetIO_TODO()
		{
			return mPresetIOMethod(false);
		}

		/// <summary>
		/// Does not take _mSynObj, and passes true as Clear does.
		/// </summary>
		private void mTimer_Tick(object sender, EventArgs e)
		{
			mResetIOMethod(true);
		}

		#endregion Methods
	}	// calss nqSignalqueue
}
