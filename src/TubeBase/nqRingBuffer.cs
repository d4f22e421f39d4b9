using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace TubeBase.SystemQueues
{
    /// <summary>
    /// Ring buffer of a fixed size. One slot always stays free, so the slot after the last entry
    /// (and the top slot of an empty buffer) holds the default value. When the buffer is full,
    /// a new entry pushes the oldest one out.
    /// Indexer, Insert, BinarySearch, IndexOf and Sort work on logical positions (0 = top entry).
    /// </summary>
    public class nqRingBuffer<T> : IEnumerable<T>
    {
        protected object _mSynObj = new object();
        protected T[] Queue;
        protected long InQueue;

        private long mTopPosition;
        private long mLastPosition;

        public nqRingBuffer(int aMaxQueueSize)
        {
            if (aMaxQueueSize < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(aMaxQueueSize));
            }

            Queue = new T[aMaxQueueSize];
        }

        /// <summary>
        /// Physical index of the top (oldest) entry.
        /// </summary>
        protected long TopPosition
        {
            get { return Interlocked.Read(ref mTopPosition); }
        }

        /// <summary>
        /// Physical index of the slot after the last entry. Moving it back clears the slots it leaves.
        /// </summary>
        protected long LastPosition
        {
            get
            {
                return Interlocked.Read(ref mLastPosition);
            }

            set
            {
                lock (_mSynObj)
                {
                    var newPosition = value % Queue.Length;
                    var vacated = Interlocked.Read(ref mLastPosition);
                    while (vacated != newPosition && (vacated - TopPosition + Queue.Length) % Queue.Length > Interlocked.Read(ref InQueue))
                    {
                        vacated = DecIndex(vacated, 1);
                        Queue[vacated] = default(T);
                    }

                    Interlocked.Exchange(ref mLastPosition, newPosition);
                }
            }
        }

        protected long DecIndex(long aIndex, long aBy)
        {
            var index = (aIndex - aBy) % Queue.Length;
            return index < 0 ? index + Queue.Length : index;
        }

        protected long IncIndex(long aIndex, long aBy)
        {
            return (aIndex + aBy) % Queue.Length;
        }

        public T this[long aIndex]
        {
            get
            {
                return Queue[PhysicalIndex(aIndex)];
            }

            set
            {
                Queue[PhysicalIndex(aIndex)] = value;
            }
        }

        public int Count()
        {
            return (int)Interlocked.Read(ref InQueue);
        }

        public bool IsEmpty()
        {
            return Interlocked.Read(ref InQueue) == 0;
        }

        /// <summary>
        /// Marks the buffer empty without touching the slots.
        /// </summary>
        protected void SetEmpty()
        {
            lock (_mSynObj)
            {
                Interlocked.Exchange(ref InQueue, 0);
                Interlocked.Exchange(ref mLastPosition, TopPosition);
            }
        }

        public T Dequeue()
        {
            lock (_mSynObj)
            {
                if (IsEmpty())
                {
                    throw new InvalidOperationException("The queue is empty.");
                }

                var top = TopPosition;
                var item = Queue[top];
                OnBeforeDequeue(top);
                Queue[top] = default(T);
                Interlocked.Exchange(ref mTopPosition, IncIndex(top, 1));
                Interlocked.Decrement(ref InQueue);
                return item;
            }
        }

        public void Enqueue(T aItem)
        {
            Enqueue(ref aItem);
        }

        public void Enqueue(ref T aItem)
        {
            lock (_mSynObj)
            {
                MakeRoom();
                var last = LastPosition;
                Queue[last] = aItem;
                Interlocked.Exchange(ref mLastPosition, IncIndex(last, 1));
                Interlocked.Increment(ref InQueue);
            }
        }

        public void Insert(int aIndex, T aItem)
        {
            Insert(aIndex, ref aItem);
        }

        /// <summary>
        /// Inserts at logical position aIndex (0..Count), moving the later entries back by one.
        /// </summary>
        public void Insert(int aIndex, ref T aItem)
        {
            lock (_mSynObj)
            {
                if (aIndex < 0 || aIndex > Count())
                {
                    throw new ArgumentOutOfRangeException(nameof(aIndex));
                }

                if (MakeRoom() && aIndex > 0)
                {
                    aIndex--;
                }

                var count = Count();
                var last = LastPosition;
                for (long i = count; i > aIndex; i--)
                {
                    Queue[PhysicalIndex(i)] = Queue[PhysicalIndex(i - 1)];
                }

                Queue[PhysicalIndex(aIndex)] = aItem;
                Interlocked.Exchange(ref mLastPosition, IncIndex(last, 1));
                Interlocked.Increment(ref InQueue);
            }
        }

        /// <summary>
        /// Binary search over the entries, which must be sorted by aComparer.
        /// Returns the index found, or the bitwise complement of the index to insert at.
        /// </summary>
        public int BinarySearch(T aItem, IComparer<T> aComparer)
        {
            lock (_mSynObj)
            {
                int lo = 0;
                int hi = Count() - 1;
                while (lo <= hi)
                {
                    int mid = lo + ((hi - lo) >> 1);
                    int order = aComparer.Compare(this[mid], aItem);
                    if (order == 0)
                    {
                        return mid;
                    }

                    if (order < 0)
                    {
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid - 1;
                    }
                }

                return ~lo;
            }
        }

        public int IndexOf(T aItem, IComparer<T> aComparer)
        {
            lock (_mSynObj)
            {
                var count = Count();
                for (int i = 0; i < count; i++)
                {
                    if (aComparer.Compare(this[i], aItem) == 0)
                    {
                        return i;
                    }
                }

                return -1;
            }
        }

        public void Sort(IComparer<T> aComparer)
        {
            lock (_mSynObj)
            {
                var items = new T[Count()];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = this[i];
                }

                Array.Sort(items, aComparer);
                for (int i = 0; i < items.Length; i++)
                {
                    this[i] = items[i];
                }
            }
        }

        public virtual void Clear()
        {
            lock (_mSynObj)
            {
                Array.Clear(Queue, 0, Queue.Length);
                Interlocked.Exchange(ref InQueue, 0);
                Interlocked.Exchange(ref mTopPosition, 0);
                Interlocked.Exchange(ref mLastPosition, 0);
            }
        }

        /// <summary>
        /// Called with the physical index of the top entry just before it leaves the buffer.
        /// </summary>
        protected internal virtual void OnBeforeDequeue(long aPosition)
        {
        }

        public IEnumerator<T> GetEnumerator()
        {
            var count = Count();
            for (int i = 0; i < count && i < Count(); i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private long PhysicalIndex(long aIndex)
        {
            return IncIndex(TopPosition, aIndex);
        }

        /// <summary>
        /// Pushes the oldest entry out when the buffer is full. Returns true if it did.
        /// </summary>
        private bool MakeRoom()
        {
            if (Count() < Queue.Length - 1)
            {
                return false;
            }

            Dequeue();
            return true;
        }
    }
}
