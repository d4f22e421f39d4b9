/*
 * Drives digital outputs as acquisition passes queued line positions. nqSignalQueue keeps
 * nqSignalEntry items in a priority ring buffer, and the entries compare by SignalPosition.
 * Callers enqueue through the base class and call Process repeatedly with the current line count.
 * Process may pulse a preset output ahead of the top entry, then dequeues a reached entry, sets
 * the output and runs its callback and event. The output ends after a number of later calls or
 * after a one-shot timer. Repeat IDs recorded by SkipWorkflowSignal make matching skipable entries
 * drop out without firing.
 */
using TubeBase.LinqExtensions;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;

namespace TubeBase.SystemQueues
{
    public class nqSignalQueue : nqRingBufferWithPriority<nqSignalEntry, long>
    {
        /// <summary>
        /// Remaining Process calls before the pulse ends. Zero means no pulse is counting, and a
        /// reached entry is only fired while it is zero.
        /// </summary>
        protected int SignalDurationCounter;
        protected bool lastSignalState;

        /// <summary>
        /// Repeat IDs marked by SkipWorkflowSignal. An ID stays here after a matching entry is
        /// dropped, until Clear or RemoveEntries with clearSkipped.
        /// </summary>
        private HashSet<int> m_Skipped = new HashSet<int>();

        /// <summary>
        /// Optional. The preset stage of Process runs only when this delegate and
        /// mResetPresetIOMethod are both non-null.
        /// </summary>
        private Func<bool, bool> mPresetIOMethod;

        /// <summary>
        /// Process helpers call these delegates with false, while the timer tick and Clear call
        /// mResetIOMethod with true. Only mResetPresetIOMethod's return value is used.
        /// </summary>
        private Func<bool, bool> mSetIOMethod;
        private Func<bool, bool> mResetIOMethod;
        private Func<bool, bool> mResetPresetIOMethod;

        /// <summary>
        /// When true, mTimer ends the pulse after mDurationTimerIntervalMs and the counter no
        /// longer resets the output.
        /// </summary>
        private bool mUseDurationTimer;
        private int mDurationTimerIntervalMs;
        private nqTimer mTimer;

        public event ReachedSignalDelegate EvtReachedSignal;

        /// <summary>
        /// The base buffer is created with 1025 slots.
        /// </summary>
        public nqSignalQueue(
            Func<bool, bool> aSetIOMethod,
            Func<bool, bool> aResetIOMethod,
            Func<bool,bool> aPresetIOMethod = null,
            Func<bool,bool> aResetPresetIOMethod = null): base(1024 + 1)
        {
            mSetIOMethod = aSetIOMethod;
            mResetIOMethod = aResetIOMethod;
            mPresetIOMethod = aPresetIOMethod;
            mResetPresetIOMethod = aResetPresetIOMethod;

            // A one-shot timer with resolution 10; each expiry resets the output through
            // mResetIOMethod(true).
            mTimer = new nqTimer();
            mTimer.Mode = TimerMode.OneShot;
            mTimer.Resolution = 10;
            mTimer.Tick += new EventHandler(mTimer_Tick);
        }

        /// <summary>
        /// Null selects counting mode, and any value selects timer mode. Setting it stops a running
        /// timer first, and null also zeroes the stored interval.
        /// </summary>
        public int? SignalDurationTime_ms
        {
            get
            {
                if (!mUseDurationTimer)
                {
                    return null;
                }

                return mDurationTimerIntervalMs;
            }

            set
            {
                lock (_mSynObj)
                {
                    mTimer.Stop();

                    if (value == null)
                    {
                        mUseDurationTimer = false;
                        mDurationTimerIntervalMs = 0;
                        return;
                    }

                    mUseDurationTimer = true;
                    mDurationTimerIntervalMs = value.Value;
                }
            }
        }

        private void mTimer_Tick(object sender, EventArgs e)
        {
            mResetIOMethod(true);
        }

        /// <summary>
        /// Stops the timer, resets the output at once, forgets skipped repeat IDs, then empties the
        /// buffer.
        /// </summary>
        public override void Clear()
        {
            mTimer.Stop();
            mResetIOMethod(true);
            m_Skipped.Clear();
            base.Clear();
        }

