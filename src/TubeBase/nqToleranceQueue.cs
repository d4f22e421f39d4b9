using System;
using System.Collections.Generic;
using System.Linq;

// Implementation of zero-value queue algorithm
// For signal assessment
namespace TubeBase
{
    // Zero value algorithm for any type T1 and return type T2
    public abstract class nqToleranceQueue<T1, T2> 
    where T1 : IComparable<T1>
    {
        // Maximum queue capacity
        protected int _mCapacity;

        // The queue stores T1, which is comparable and orderable. It does not store T2.
        // It is the child class responsibility to determine, if T1 is int or double (however, T2 will likely be the same as T1)
        protected Queue<T1> _mQueueValues;

        // Start value
        protected T1 _mStartValue;

        // Acceptance range at start
        protected T2 _mMinStartAcceptableValue;
        protected T2 _mMaxStartAcceptableValue;

        // Number of values after which zero value will be used
        protected int _mSwitchCount;

        // Value count after reset
        protected int _mSwitchCountLoop;

        // Do not push new values first time _mSwitchCount is reached
        protected bool _mSkipValuesBevoreSwitch;

        // Acceptable difference between min and max in percent in relation to min
        protected double _mAcceptableTolerance;

        // Sum of zero offset corrected values
        protected T1 _mSumValues;

        // Averaged value
        protected T2 _mAverageValue;

        // Last accepted value
        protected T1 _mLastAcceptedValue;

        // Acceptable distance from start or averaged value
        protected T2 _mAcceptanceRange;

        // Build acceptance range from averaged value
        protected bool _mUseAverageAcceptance;

        // Distance to averaged / start value instead of percent
        protected bool _mUseRangeValue;

        // Cache
        protected double _mUnifiedMinCorr1pp;
        protected double _mUnifiedMaxCorr1pp;
        /// <summary>
        /// Signed offsets of range × tolerance / 100, set only by child constructors that take a
        /// range; range 20 with tolerance 10 gives -2 and +2.
        /// </summary>
        protected double _mUnifiedMinCorr;
        protected double _mUnifiedMaxCorr;

        // Average value if implemented by child, will be for use in acceptable values from range
        public abstract T1 AverageValue { get; }

        // Average value if implemented by child
        public abstract T2 InternalAverageValue { get; }

        // Return value computed form maximum value - tolerance and a defined start value
        public abstract T2 AcceptableMinValue { get; }

        // Return value computed form maximum value + tolerance and a defined start value
        public abstract T2 AcceptableMaxValue { get; }

        // Three curves
        // First one - rising from _mMinStartAcceptableValue to _mStartValue based on number of elements in queue
        // Second one - transition from _mStartValue to and averaged / start value + acceptance values based on
        // element count and _mSwitchCount
        // Third one - This value generated from averaged value and _mAcceptanceRange, substructed from RunningMinimumValue (stairs shape)


        // Return acceptable minimum value either from start value or from averaged value
        public abstract T2 RegionOrAveragedAcceptableMinValue { get; }

        // Return acceptable maximum value either from start value or from averaged value
        public abstract T2 RegionOrAveragedAcceptableMaxValue { get; }
        /// <summary>
        /// The setter does not resize the queues; pushes compare Count with this value by equality
        /// to decide when to drop the oldest entry.
        /// </summary>
        public int Capacity
        {
            get { return _mCapacity; }
            set { _mCapacity = value; }
        }

        // Create zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance must be greater than 0
        public nqToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
        {
            // Only zero and negative capacities are rejected.
            if (aCapacity < 1) { throw new ArgumentException("Parameter aCapacity must be greater than 1.", "aCapacity"); }
            _mCapacity = aCapacity;

            // A zero switch count makes averaged bounds apply from the first push, because an
            // empty queue already satisfies Count >= 0.
            if (aSwitchCount >= aCapacity) { throw new ArgumentException("Parameter aSwitchCount must be lower than aCapacity.", "aSwitchCount"); }
            _mSwitchCount = aSwitchCount;
            // Only the push methods count this down and nothing in these classes resets it, so the
            // start bounds cover exactly the first aSwitchCount accepted values.
            _mSwitchCountLoop = aSwitchCount;

            if (aAcceptableTolerance <= 0.0) { throw new ArgumentException("Parameter aAcceptableTolerance must be greater than 0.", "aAcceptableTolerance"); }
            _mAcceptableTolerance = aAcceptableTolerance;

            _mStartValue = aStartValue;
            _mLastAcceptedValue = _mStartValue;
            // The sum is seeded with the start value because, while the queue is empty, each push
            // subtracts the last accepted value; the sum therefore equals the last accepted value
            // until the first enqueue.
            _mSumValues = _mStartValue;
            _mMinStartAcceptableValue = aMinStartAcceptableValue;
            _mMaxStartAcceptableValue = aMaxStartAcceptableValue;

            _mQueueValues = new Queue<T1>(aCapacity);

            // Tolerance 5 gives factors 0.95 and 1.05.
            _mUnifiedMinCorr1pp = (100.0 - _mAcceptableTolerance) / 100.0;
            _mUnifiedMaxCorr1pp = (100.0 + _mAcceptableTolerance) / 100.0;

            _mUseAverageAcceptance = true;
            _mUseRangeValue = false;
        }

        // Create zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0),
        // aAcceptanceRange defines if tolerance is percent or distance to averaged value
        public nqToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, T2 aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : this (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance)
        {
            _mUseAverageAcceptance = aUseAverageAcceptance;
            _mSkipValuesBevoreSwitch = aSkipValuesBevoreSwitch;
            // This constructor always selects range mode. The range itself is stored by the child
            // constructors, because the base does not keep aAcceptanceRange. The skip flag is read
            // only by nqToleranceWeightedDoubleQueue.Push.
            _mUseRangeValue = true;
        }

        // Compute min and max of queue content, if queue is empty, return last accepted value
        public void GetRunningMinMaxValues(out T1 minValue, out T1 maxValue)
        {
            // With an empty queue, during the countdown, both are the last accepted value, which
            // is the start value before any push.
            if (_mQueueValues.Count > 0)
            {
                // Both extremes start at the first element, so a one-element queue returns it for
                // both.
                maxValue = minValue = _mQueueValues.First();
                foreach (T1 value in _mQueueValues)
                {
                    if (minValue.CompareTo(value) > 0) 
                    { 
                        minValue = value; 
                    }

                    if (maxValue.CompareTo(value) < 0)
                    {
                        maxValue = value;
                    }
                }
            }
            else
            {
                maxValue = minValue = _mLastAcceptedValue;
            }
        }

        // Return queue length
        public int Length
        {
            get
            {
                return _mQueueValues.Count;
            }
        }

        // Compute minimum value in queue, if queue is empty, return last accepted value
        public T1 GetRunningMinimumValue()
        {
            T1 minValue;
            // The whole queue is scanned on every call, and the acceptance properties call this on
            // each push.
            if (_mQueueValues.Count > 0)
            {
                minValue = _mQueueValues.First();
                foreach (T1 value in _mQueueValues)
                {
                    if (minValue.CompareTo(value) > 0) { minValue = value; }
                }
            }
            else
            {
                minValue = _mLastAcceptedValue;
            }

            return minValue;
        }

        // Compute maximum value in queue, if queue is empty, return last accepted value
        public T1 GetRunningMaximumValue()
        {
            T1 maxValue;
            if (_mQueueValues.Count > 0)
            {
                maxValue = _mQueueValues.First();
                foreach (T1 value in _mQueueValues)
                {
                    if (maxValue.CompareTo(value) < 0) { maxValue = value; }
                }
            }
            else
            {
                maxValue = _mLastAcceptedValue;
            }

            return maxValue;
        }

        // Last accepted value (T1)
        public T1 LastAcceptedValue
        {
            get
            {
                return _mLastAcceptedValue;
            }
        }

        // Acceptance value is percented distance to averaged valued
        public bool UseAverageAcceptance
        {
            get
            {
                return _mUseAverageAcceptance;
            }
        }

        // Acceptance value is percented distance to averaged value
        public bool UseRangeValue
        {
            get
            {
                return _mUseRangeValue;
            }
        }

        // Acceptance value is percented distance to averaged value
        public T2 AcceptanceRange
        {
            get
            {
                return _mAcceptanceRange;
            }
        }

        // Remove last element, but only if queue contains enough elements
        protected T1 RemoveLastValueAndPushNewValue(T1 aNewValue)
        {
            // return old value (only needed for running value: if count reached, remove oldest value and push new
            // has no effect while queue is not full)
            T1 oldValue = default(T1);

            // The returned value is what the caller subtracts from its sum: the dequeued oldest
            // entry when full, default (0) while filling, and the last accepted value while empty,
            // which cancels the seeded sum.
            if (_mQueueValues.Count > 0)
            {
                // Queue is filled up, remove oldest value
                if (_mQueueValues.Count == _mCapacity)
                {
                    // Full is checked before the enqueue, so Count stays at capacity. With
                    // capacity 3 and queue 100, 98, 104, pushing 101 drops and returns 100.
                    oldValue = _mQueueValues.Dequeue();
                }
            }
            else
            {
                oldValue = _mLastAcceptedValue;
            }

            // Push new value, if queue is filling up
            if (_mSwitchCountLoop > 0)
            {
                // During the countdown the value is not queued but still becomes the last accepted
                // value, so the average follows the latest value.
                _mSwitchCountLoop--;
            }
            else
            {
                _mQueueValues.Enqueue(aNewValue);
            }

            _mLastAcceptedValue = aNewValue;
            return oldValue;
        }
    }

