/*
 * Exercises a bounded ring buffer of characters and a priority subclass over long-backed items,
 * and defines that subclass's sorted insert with tolerance and its bulk removal by position. The
 * test methods build sorted contents and locate items with BinarySearch, which returns the bitwise
 * complement of the insertion point when an item is absent. They insert at that point, remove from
 * the queue, append out of order, prune near-duplicates and finally sort. Every subclass operation
 * holds the inherited _mSynObj lock while it reads or rewrites slots, InQueue and LastPosition.
 * OrderedInsertWithTolerance relies on the contents already being sorted, and appending with
 * Enqueue breaks that order until Sort runs.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System;
using System.Linq;
using TubeBase.LinqExtensions;

namespace TubeBase.SystemQueues
{
    /// <summary>
    /// Console demonstrations that print counts and positions after each step, for checking the
    /// buffer's behaviour by eye.
    /// </summary>
    public static class nqRingBufferTestCode
    {
        /// <summary>
        /// Runs the plain buffer through filling, draining, sorted lookups and positional inserts,
        /// with capacity 20.
        /// </summary>
        public static void Test()
        {
            nqRingBuffer<char> queue = new nqRingBuffer<char>(20);

            // Filling and then draining 16 items empties the queue again before the real data goes
            // in, so the later steps run on a buffer that has already been used rather than a
            // fresh one.
            Console.WriteLine("Now enqueue 16 elements");
            for (int i = 0; i < 16; i++)
            {
                queue.Enqueue(' ');
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            Console.WriteLine();
            Console.WriteLine("Now dequeue 16 elements");
            for (int i = 0; i < 16; i++)
            {
                queue.Dequeue();
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            Console.WriteLine();

            // Fifteen letters in ascending order with 'c' left out, so BinarySearch is valid on
            // them and 'c' has a gap to fill.
            foreach (var ch in "abdefghijklmnop".ToCharArray())
                queue.Enqueue(ch);

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            Console.WriteLine();
            foreach (var ch in queue)
            {
                // Each letter is present, so the search returns its zero-based position, 0 for 'a'
                // through 14 for 'p'.
                var index = queue.BinarySearch(ch, Comparer<char>.Default);
                Console.WriteLine(string.Format("Item {0} at position {1}", ch, index));
            }

            Console.WriteLine();

            {
                var newChar = 'c';
                // 'c' falls after 'a' and 'b', so the search returns ~2, which is -3, and the
                // complement below gives back 2.
                var index = queue.BinarySearch(newChar, Comparer<char>.Default);
                if (index <0)
                {
                    index = ~index;
                    Console.WriteLine(string.Format("Item {0} could  be inserted at position {1}", newChar, index));
                }

                Console.WriteLine();

                // If the search had found the item, index would still hold its own position and
                // the insert would add a second copy there.
                queue.Insert(index, newChar);

                Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
                foreach (var ch in queue)
                {
                    var i = queue.BinarySearch(ch, Comparer<char>.Default);
                    Console.WriteLine(string.Format("Item {0} at position {1}", ch, i));
                }

                Console.WriteLine();

                // After the insert 'c' sits at position 2, so this search succeeds and the message
                // prints.
                index = queue.BinarySearch(newChar, Comparer<char>.Default);
                if (index >=0)
                {
                    Console.WriteLine(string.Format("Item {0} is already found at position {1}", newChar, index));
                }

                Console.WriteLine();
            }

            // Five dequeues shrink the queue from 16 items to 11.
            Console.WriteLine("Now dequeue 5 elements");
            for (int i = 0; i < 5; i++)
            {
                queue.Dequeue();
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            foreach (var ch in queue)
            {
                var index = queue.BinarySearch(ch, Comparer<char>.Default);
                Console.WriteLine(string.Format("Item {0} at position {1}", ch, index));
            }

            Console.WriteLine();


            {
                var newChar = 'c';
                // Whether 'c' is found here depends on which five items the dequeues removed, so
                // both branches are written out.
                var index = queue.BinarySearch(newChar, Comparer<char>.Default);
                if (index <0)
                {
                    index = ~index;
                    Console.WriteLine(string.Format("Item {0} could be inserted at position {1}", newChar, index));
                    queue.Insert(index, newChar);

                    index = queue.BinarySearch(newChar, Comparer<char>.Default);
                    Console.WriteLine(string.Format("Item {0} is now at position {1}", newChar, index));
                }
                else
                {
                    Console.WriteLine(string.Format("Item {0} is already found at position {1}", newChar, index));
                }

                Console.WriteLine();
            }

            {
                var newChar = 'f';
                var index = queue.BinarySearch(newChar, Comparer<char>.Default);
                if (index <0)
                {
                    index = ~index;
                    Console.WriteLine(string.Format("Item {0} could be inserted at position {1}", newChar, index));
                    queue.Insert(index, newChar);

                    index = queue.BinarySearch(newChar, Comparer<char>.Default);
                    Console.WriteLine(string.Format("Item {0} is now at position {1}", newChar, index));
                }
                else
                {
                    Console.WriteLine(string.Format("Item {0} is already found at position {1}", newChar, index));
                }

                Console.WriteLine();
            }
            {
                Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
                foreach (var ch in queue)
                {
                    var index = queue.BinarySearch(ch, Comparer<char>.Default);
                    Console.WriteLine(string.Format("Item {0} at position {1}", ch, index));
                }

                Console.WriteLine();
            }
        }



        /// <summary>
        /// Wraps one long and answers every ordering, equality and tolerance question by comparing
        /// that long, so the queue can hold it as T with E = long.
        /// </summary>
        public struct LongValueAdapter : IComparer<LongValueAdapter>, IEqualityComparerWithTolerance<LongValueAdapter, long>, IEqualityComparer<LongValueAdapter>, IEquatableWithTolerance<LongValueAdapter, long>, IEquatable<LongValueAdapter>, IComparable<LongValueAdapter>, TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>
        {
            /// <summary>
            /// Left at its default of 0 when the struct is created with new LongValueAdapter().
            /// </summary>
            public long value;

            public override string ToString()
            {
                return $"Entry with value {value};";
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override bool Equals(object obj)
            {
                // Casts the argument without a type check, so only another LongValueAdapter is
                // meant to be passed.
                return (value == ((LongValueAdapter)obj).value);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override int GetHashCode()
            {
                return value.GetHashCode();
            }

            #region IComparer, IEqualityComparer and IEquatable

            /// <summary>
            /// Ignores this instance and compares the two arguments, so any instance can serve as
            /// the comparer.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            int IComparer<LongValueAdapter>.Compare(LongValueAdapter x, LongValueAdapter y)
            {
                return Comparer<long>.Default.Compare(x.value, y.value);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool IEqualityComparerWithTolerance<LongValueAdapter, long>.EqualsWithTolerance(LongValueAdapter x, LongValueAdapter y, long t)
            {
                // The test is strict: with t = 1 only equal values pass, since 1 < 1 is false, and
                // with t = 3 the values 17 and 19 pass because 2 < 3.
                return (Math.Abs(x.value - y.value) < t);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool IEquatableWithTolerance<LongValueAdapter, long>.EqualsWithTolerance(LongValueAdapter other, long t)
            {
                return Math.Abs(value - other.value) < t;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool IEquatable<LongValueAdapter>.Equals(LongValueAdapter other)
            {
                // Value equality agrees with GetHashCode above, which hashes the same long.
                return value == other.value;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool IEqualityComparer<LongValueAdapter>.Equals(LongValueAdapter x, LongValueAdapter y)
            {
                return (x.value == y.value);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            int IEqualityComparer<LongValueAdapter>.GetHashCode(LongValueAdapter obj)
            {
                return obj.value.GetHashCode();
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            int IComparable<LongValueAdapter>.CompareTo(LongValueAdapter other)
            {
                // Comparer<LongValueAdapter>.Default uses this IComparable implementation, so the
                // BinarySearch and Sort calls in the tests order items by value.
                return Comparer<long>.Default.Compare(value, other.value);
            }

            #endregion

            #region IComparableWithTolerance

            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.Value
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return value; }
            }

            /// <summary>
            /// Together with MaxValue this reports the full range of long as the bounds of Value.
            /// </summary>
            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.MinValue
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return long.MinValue; }
            }

            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.MaxValue
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return long.MaxValue; }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.IsGreaterThan(LongValueAdapter other)
            {
                return (value > other.value);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.IsLowerThan(LongValueAdapter other)
            {
                return (value < other.value);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.MinusToleranceIsGreaterThan(LongValueAdapter other, long t)
            {
                // Example: value 10, t 3, other 6 gives 7 > 6, true; with other 7 it gives 7 > 7,
                // false.
                return value - t > other.value;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.MinusToleranceIsLowerThan(LongValueAdapter other, long t)
            {
                return value - t < other.value;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.PlusToleranceIsGreaterThan(LongValueAdapter other, long t)
            {
                // Example: value 10, t 3, other 12 gives 13 > 12, true.
                return value + t > other.value;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.PlusToleranceIsLowerThan(LongValueAdapter other, long t)
            {
                return value + t < other.value;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.Min(long other)
            {
                // Compares this item's own value with the argument, not two arguments.
                return value < other ? value : other;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.Max(long other)
            {
                return value > other ? value : other;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.Median(long one, long other)
            {
                // Halves the difference and adds it to one, so the result rounds toward one:
                // Median(3, 8) is 3 + 5 / 2 = 5, while Median(8, 3) is 8 + (-5) / 2 = 6.
                return one + (other - one) / 2;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            long TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.AbsDiff(long one, long other)
            {
                // Unsigned distance, so AbsDiff(3, 8) and AbsDiff(8, 3) are both 5.
                return Math.Abs(one - other);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            bool TubeBase.LinqExtensions.IComparableWithTolerance<LongValueAdapter, long>.IsLowerThan(long one, long other)
            {
                return one < other;
            }
            #endregion
        }


        /// <summary>
        /// Runs the priority buffer through sorted inserts, tolerance-checked inserts, unordered
        /// appends, pruning by tolerance and a final sort, with capacity 20.
        /// </summary>
        public static void TestWithPriority()
        {
            nqRingBufferWithPriority<LongValueAdapter, long> queue = new nqRingBufferWithPriority<LongValueAdapter, long>(20);


            Console.WriteLine("Now enqueue 16 elements");
            for (int i = 0; i < 16; i++)
            {
                // These placeholder items all hold value 0 and are drained again below.
                queue.Enqueue(new LongValueAdapter ());
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            Console.WriteLine();
            Console.WriteLine("Now dequeue 16 elements");
            for (int i = 0; i < 16; i++)
            {
                queue.Dequeue();
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            Console.WriteLine();


            // Seven values in ascending order, so BinarySearch works on the queue until the
            // unordered appends further down.
            foreach (var item in new LongValueAdapter[] { new LongValueAdapter { value = 1 }, new LongValueAdapter { value = 5 }, new LongValueAdapter { value = 7 }, new LongValueAdapter { value = 12 }, new LongValueAdapter { value = 14 }, new LongValueAdapter { value = 17 }, new LongValueAdapter { value = 22 }, })
            {
                queue.Enqueue(item);
            }


            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            Console.WriteLine();

            foreach (var item in queue)
            {
                var index = queue.BinarySearch(item, Comparer<LongValueAdapter>.Default);
                Console.WriteLine(string.Format("Item {0} at position {1}", item, index));
            }

            Console.WriteLine();

            {
                LongValueAdapter newItem = new LongValueAdapter { value = 9 };
                // 9 belongs after 1, 5 and 7, so the search returns ~3 and the item goes in at
                // position 3.
                var index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                if (index < 0)
                {
                    index = ~index;
                    Console.WriteLine(string.Format("Item {0} could  be inserted at position {1}", newItem, index));
                }
                Console.WriteLine();
                queue.Insert(index, newItem);
            }
            {
                LongValueAdapter newItem = new LongValueAdapter { value = 10 };
                // With 9 already inserted, 10 belongs after it, so its insertion point is 4, and
                // the queue now holds nine items.
                var index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                if (index < 0)
                {
                    index = ~index;
                    Console.WriteLine(string.Format("Item {0} could  be inserted at position {1}", newItem, index));
                }
                Console.WriteLine();
                queue.Insert(index, newItem);
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            foreach (var item in queue)
            {
                var index = queue.BinarySearch(item, Comparer<LongValueAdapter>.Default);
                Console.WriteLine(string.Format("Item {0} at position {1}", item, index));
            }
            Console.WriteLine();

            {
                LongValueAdapter newItem = new LongValueAdapter { value = 9 };
                // 9 was inserted above, so this search finds it at position 3.
                var index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                if (index >= 0)
                {
                    Console.WriteLine(string.Format("Item {0} is already found at position {1}", newItem, index));
                }
            }

            Console.WriteLine();


            // Two dequeues bring the nine items down to seven.
            Console.WriteLine("Now dequeue 2 elements");
            for (int i = 0; i < 2; i++)
            {
                queue.Dequeue();
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));

            foreach (var item in queue)
            {
                var index = queue.BinarySearch(item, Comparer<LongValueAdapter>.Default);
                Console.WriteLine(string.Format("Item {0} at position {1}", item, index));
            }

            Console.WriteLine();

            {
                LongValueAdapter newItem = new LongValueAdapter { value = 15 };
                // Searched before the insert only to print the insertion point ~index;
                // OrderedInsertWithTolerance runs its own search.
                var index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                // With tolerance 1 only a neighbour exactly equal to 15 blocks the insert; a
                // neighbour 14 gives 1 < 1, false.
                if (queue.OrderedInsertWithTolerance(ref newItem, 1))
                {
                    Console.WriteLine(string.Format("Item {0} could be inserted at position {1}", newItem, ~index));

                    index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                    Console.WriteLine(string.Format("Item {0} is now at position {1}", newItem, index));

                    Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
                    foreach (var item in queue)
                    {
                        var i = queue.BinarySearch(item, Comparer<LongValueAdapter>.Default);
                        Console.WriteLine(string.Format("Item {0} at position {1}", item, i));
                    }
                }
                else
                {
                    // ~index is the insertion point from the earlier search; it turns negative if
                    // the search had found an exact match.
                    Console.WriteLine(string.Format("Item {0} is already found at position {1}", newItem, ~index));
                }

                Console.WriteLine();
            }

            {
                LongValueAdapter newItem = new LongValueAdapter { value = 19 };
                var index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                // With tolerance 3 a neighbour such as 17 gives 2 < 3 and blocks the insert, while
                // 22 gives 3 < 3, false.
                if (queue.OrderedInsertWithTolerance(ref newItem, 3))
                {
                    Console.WriteLine(string.Format("Item {0} could be inserted at position {1}", newItem, ~index));

                    index = queue.BinarySearch(newItem, Comparer<LongValueAdapter>.Default);
                    Console.WriteLine(string.Format("Item {0} is now at position {1}", newItem, index));

                    Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
                    foreach (var item in queue)
                    {
                        var i = queue.BinarySearch(item, Comparer<LongValueAdapter>.Default);
                        Console.WriteLine(string.Format("Item {0} at position {1}", item, i));
                    }
                }
                else
                {
                    Console.WriteLine(string.Format("Item {0} is already found at position {1}", newItem, ~index));
                }

                Console.WriteLine();
            }

            // Enqueue appends at the end without looking at order, so after these nine the
            // contents are no longer sorted.
            Console.WriteLine("Append (Enqueue) values 100, 5, 99, 102, 116, 3, 115, 0, 113 at the end");
            {
                var item = new LongValueAdapter{value = 100 };
                // This is the overload that takes the item by reference.
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 5 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 99 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 102 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 116 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 3 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 115 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 0 };
                queue.Enqueue(ref item);
            }
            {
                var item = new LongValueAdapter { value = 113 };
                queue.Enqueue(ref item);
            }

            Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
            foreach (var item in queue)
            {
                // IndexOf is used here because BinarySearch gives no reliable answer on the
                // unsorted contents.
                var index = queue.IndexOf(item, Comparer<LongValueAdapter>.Default);
                Console.WriteLine(string.Format("Item {0} at position {1}", item, index));
            }

            Console.WriteLine("Get removable indicies with tolerance of 2.");

            // The positions to drop come from grouping items whose values lie within 2 of each
            // other; nqLinqEx decides which member of each group stays.
            var indicies = queue.GetRemovableIndicies(2);

            {

                Console.WriteLine(string.Format("Removable index list has {0} items.", indicies.Count()));
                foreach (var item in indicies)
                {
                    Console.WriteLine(string.Format("Removable index  {0}", item));
                }

            }
            Console.WriteLine("Now remove with index list.");

            // RemoveIndicies sorts this list in place and takes matched entries out of it, so
            // indicies is emptied of them once the call returns.
            queue.RemoveIndicies(indicies);

            {
                Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
                foreach (var item in queue)

                {
                    var index = queue.IndexOf(item, Comparer<LongValueAdapter>.Default);
                    Console.WriteLine(string.Format("Item {0} at position {1}", item, index));
                }
            }


            Console.WriteLine("Now sort.");
            // Restores ascending order, after which BinarySearch gives valid positions again.
            queue.Sort(Comparer<LongValueAdapter>.Default);

            {
                Console.WriteLine(string.Format("Queue has {0} items.", queue.Count()));
                foreach (var item in queue)
                {
                    var index = queue.BinarySearch(item, Comparer<LongValueAdapter>.Default);
                    Console.WriteLine(string.Format("Item {0} at position {1}", item, index));
                }

                Console.WriteLine();
            }

        }
    }

    /// <summary>
    /// Adds tolerance-aware sorted insertion and removal by position on top of nqRingBuffer; T
    /// supplies the comparisons and E is the type of the tolerance.
    /// </summary>
    public class nqRingBufferWithPriority<T, E> : nqRingBuffer<T> where T : struct, IEqualityComparerWithTolerance<T, E>, IEquatableWithTolerance<T, E>, TubeBase.LinqExtensions.IComparableWithTolerance<T, E>
    {
        /// <summary>
        /// aMaxQueueSize goes unchanged to the base buffer.
        /// </summary>
        public nqRingBufferWithPriority(int aMaxQueueSize) : base(aMaxQueueSize)
        {
        }
        /// <summary>
        /// Inserts item at its sorted position unless it is already present or lies within epsilon
        /// of a neighbour, and returns whether it was inserted; the contents must already be
        /// sorted.
        /// </summary>
        public bool OrderedInsertWithTolerance(ref T item, E epsilon)
        {
            // C# lock is reentrant, so the same thread can take _mSynObj again in nested calls
            // here without blocking, and the search and the insert see the same contents.
            lock (_mSynObj)
            {
                var index = BinarySearch(item, Comparer<T>.Default);

                // An exact match counts as a duplicate and is rejected without further checks.
                if (index >= 0)
                {
                    return false;
                }

                // The complement turns the negative search result back into the insertion point,
                // between 0 and Count().
                index = ~index;
                var count = Count();
                // In sorted contents the nearest values are the item just above the insertion
                // point and the one just below it, so only these two are tested; && binds tighter
                // than ||, and each bounds check guards its own lookup.
                if (index < count && this[index].EqualsWithTolerance(item, epsilon) || index > 0 && this[index - 1].EqualsWithTolerance(item, epsilon))
                {
                    return false;
                }

                // Inserted at the position that keeps the contents sorted.
                Insert(index, ref item);
                return true;
            }
        }
        /// <summary>
        /// Removes items whose values fall within tolerance of others, keeping those that nqLinqEx
        /// does not mark as removable.
        /// </summary>
        public void DistinctWithTolerance(E tolerance)
        {
            lock (_mSynObj)
            {
                // Computing and applying the positions under one lock stops other threads from
                // shifting items between the two steps.
                var indicies = GetRemovableIndicies(tolerance);
                RemoveIndicies(indicies);
            }
        }
        /// <summary>
        /// Returns positions, counted from the front of the queue, of items that nqLinqEx marks as
        /// removable after grouping them by tolerance.
        /// </summary>
        public List<int> GetRemovableIndicies(E tolerance)
        {
            lock (_mSynObj)
            {
                // The identity selector groups the items by their own value.
                return nqLinqEx.GetRemovableIndicies(nqLinqEx.IdxGroupWithTolerance<T, T, E>(this, tolerance, (x) => { return x; }), this);
            }
        }
        /// <summary>
        /// Removes the items at the listed positions by moving kept items down over the gaps, then
        /// pulls LastPosition back by the number removed.
        /// </summary>
        public virtual void RemoveIndicies(List<int> indicies)
        {
            lock (_mSynObj)
            {
                // idxRead visits every position in turn, while idxWrite advances only for kept
                // items, so it is always at or behind idxRead.
                var idxFrom = 0L;
                // Count() is read once, so the loop covers the contents as they stood at entry.
                var idxTo = Count() - 1;
                var idxRead = 0L;
                var idxWrite = 0L;

                // The scan only ever checks the front of the list, so it must be ascending; an
                // entry below the current position is never matched again, so entries are expected
                // to be distinct and between 0 and Count()-1.
                indicies.Sort();

                for (long idx = idxFrom; idx <= idxTo; idx++)
                {
                    // A match drops the item by advancing only the read position and consumes that
                    // list entry.
                    if (indicies.Count() > 0 && idx == indicies[0])
                    {
                        idxRead++;
                        indicies.RemoveAt(0);

                        // Each removed item lowers the queued count by one.
                        Interlocked.Decrement(ref InQueue);
                    }
                    else
                    {
                        // The copy is skipped until the first removal, because until then each
                        // item is already in its own slot.
                        if (idxRead != idxWrite)
                        {
                            this[idxWrite] = this[idxRead];
                        }
                        idxRead++;
                        idxWrite++;
                    }
                }
                // Example: contents 7, 9, 10, 12 with list [1, 2] keep 7, skip 9 and 10, and copy
                // 12 into position 1, ending with idxRead 4 and idxWrite 2, so LastPosition moves
                // back by 2 and 7, 12 remain.
                LastPosition = DecIndex(LastPosition, idxRead - idxWrite);
            }

        }


        /// <summary>
        /// Collects, in ascending order, the positions of items for which condition returns true,
        /// counted in the order the queue enumerates them.
        /// </summary>
        protected List<int> GetRemovableIndicies(Func<T, bool> condition)
        {
            lock (_mSynObj)
            {
                var list = new List<int>();

                var j = -1;
                foreach (var item in this)
                {
                    // j starts at -1 so that the first item gets position 0.
                    j++;
                    if (condition(item))
                    {
                        list.Add(j);
                    }
                }
                return list;
            }
        }
        /// <summary>
        /// Finds and removes the matching items in one locked step, so the positions cannot go
        /// stale between the two calls.
        /// </summary>
        protected virtual void RemoveEntries(Func<T, bool> condition)
        {
            lock (_mSynObj)
            {
                RemoveIndicies(GetRemovableIndicies(condition));
            }
        }
    }
}