        /// <summary>
        /// Zero here marks a consumed or empty slot, because OnBeforeDequeue zeroes positions.
        /// </summary>
        private long TopSignalPosition
        {
            get
            {
                return Queue[TopPosition].SignalPosition;
            }
        }

        /// <summary>
        /// Zeroing the slot is what lets Process and SkipWorkflowSignal treat a position of 0 as no
        /// entry.
        /// </summary>
        protected internal override void OnBeforeDequeue(long position)
        {
            Queue[position].SignalPosition = 0;
        }

        /// <summary>
        /// Drops entries from the top, without outputs or callbacks, while their position is at or
        /// below aLineStamp. Example: if positions 100, 200 and 300 reach the top in that order, a
        /// stamp of 200 leaves only 300.
        /// </summary>
        public void ClearOldEntries(long aLineStamp)
        {
            lock (_mSynObj)
            {
                Thread.MemoryBarrier();
                while (!IsEmpty() && (TopSignalPosition <= aLineStamp))
                {
                   Dequeue();
                }
                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// Returns true when exactly one of set and reset was issued in this call, or when the
        /// preset output was pulsed. isSetSignal is true only when an entry fired while signals
        /// were enabled. An aPresetSignalDistance_lines of zero or below disables the preset stage.
        /// </summary>
        public bool Process(out bool isSetSignal, long aAcquiredLines, int aSignalDuration_stripes, bool signalsEnabled,
            long aPresetSignalDistance_lines = -1)
        {
            lock (_mSynObj)
            {
                isSetSignal = false;
                var retVal = false;
                var Resetted = false;
                var Prefetched = false;

                Thread.MemoryBarrier();

                var iCurrentPos = TopPosition;
                var iQueueTop = Queue[iCurrentPos].SignalPosition; /// Метки в строках!

                // Preset stage: when the top entry lies within the preset distance ahead, pulse
                // the preset output. If that entry is a skipped repeat, it is dequeued instead and
                // the preset output is reset. Example: acquired 900 plus distance 200 gives 1100,
                // which is above a top of 1000, so the stage runs.
                if (mPresetIOMethod != null && mResetPresetIOMethod != null
                                            && aPresetSignalDistance_lines > 0)
                {
                    if (signalsEnabled && (aAcquiredLines + aPresetSignalDistance_lines > iQueueTop && iQueueTop > 0))
                    {
                        if (!DequeuedSkipped(iCurrentPos))
                        {
                            Prefetched |= PresetIO();
                        }
                        else
                        {
                            Resetted |= mResetPresetIOMethod(true);
                        }
                    }
                }

                // Read the top again, because DequeuedSkipped in the preset stage may have removed
                // the previous entry.
                iCurrentPos = TopPosition;
                iQueueTop = Queue[iCurrentPos].SignalPosition;

                // The order matters. DequeuedSkipped can dequeue, so it runs only once the top
                // position is positive and strictly passed.
                if (aAcquiredLines > iQueueTop && iQueueTop > 0 && !DequeuedSkipped(iCurrentPos))
                {
                    nqLog.LogTraceInfo("nqSignalQueue.Process: iReadPos = {0}; iQueueTop = {1}", iCurrentPos, iQueueTop);
                    if (SignalDurationCounter == 0)
                    {
                        // The entry and its callback are copied before Dequeue, because
                        // OnBeforeDequeue zeroes the slot.
                        var tempSignalEntry = Queue[iCurrentPos];
                        var signalFunc = Queue[iCurrentPos].func;
                        Dequeue();

                        // The entry is consumed and its callback and event still run when signals
                        // are disabled; only the output is suppressed.
                        isSetSignal = signalsEnabled;
                        if (!mUseDurationTimer)
                        {
                            SignalDurationCounter = aSignalDuration_stripes;
                        }
                        else
                        {
                            // In timer mode, reaching zero does not reset the output. The counter
                            // only delays the next entry, using aSignalDuration_stripes when
                            // nothing else is queued, or else sized from the gap to the next
                            // entry.
                            if (IsEmpty())
                            {
                                SignalDurationCounter = aSignalDuration_stripes;
                            }
                            else
                            {
                                var nextPos = TopPosition;
                                // Gap to the next entry in stripes, rounded, plus one. Example:
                                // next entry at 5000, acquired 4000 and CameraStripeHeight_lines
                                // 100 give 11. With aSignalDuration_stripes 3 the counter becomes
                                // 8, and a result below 1 is raised to 1.
                                var stripesToNextSignal = (int)(Math.Round(
                                    (Queue[nextPos].SignalPosition - aAcquiredLines)
                                    / (double)GD.Settings.CameraStripeHeight_lines) + 1);
                                SignalDurationCounter = Math.Max(1, stripesToNextSignal - aSignalDuration_stripes);
                            }

                            mTimer.ReStartInterval((uint)mDurationTimerIntervalMs);
                        }

                        // In timer mode the output is set only if the timer is running after the
                        // restart.
                        if (signalsEnabled && (!mUseDurationTimer || mTimer.IsRunning))
                        {
                            retVal |= SetIO();
                        }

                        if (signalFunc != null)
                        {
                            // Receives the position captured before dequeue; its return value is
                            // ignored.
                            signalFunc(iQueueTop);
                        }

                        if (EvtReachedSignal != null)
                        {
                            // Passes the copy, so handlers see the original SignalPosition and the
                            // slot index the entry used.
                            EvtReachedSignal(tempSignalEntry, aAcquiredLines, iCurrentPos);
                        }
                    }
                    else
                    {
                        // A new entry is reached while a pulse is still counting. The pulse is cut
                        // short and the entry stays queued, so a later call with the counter at
                        // zero fires it.
                        SignalDurationCounter = 0;

                        if (signalsEnabled && !mUseDurationTimer || !mTimer.IsRunning)
                        {
                            Resetted |= ResetIO();
                        }
                    }
                }
                //We have Signal Duration, and have this.SignalDurationCounter so doing decrement, while ResetPosition not reached.
                else if (SignalDurationCounter > 0)
                {
                    // In counting mode the output is reset when the count reaches zero.
                    SignalDurationCounter--;

                    if (SignalDurationCounter == 0)
                    {
                        if (signalsEnabled && !mUseDurationTimer)
                        {
                            Resetted |= ResetIO();
                        }
                    }
                }

                // A top position of 0 means no live entry remains, so the buffer is marked empty.
                if (TopSignalPosition == 0)
                    SetEmpty();

                // A set and a reset in the same call cancel out, so the result is then false
                // unless the preset output was pulsed.
                return (retVal ^ Resetted) || Prefetched;
            }
        }

        /// <summary>
        /// clearSkipped also forgets recorded repeat IDs, so later entries with those IDs fire
        /// normally.
        /// </summary>
        public void RemoveEntries(Func<nqSignalEntry, bool> condition, bool clearSkipped)
        {
            lock (_mSynObj)
            {
                base.RemoveEntries(condition);
                if (clearSkipped)
                    m_Skipped.Clear();
            }
        }

        /// <summary>
        /// Records repeatIndex only if the first Workflow entry in the buffer with that RepeatID
        /// has a positive position; a missing entry gives a default struct with position 0. It also
        /// returns false when the ID was already recorded, because HashSet.Add rejects duplicates.
        /// </summary>
        public bool SkipWorkflowSignal(int repeatIndex)
        {
            bool skipConfirmed = false;
            lock (_mSynObj)
            {
                var processingEntry = Queue.FirstOrDefault(p => p.SignalSource == EntrySource.Workflow && p.RepeatID == repeatIndex);
                if (processingEntry.SignalPosition > 0)
                    skipConfirmed = m_Skipped.Add(repeatIndex);
            }

            return skipConfirmed;
        }

        /// <summary>
        /// These helpers discard the delegate's result and return true, so Process can count each
        /// output call made.
        /// </summary>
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

        /// <summary>
        /// Side effect: when the entry at topPos is skipable and its RepeatID is recorded, the top
        /// entry is dequeued and the method returns true. The ID stays in m_Skipped.
        /// </summary>
        private bool DequeuedSkipped(long topPos)
        {
            var repeatIndex = Queue[topPos].RepeatID;
            var skipCurrentEntry = false;
            if (Queue[topPos].IsSkipable && m_Skipped.Any(p => p == repeatIndex))
            {
                Dequeue();
                skipCurrentEntry = true;
                nqLog.LogTraceInfo("nqSignalQueue.DequeueSkipped: RepeatIndex = {0}", repeatIndex);
            }
            return skipCurrentEntry;
        }

        protected bool SetIO_TODO()
        {
            mSetIOMethod(false);
            var retVal = !lastSignalState;
            lastSignalState = true;
            return retVal;
        }


    }

    /// <summary>
    /// Every comparison, equality test and hash uses SignalPosition alone. Two entries at the same
    /// line are equal even when their repeat IDs or callbacks differ.
    /// </summary>
    public struct nqSignalEntry : IComparer<nqSignalEntry>, IEqualityComparerWithTolerance<nqSignalEntry, long>, IEqualityComparer<nqSignalEntry>, IEquatableWithTolerance<nqSignalEntry, long>, IEquatable<nqSignalEntry>, IComparable<nqSignalEntry>, IComparableWithTolerance<nqSignalEntry, long>
    {
        public long SignalPosition;
        public long dataline;
        public int RegX;
        public int RegY;
        public double RegQuality;

        /// <summary>
        /// Process invokes this with the reached position when the entry fires.
        /// </summary>
        public Func<long, bool> func;

        /// <summary>
        /// Matched against IDs recorded by SkipWorkflowSignal; only entries with IsSkipable set are
        /// dropped.
        /// </summary>
        public int RepeatID;
        //Set when we should check RepeatID of processing entry.
        public bool IsSkipable;
        /// <summary>
        /// SkipWorkflowSignal only looks at entries whose source is EntrySource.Workflow.
        /// </summary>
        public EntrySource SignalSource;

        public override string ToString()
        {
            return $"RepeatID {RepeatID} with line {SignalPosition};";
        }

        /// <summary>
        /// Unboxes obj directly, so a null argument or one of another type throws instead of
        /// returning false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(Object obj)
        {
            return SignalPosition == ((nqSignalEntry)obj).SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]

        public override int GetHashCode()
        {
            return SignalPosition.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparer<nqSignalEntry>.Compare(nqSignalEntry x, nqSignalEntry y)
        {
            return Comparer<long>.Default.Compare(x.SignalPosition, y.SignalPosition);
        }

        /// <summary>
        /// Strict less-than: positions 100 and 104 match with t 5 but not with t 4, and t 0 never
        /// matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparerWithTolerance<nqSignalEntry, long>.EqualsWithTolerance(nqSignalEntry x, nqSignalEntry y, long t)
        {
            return Math.Abs(x.SignalPosition - y.SignalPosition) < t;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatableWithTolerance<nqSignalEntry, long>.EqualsWithTolerance(nqSignalEntry other, long t)
        {
            return Math.Abs(SignalPosition - other.SignalPosition) < t;
        }


        #region IEquatable

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatable<nqSignalEntry>.Equals(nqSignalEntry other)
        {
            return SignalPosition == other.SignalPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparer<nqSignalEntry>.Equals(nqSignalEntry x, nqSignalEntry y)
        {
            return x.SignalPosition == y.SignalPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IEqualityComparer<nqSignalEntry>.GetHashCode(nqSignalEntry obj)
        {
            return obj.SignalPosition.GetHashCode();
        }
        #endregion

        #region IComparable
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparable<nqSignalEntry>.CompareTo(nqSignalEntry other)
        {
            return Comparer<long>.Default.Compare(SignalPosition, other.SignalPosition);
        }
        #endregion

        #region IComparableWithTolerance
        long IComparableWithTolerance<nqSignalEntry, long>.Value
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.SignalPosition; }
        }
        long IComparableWithTolerance<nqSignalEntry, long>.MinValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return long.MinValue; }
        }
        long IComparableWithTolerance<nqSignalEntry, long>.MaxValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return long.MaxValue; }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.IsGreaterThan(nqSignalEntry other)
        {
            return SignalPosition > other.SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.IsLowerThan(nqSignalEntry other)
        {
            return SignalPosition < other.SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.MinusToleranceIsGreaterThan(nqSignalEntry other, long t)
        {
            return (SignalPosition - t) > other.SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.MinusToleranceIsLowerThan(nqSignalEntry other, long t)
        {
            return (SignalPosition - t) < other.SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.PlusToleranceIsGreaterThan(nqSignalEntry other, long t)
        {
            return (SignalPosition + t) > other.SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.PlusToleranceIsLowerThan(nqSignalEntry other, long t)
        {
            return (SignalPosition + t) < other.SignalPosition;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqSignalEntry, long>.Min(long other)
        {
            return Math.Min(SignalPosition, other);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqSignalEntry, long>.Max(long other)
        {
            return Math.Max(SignalPosition, other);
        }
        /// <summary>
        /// Midpoint without adding the two values. Integer division truncates toward zero, so 10
        /// and 15 give 12, while 15 and 10 give 13.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqSignalEntry, long>.Median(long one, long other)
        {
            return one + (other - one) / 2;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqSignalEntry, long>.AbsDiff(long one, long other)
        {
            return Math.Abs(one - other);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqSignalEntry, long>.IsLowerThan(long one, long other)
        {
            return one < other;
        }
        #endregion
    }

    /// <summary>
    /// Uses the same comparison scheme as nqSignalEntry, keyed on value; none of the other fields
    /// take part in comparisons.
    /// </summary>
    public struct nqErrorEntry : IComparer<nqErrorEntry>, IEqualityComparerWithTolerance<nqErrorEntry, long>, IEqualityComparer<nqErrorEntry>, IEquatableWithTolerance<nqErrorEntry, long>, IEquatable<nqErrorEntry>, IComparable<nqErrorEntry>, IComparableWithTolerance<nqErrorEntry, long>
    {
        public long value;

        public long datalinePrev;
        public int RegXPrev;

        public long dataline;
        public int RegX;
        public int RegY;
        public double RegQuality;

        public int RepeatID;
        //Set when we should check RepeatID of processing entry.
        public bool IsSkippable;

        public override string ToString()
        {
            return $"RepeatID {RepeatID} with line {value};";
        }

        /// <summary>
        /// As in nqSignalEntry, a null argument or one of another type throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool Equals(Object obj)
        {
            return value == ((nqErrorEntry)obj).value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparer<nqErrorEntry>.Compare(nqErrorEntry x, nqErrorEntry y)
        {
            return Comparer<long>.Default.Compare(x.value, y.value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparerWithTolerance<nqErrorEntry, long>.EqualsWithTolerance(nqErrorEntry x, nqErrorEntry y, long t)
        {
            return Math.Abs(x.value - y.value) < t;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatableWithTolerance<nqErrorEntry, long>.EqualsWithTolerance(nqErrorEntry other, long t)
        {
            return Math.Abs(value - other.value) < t;
        }

        #region IEquatable

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEquatable<nqErrorEntry>.Equals(nqErrorEntry other)
        {
            return value == other.value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IEqualityComparer<nqErrorEntry>.Equals(nqErrorEntry x, nqErrorEntry y)
        {
            return x.value == y.value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IEqualityComparer<nqErrorEntry>.GetHashCode(nqErrorEntry obj)
        {
            return obj.value.GetHashCode();
        }
        #endregion

        #region IComparable
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IComparable<nqErrorEntry>.CompareTo(nqErrorEntry other)
        {
            return Comparer<long>.Default.Compare(value, other.value);
        }
        #endregion

        #region IComparableWithTolerance
        long IComparableWithTolerance<nqErrorEntry, long>.Value
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.value; }
        }
        long IComparableWithTolerance<nqErrorEntry, long>.MinValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return long.MinValue; }
        }
        long IComparableWithTolerance<nqErrorEntry, long>.MaxValue
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return long.MaxValue; }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.IsGreaterThan(nqErrorEntry other)
        {
            return value > other.value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.IsLowerThan(nqErrorEntry other)
        {
            return value < other.value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.MinusToleranceIsGreaterThan(nqErrorEntry other, long t)
        {
            return (value - t) > other.value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.MinusToleranceIsLowerThan(nqErrorEntry other, long t)
        {
            return (value - t) < other.value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.PlusToleranceIsGreaterThan(nqErrorEntry other, long t)
        {
            return (value + t) > other.value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.PlusToleranceIsLowerThan(nqErrorEntry other, long t)
        {
            return (value + t) < other.value;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqErrorEntry, long>.Min(long other)
        {
            return Math.Min(value, other);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqErrorEntry, long>.Max(long other)
        {
            return Math.Max(value, other);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqErrorEntry, long>.Median(long one, long other)
        {
            return one + (other - one) / 2;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        long IComparableWithTolerance<nqErrorEntry, long>.AbsDiff(long one, long other)
        {
            return Math.Abs(one - other);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        bool IComparableWithTolerance<nqErrorEntry, long>.IsLowerThan(long one, long other)
        {
            return one < other;
        }
        #endregion
    }
}