    // Weighted zero value algorithm
    public abstract class nqWeightedToleranceQueue<T1, T2> : nqToleranceQueue<T1, T2>
    where T1 : IComparable<T1>
    {
        // FIFO weights queue
        protected Queue<Double> _mQueueWeights;

        // Sum of to be inserted weights
        protected double _mSumWeights;

        // Averaged queue weights
        protected double _mAverageWeight;

        // Last accepted weight
        protected double _mLastAcceptedWeight;

        // Create weighted zeroe value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0)
        public nqWeightedToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            : base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance)
        {
            // The weight queue has the same capacity as the value queue, and Push fills and drains
            // both together.
            _mQueueWeights = new Queue<double>(aCapacity);
        }

        // Create weighted zeroe value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0),
        // aAcceptanceRange defines if tolerance is percent or distance to averaged value
        public nqWeightedToleranceQueue(int aCapacity, T1 aStartValue, T2 aMinStartAcceptableValue, T2 aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, T2 aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount,
                aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            _mQueueWeights = new Queue<double>(aCapacity);
        }

        // Last accepted weight
        public Double LastAcceptedWeight
        {
            get
            {
                return _mLastAcceptedWeight;
            }
        }

        // Averaged weight
        public Double AverageWeight
        {
            get
            {
                return _mAverageWeight;
            }
        }

        // Remove last element, but only if queue contains enough elements
        protected Double RemoveLastWeightAndPushNewWeight(Double aNewWeight)
        {
            // return old value (only needed for running value: if count reached, remove oldest value and push new
            // has no effect while queue is not full)
            Double oldWeight = 0;

            // Mirrors RemoveLastValueAndPushNewValue but only reads the shared countdown. Callers
            // must call this before the value method, which decrements it; in the other order the
            // weight queue gets one entry more than the value queue on the last countdown step.
            if (_mQueueWeights.Count > 0)
            {
                // Queue is filled up, remove oldest value
                if (_mQueueWeights.Count == _mCapacity)
                {
                    oldWeight = _mQueueWeights.Dequeue();
                }
            }
            else
            {
                // Weight sum and last weight both start at 0, so subtracting the last weight keeps
                // the weight sum equal to it until the first enqueue.
                oldWeight = _mLastAcceptedWeight;
            }

            // Push new value, if queue is filling up
            if (_mSwitchCountLoop <= 0)
            {
                _mQueueWeights.Enqueue(aNewWeight);
            }

            _mLastAcceptedWeight = aNewWeight;
            return oldWeight;
        }

        // Compute minimum value in queue, if queue is empty, return last accepted value
        public Double GetRunningMinimumWeight()
        {
            Double minValue;
            if (_mQueueWeights.Count > 0)
            {
                minValue = _mQueueWeights.First();
                foreach (Double value in _mQueueWeights)
                {
                    if (minValue > value) { minValue = value; }
                }
            }
            else
            {
                minValue = _mLastAcceptedWeight;
            }

            return minValue;
        }

        // Compute maximum value in queue, if queue is empty, return last accepted value
        public Double GetRunningMaximumWeight()
        {
            Double maxValue;
            if (_mQueueWeights.Count > 0)
            {
                maxValue = _mQueueWeights.First();
                foreach (Double value in _mQueueWeights)
                {
                    if (maxValue < value) { maxValue = value; }
                }
            }
            else
            {
                // With no weight queued this is the last accepted weight, 0 before any push, so an
                // out-of-range value is then rejected unless its weight is negative.
                maxValue = _mLastAcceptedWeight;
            }

            return maxValue;
        }

    }

    // Implementation of zero value algorithm for int
    public class nqToleranceIntQueue : nqToleranceQueue<int, Double>
    {
        // Create int zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance must be greater than 0
        public nqToleranceIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            :base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, 
                aSwitchCount, aAcceptableTolerance)
        {
            // Checked after the base constructor, so base argument errors surface first; the start
            // value must lie strictly between the start bounds.
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }
            // Set here because the base cannot convert T1 to T2.
            _mAverageValue = _mStartValue;
        }

        // Create int zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0),
        // aAcceptanceRange defines if tolerance is percent or distance to averaged value
        public nqToleranceIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, int aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance, aAcceptanceRange, 
                aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }

            _mAverageValue = _mStartValue;
            // The sign is dropped, so -20 behaves like 20.
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);

            _mUnifiedMinCorr = -_mAcceptanceRange * _mAcceptableTolerance / 100.0;
            _mUnifiedMaxCorr = _mAcceptanceRange * _mAcceptableTolerance / 100.0;
        }

        // Return rounded averaged value
        public override int AverageValue
        {
            get 
            {
                // AwayFromZero rounds 100.5 to 101 and -100.5 to -101; the default rounding would
                // give 100 and -100.
                return (int)Math.Round(_mAverageValue, MidpointRounding.AwayFromZero); 
            }
        }

        // Return averaged value
        public override double InternalAverageValue
        {
            get
            {
                return _mAverageValue;
            }
        }
        // Return AcceptableMinValue -> based upon the given value from the Instance and the RunningMinimumValue and acceptance range at start
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMinValue
        {
            get 
            {
                // The lower of the two limits wins, so the window is the wider of the
                // running-minimum band and the start or averaged band. Running minimum 100,
                // tolerance 5 gives floor(95 - 0.5) = 94.
                Double limitA = (int)Math.Floor(GetRunningMinimumValue() * _mUnifiedMinCorr1pp - 0.5);
                Double limitB = RegionOrAveragedAcceptableMinValue;

                return limitA < limitB ? limitA : limitB;
            }
        }

        // Return AcceptableMaxValue -> based upon the running minimum value, acceptance range at start+0.5
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMaxValue
        {
            get
            {
                // Running minimum 100, tolerance 5 gives ceil(105 + 0.5) = 106; the higher of this
                // and the region bound wins.
                Double limitA = (int)Math.Ceiling(GetRunningMinimumValue() * _mUnifiedMaxCorr1pp + 0.5);
                Double limitB = RegionOrAveragedAcceptableMaxValue;

                return limitA > limitB ? limitA :limitB;
            }
        }

        // Return acceptable minimum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMinValue
        {
            get 
            {
                // During the countdown the queue is empty and the counter positive, so the fixed
                // start bounds apply; once the counter reaches 0, 0 >= 0 switches to averaged
                // bounds.
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine minimum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        // Range mode adds a signed offset, percent mode scales; the 0.5 before
                        // Floor widens the bound to a whole number. Average 100, range 20,
                        // tolerance 10 gives floor(97.5) = 97; percent mode with tolerance 10
                        // gives floor(89.5) = 89.
                        return _mUseRangeValue ? (int)Math.Floor(_mAverageValue + _mUnifiedMinCorr - 0.5) : 
                                                 (int)Math.Floor(_mAverageValue * _mUnifiedMinCorr1pp - 0.5);
                    }
                    else
                    {
                        // With average acceptance off, the band is centred on the last accepted
                        // value and moves with each accepted push.
                        return _mUseRangeValue ? (int)Math.Floor(_mLastAcceptedValue + _mUnifiedMinCorr - 0.5) : 
                                                 (int)Math.Floor(_mLastAcceptedValue * _mUnifiedMinCorr1pp - 0.5);
                    }
                }
                else
                {
                    return _mMinStartAcceptableValue;
                }
            }
        }

        // Return acceptable maximum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMaxValue
        {
            get 
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine maximum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        // Average 100, range 20, tolerance 10 gives ceil(102.5) = 103; percent
                        // mode with tolerance 10 gives ceil(110.5) = 111.
                        return _mUseRangeValue ? (int)Math.Ceiling(_mAverageValue + _mUnifiedMaxCorr + 0.5) : 
                                                 (int)Math.Ceiling(_mAverageValue * _mUnifiedMaxCorr1pp + 0.5);
                    }
                    else
                    {
                        return _mUseRangeValue ? (int)Math.Ceiling(_mLastAcceptedValue + _mUnifiedMaxCorr + 0.5) : 
                                                 (int)Math.Ceiling(_mLastAcceptedValue * _mUnifiedMaxCorr1pp + 0.5);
                    }
                }
                else
                {
                    return _mMaxStartAcceptableValue;
                }
            }
        }

        // Push new value, if averaged value is within acceptable range
        public bool Push(int aNewValue)
        {
            // Check acceptance
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
            {
                // Rejected values change no state and do not advance the countdown.
                return false;
            }

            // Exchange value and update sum
            int oldValue = RemoveLastValueAndPushNewValue(aNewValue);
            // Capacity 3, switch count 2, start 100, all accepted: 101 and 99 only count down,
            // setting the average to 101 then 99; 102 is the first queued (sum 102); 100 and 98
            // give sum 300, average 100; 104 then drops 102, giving 302 and 100.67. The int sum
            // must hold capacity times the largest value.
            _mSumValues -= oldValue;
            _mSumValues += aNewValue;

            // Update averaged value
            if (_mQueueValues.Count > 0)
            {
                // The double cast avoids integer division: sum 302 over 3 gives 100.67, not 100.
                _mAverageValue = (double)_mSumValues / _mQueueValues.Count;
            }
            else
            {
                // An empty queue means the countdown is still running; the sum then equals the
                // last accepted value, which becomes the average.
                _mAverageValue = _mSumValues;
            }

            return true;
        }
    }

    // Implementation of weighted zero value algorithm for int
    public class nqToleranceWeightedIntQueue : nqWeightedToleranceQueue<int, Double>
    {
        // Create int weighted zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance must be greater than 0
        public nqToleranceWeightedIntQueue(int aCapacity, int aStartValue,
            int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            :base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, 
                aSwitchCount, aAcceptableTolerance)
        {
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }
            _mAverageValue = _mStartValue;
        }

        // Create int weighted zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0),
        // aAcceptanceRange defines if tolerance is percent or distance to averaged value
        public nqToleranceWeightedIntQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue, 
            int aSwitchCount, double aAcceptableTolerance, int aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount,
                aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }

            _mAverageValue = _mStartValue;
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);

            _mUnifiedMinCorr = -_mAcceptanceRange * _mAcceptableTolerance / 100.0;
            _mUnifiedMaxCorr = _mAcceptanceRange * _mAcceptableTolerance / 100.0;
        }

        // Return rounded averaged value
        public override int AverageValue
        {
            get
            {
                return (int)Math.Round(_mAverageValue, MidpointRounding.AwayFromZero);
            }
        }

        // Return averaged value
        public override double InternalAverageValue
        {
            get
            {
                return _mAverageValue;
            }
        }
        // Return AcceptableMinValue -> based upon the given value from the Instance and the RunningMinimumValue and acceptance range at start
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMinValue
        {
            get
            {
                Double limitA = (int)Math.Floor(GetRunningMinimumValue() * _mUnifiedMinCorr1pp - 0.5);
                Double limitB = RegionOrAveragedAcceptableMinValue;

                return limitA < limitB ? limitA : limitB;
            }
        }

        // Return AcceptableMaxValue -> based upon the running maximum value, acceptance range at start+0.5
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMaxValue
        {
            get
            {
                // Unlike nqToleranceIntQueue, this scales the running maximum: maximum 120,
                // tolerance 5 gives ceil(126 + 0.5) = 127.
                Double limitA = (int)Math.Ceiling(GetRunningMaximumValue() * _mUnifiedMaxCorr1pp + 0.5);
                Double limitB = RegionOrAveragedAcceptableMaxValue;

                return limitA > limitB ? limitA : limitB;
            }
        }

        // Return acceptable minimum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMinValue
        {
            get
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine minimum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        return _mUseRangeValue ? (int)Math.Floor(_mAverageValue + _mUnifiedMinCorr - 0.5) :
                                                 (int)Math.Floor(_mAverageValue * _mUnifiedMinCorr1pp - 0.5);
                    }
                    else
                    {
                        return _mUseRangeValue ? (int)Math.Floor(_mLastAcceptedValue + _mUnifiedMinCorr - 0.5) :
                                                 (int)Math.Floor(_mLastAcceptedValue * _mUnifiedMinCorr1pp - 0.5);
                    }
                }
                else
                {
                    return _mMinStartAcceptableValue;
                }
            }
        }

        // Return acceptable maximum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMaxValue
        {
            get
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine maximum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        return _mUseRangeValue ? (int)Math.Ceiling(_mAverageValue + _mUnifiedMaxCorr + 0.5) :
                                                 (int)Math.Ceiling(_mAverageValue * _mUnifiedMaxCorr1pp + 0.5);
                    }
                    else
                    {
                        return _mUseRangeValue ? (int)Math.Ceiling(_mLastAcceptedValue + _mUnifiedMaxCorr + 0.5) :
                                                 (int)Math.Ceiling(_mLastAcceptedValue * _mUnifiedMaxCorr1pp + 0.5);
                    }
                }
                else
                {
                    return _mMaxStartAcceptableValue;
                }
            }
        }

        // Push new value, if averaged value is within acceptable range - with weight and just accept internal average values (unweighted)
        public bool Push(int aNewValue, double aNewWeight)
        {
            // Check acceptance -> is within the acceptable range
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
            {
                // Weight is significantly higher than current weight -> default +5%
                Double runningMaximumWeight = GetRunningMaximumWeight();
                // Out-of-range values are rejected only when their weight is at least 5% above the
                // running maximum weight; lighter ones are accepted as if in range. With maximum
                // weight 2.0, weight 2.1 is rejected and 2.09 is accepted.
                if (aNewWeight >= runningMaximumWeight * 1.05)
                {
                    return false;
                }
            }

            // Exchange value and update sum
            Double oldWeight = RemoveLastWeightAndPushNewWeight(aNewWeight);
            int oldValue = RemoveLastValueAndPushNewValue(aNewValue);

            _mSumValues -= oldValue;
            _mSumValues += aNewValue;

            // Update averaged value
            if (_mQueueValues.Count > 0)
            {
                _mAverageValue = (double)_mSumValues / _mQueueValues.Count;
            }
            else
            {
                _mAverageValue = _mSumValues;
            }

            // Exchange value and update sum
            _mSumWeights -= oldWeight;
            _mSumWeights += aNewWeight;

            // Update averaged value
            if (_mQueueWeights.Count > 0)
            {
                // The value average stays unweighted; weights only affect acceptance and their own
                // average.
                _mAverageWeight = _mSumWeights / _mQueueWeights.Count;
            }
            else
            {
                _mAverageWeight = _mSumWeights;
            }

            return true;
        }
    }

    // Implementation of zero value algorithm for double
    public class nqToleranceDoubleQueue : nqToleranceQueue<double, double>
    {
        /// <summary>
        /// Create double zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance must be greater than 0
        /// </summary>
        /// <param name="aCapacity"></param>
        /// <param name="aStartValue"></param>
        /// <param name="aMinStartAcceptableValue"></param>
        /// <param name="aMaxStartAcceptableValue"></param>
        /// <param name="aSwitchCount"></param>
        /// <param name="aAcceptableTolerance"></param>
        public nqToleranceDoubleQueue(int aCapacity, int aStartValue , int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            :base (aCapacity, (double)aStartValue, (double)aMinStartAcceptableValue, (double)aMaxStartAcceptableValue,
                aSwitchCount, aAcceptableTolerance)
        {
            // Start values arrive as int and are widened to double, so fractional start bounds
            // cannot be given here.
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }

            _mAverageValue = _mStartValue;
        }

        // Create double zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0),
        // aAcceptanceRange defines if tolerance is percent or distance to averaged value
        public nqToleranceDoubleQueue(int aCapacity, int aStartValue, int aMinStartAcceptableValue, int aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance, int aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base (aCapacity, (double)aStartValue, (double)aMinStartAcceptableValue, (double)aMaxStartAcceptableValue, 
                aSwitchCount, aAcceptableTolerance, (double)aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }

            _mAverageValue = _mStartValue;
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);

            _mUnifiedMinCorr = -_mAcceptanceRange * _mAcceptableTolerance / 100.0;
            _mUnifiedMaxCorr = _mAcceptanceRange * _mAcceptableTolerance / 100.0;
        }

        // Return averaged value
        public override double AverageValue
        {
            get 
            {
                return _mAverageValue; 
            }
        }

        // Return averaged value
        public override double InternalAverageValue
        {
            get
            {
                return _mAverageValue;
            }
        }

        // Return AcceptableMinValue -> based upon the given value from the Instance and the RunningMinimumValue and acceptance range at start
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMinValue
        {
            get 
            {
                // Running minimum 100, tolerance 5 gives floor(94.5) = 94, kept whole even though
                // values are double.
                Double limitA = (int)Math.Floor(GetRunningMinimumValue() * _mUnifiedMinCorr1pp - 0.5);
                Double limitB = RegionOrAveragedAcceptableMinValue;

                return limitA < limitB ? limitA : limitB;
            }
        }

        // Return AcceptableMaxValue -> based upon the running minimum value, acceptance range at start+0.5
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMaxValue
        {
            get
            {
                // As in the int queue, the running minimum is scaled here, not the maximum.
                Double limitA = (int)Math.Ceiling(GetRunningMinimumValue() * _mUnifiedMaxCorr1pp + 0.5);
                Double limitB = RegionOrAveragedAcceptableMaxValue;

                return limitA > limitB ? limitA : limitB;
            }
        }

        // Return acceptable minimum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMinValue
        {
            get 
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine minimum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        // The region bounds keep fractions here: average 100.3, tolerance 5 gives
                        // 100.3 × 0.95 - 0.5 = 94.785.
                        return _mUseRangeValue ? _mAverageValue + _mUnifiedMinCorr - 0.5 : 
                                                 _mAverageValue * _mUnifiedMinCorr1pp - 0.5;
                    }
                    else
                    {
                        return _mUseRangeValue ? _mLastAcceptedValue + _mUnifiedMinCorr - 0.5 : 
                                                 _mLastAcceptedValue * _mUnifiedMinCorr1pp - 0.5;
                    }
                }
                else
                {
                    return _mMinStartAcceptableValue;
                }
            }
        }

        // Return acceptable maximum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMaxValue
        {
            get 
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine maximum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        return _mUseRangeValue ? _mAverageValue + _mUnifiedMaxCorr + 0.5 : 
                                                 _mAverageValue * _mUnifiedMaxCorr1pp + 0.5;
                    }
                    else
                    {
                        return _mUseRangeValue ? _mLastAcceptedValue + _mUnifiedMaxCorr + 0.5 : 
                                                 _mLastAcceptedValue * _mUnifiedMaxCorr1pp + 0.5;
                    }
                }
                else
                {
                    return _mMaxStartAcceptableValue;
                }
            }
        }

        // Push new value, if averaged value is within acceptable range
        public bool Push(double aNewValue)
        {
            // Check acceptance
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
            {
                // Rejected values leave queue, sums and countdown unchanged.
                return false;
            }

            // Exchange value and update sum
            double oldValue = RemoveLastValueAndPushNewValue(aNewValue);
            _mSumValues -= oldValue;
            _mSumValues += aNewValue;

            // Update averaged value
            if (_mQueueValues.Count > 0)
            {
                _mAverageValue = _mSumValues / _mQueueValues.Count;
            }
            else
            {
                _mAverageValue = _mSumValues;
            }

            return true;
        }
    }

    // Implementation of weighted zero value algorithm for double
    public class nqToleranceWeightedDoubleQueue : nqWeightedToleranceQueue<double, Double>
    {
        // Create double weighted zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance must be greater than 0
        public nqToleranceWeightedDoubleQueue(int aCapacity, Double aStartValue, Double aMinStartAcceptableValue, Double aMaxStartAcceptableValue,
            int aSwitchCount, double aAcceptableTolerance)
            :base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount, aAcceptableTolerance)
        {
            // Unlike nqToleranceDoubleQueue, these parameters are double, so fractional start
            // values are allowed.
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }

            _mAverageValue = _mStartValue;
        }

        // Create double weighted zero value algorithm queue, loop at aSwitchCount cycle, aAcceptableTolerance is tolerance in percent (must be greater than 0),
        // aAcceptanceRange defines if tolerance is percent or distance to averaged value
        public nqToleranceWeightedDoubleQueue(int aCapacity, Double aStartValue, Double aMinStartAcceptableValue, Double aMaxStartAcceptableValue, 
            int aSwitchCount, double aAcceptableTolerance, Double aAcceptanceRange, bool aUseAverageAcceptance, bool aSkipValuesBevoreSwitch)
            : base (aCapacity, aStartValue, aMinStartAcceptableValue, aMaxStartAcceptableValue, aSwitchCount,
                aAcceptableTolerance, aAcceptanceRange, aUseAverageAcceptance, aSkipValuesBevoreSwitch)
        {
            if (aMinStartAcceptableValue >= aStartValue) { throw new ArgumentException("Parameter aMinStartAcceptableValue must be lower than aStartValue.", "aMinStartAcceptableValue"); }
            if (aMaxStartAcceptableValue <= aStartValue) { throw new ArgumentException("Parameter aMaxStartAcceptableValue must be greater than aStartValue.", "aMaxStartAcceptableValue"); }

            _mAverageValue = _mStartValue;
            _mAcceptanceRange = Math.Abs(aAcceptanceRange);

            _mUnifiedMinCorr = -_mAcceptanceRange * _mAcceptableTolerance / 100.0;
            _mUnifiedMaxCorr = _mAcceptanceRange * _mAcceptableTolerance / 100.0;
        }

        // Return averaged value
        public override double AverageValue
        {
            get
            {
                return _mAverageValue;
            }
        }

        // Return averaged value
        public override double InternalAverageValue
        {
            get
            {
                return _mAverageValue;
            }
        }

        // Return AcceptableMinValue -> based upon the given value from the Instance and the RunningMinimumValue and acceptance range at start
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMinValue
        {
            get
            {
                // No rounding or 0.5 margin here: running minimum 100, tolerance 5 gives exactly
                // 95.
                Double limitA = GetRunningMinimumValue() * _mUnifiedMinCorr1pp;
                Double limitB = RegionOrAveragedAcceptableMinValue;

                return limitA < limitB ? limitA : limitB;
            }
        }

        // Return AcceptableMaxValue -> based upon the running maximum value and acceptance range at start
        // if both are over a predefined boundary, the boundary will be used
        public override double AcceptableMaxValue
        {
            get
            {
                // Running maximum 120, tolerance 5 gives 126.
                Double limitA = GetRunningMaximumValue() * _mUnifiedMaxCorr1pp;
                Double limitB = RegionOrAveragedAcceptableMaxValue;

                return limitA > limitB ? limitA : limitB;
            }
        }

        // Return acceptable minimum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMinValue
        {
            get
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine minimum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        // Average 100, range 20, tolerance 10 gives 98 and 102; percent mode with
                        // tolerance 10 gives 90 and 110.
                        return _mUseRangeValue ? _mAverageValue + _mUnifiedMinCorr :
                                                 _mAverageValue * _mUnifiedMinCorr1pp;
                    }
                    else
                    {
                        return _mUseRangeValue ? _mLastAcceptedValue + _mUnifiedMinCorr :
                                                 _mLastAcceptedValue * _mUnifiedMinCorr1pp;
                    }
                }
                else
                {
                    return _mMinStartAcceptableValue;
                }
            }
        }

        // Return acceptable maximum value either from start value or from averaged value
        public override double RegionOrAveragedAcceptableMaxValue
        {
            get
            {
                if (_mQueueValues.Count >= _mSwitchCountLoop)
                {
                    // Use averaged values to determine maximum acceptable values
                    if (_mUseAverageAcceptance)
                    {
                        return _mUseRangeValue ? _mAverageValue + _mUnifiedMaxCorr :
                                                 _mAverageValue * _mUnifiedMaxCorr1pp;
                    }
                    else
                    {
                        return _mUseRangeValue ? _mLastAcceptedValue + _mUnifiedMaxCorr :
                                                 _mLastAcceptedValue * _mUnifiedMaxCorr1pp;
                    }
                }
                else
                {
                    return _mMaxStartAcceptableValue;
                }
            }
        }


        // Probing added to check if value is acceptable - without updating averages or queues
        public bool Probe(Double aNewValue, Double aNewWeight)
        {
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
            {
                double runningMaximumWeight = GetRunningMaximumWeight();
                // Same two checks as Push, but it changes no state and ignores the skip countdown,
                // so true here means Push would accept in the same state.
                if (aNewWeight >= runningMaximumWeight * 0.75)
                {
                    return false;
                }
            }

            // Check also for external acceptance based on start value
            if (aNewValue < _mStartValue * 0.75 || aNewValue > _mStartValue * 1.25)
            {
                return false;
            }

            return true;
        }

        // Set averaged value directly, nothing is queued
        public bool PushOnly(Double aNewValue)
        {
            // Only the average is overwritten; queue and sums are kept, so the next Push
            // recomputes the average from the sum and discards this value. The old average used
            // for notification is not updated here. Returns false in all cases.
            _mAverageValue = aNewValue;

            return false;
        }

        // Push new value, if averaged value is within acceptable range
        public bool Push(Double aNewValue, Double aNewWeight)
        {
            // Check acceptance
            if (aNewValue < AcceptableMinValue || aNewValue > AcceptableMaxValue)
            {
                Double runningMaximumWeight = GetRunningMaximumWeight();
                // The threshold here is 75% of the running maximum weight, not 105%. With maximum
                // weight 4.0, out-of-range values weighing 3.0 or more are rejected.
                if (aNewWeight >= runningMaximumWeight * 0.75)
                {
                    return false;
                }
            }

            // Check also for external acceptance based on start value
            if (aNewValue < _mStartValue * 0.75 || aNewValue > _mStartValue * 1.25)
            {
                // Applies even to in-range values and always uses the start value, never the
                // average. Start 200 allows only 150 to 250, ends included; with a negative start
                // value every value fails.
                return false;
            }

            // With skipping on, the first accepted values only count down: queue, sums, average
            // and last accepted value stay unchanged, unlike the default path, where the countdown
            // still updates the average.
            if ((_mSwitchCountLoop > 0) && (_mSkipValuesBevoreSwitch))
            {
                _mSwitchCountLoop--;
                return true;
            }

            // Exchange value and update sum
            Double oldWeight = RemoveLastWeightAndPushNewWeight(aNewWeight);
            // Called after the weight method, which reads the countdown this call decrements.
            Double oldValue = RemoveLastValueAndPushNewValue(aNewValue);

            _mSumValues -= oldValue;
            _mSumValues += aNewValue;

            // Update averaged value
            if (_mQueueValues.Count > 0)
            {
                _mAverageValue = _mSumValues / _mQueueValues.Count;
            }
            else
            {
                _mAverageValue = _mSumValues;
            }

            // Exchange value and update sum
            _mSumWeights -= oldWeight;
            _mSumWeights += aNewWeight;

            // Update averaged value
            if (_mQueueWeights.Count > 0)
            {
                _mAverageWeight = _mSumWeights / _mQueueWeights.Count;
            }
            else
            {
                _mAverageWeight = _mSumWeights;
            }

            // Notify about significant change of the averaged value
            if (EvtAverageValueChanged != null)
            {
                // The first push always notifies because the old value starts as NaN. The relative
                // change is the difference over the sum: 100 to 112 gives 12 / 212 ≈ 0.057 and
                // notifies; 100 to 110 gives 0.048 and does not.
                if (double.IsNaN(_mOldAverageValue) || Math.Abs(_mAverageValue - _mOldAverageValue) / (_mAverageValue + _mOldAverageValue) > 0.05)
                {
                    EvtAverageValueChanged(_mOldAverageValue, _mAverageValue);
                }
            }

            // Updated on every push, even without subscribers, so a new subscriber compares
            // against the latest average.
            _mOldAverageValue = _mAverageValue;

            return true;
        }

        public event DoubleAverageValueChangedHandler EvtAverageValueChanged;
        /// <summary>
        /// NaN marks that no Push has completed yet.
        /// </summary>
        private double _mOldAverageValue = double.NaN;
    }
    public struct sRegistration 
    {
        /// <summary>
        /// Same field values as default(sRegistration).
        /// </summary>
        public static readonly sRegistration Zero = new sRegistration { RegX = 0, RegY = 0, MayBeWrong = false };
        public int RegX;
        public int RegY;
        public bool MayBeWrong;
    }
}
