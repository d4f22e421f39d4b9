/*
 * Exercises the ring buffer with priority and the tolerance queues through their public calls,
 * using entries that each carry one long value. Each test builds its own queue, so no state is
 * shared between tests. The two helpers build an entry and read a queue's values in enumeration
 * order, and the assertions compare against that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TubeBase.SystemQueues;
using Xunit;
using Entry = TubeBase.SystemQueues.nqRingBufferTestCode.LongValueAdapter;

namespace TubeBase.Tests
{
    public class QueueTests
    {
        private static Entry E(long value)
        {
            return new Entry { value = value };
        }

        /// <summary>
        /// Reads values in the buffer's own enumeration order. The tests show this is insertion
        /// order after Enqueue and sorted order after ordered inserts.
        /// </summary>
        private static long[] Values(IEnumerable<Entry> queue)
        {
            return queue.Select(e => e.value).ToArray();
        }

        [Fact]
        public void SortedRingBufferInsertsInOrderAndRefusesEntriesWithinTolerance()
        {
            var queue = new nqRingBufferWithPriority<Entry, long>(16);
            foreach (var v in new long[] { 30, 10, 50, 20, 40 })
            {
                var e = E(v);
                Assert.True(queue.OrderedInsertWithTolerance(ref e, 3));
            }

            var near = E(22);
            var same = E(30);
            var apart = E(25);
            // 22 lies 2 from the stored 20, and 30 equals a stored value; both are within the
            // tolerance of 3, so both are refused. 25 is 5 from each neighbour and goes in between
            // them.
            Assert.False(queue.OrderedInsertWithTolerance(ref near, 3));
            Assert.False(queue.OrderedInsertWithTolerance(ref same, 3));
            Assert.True(queue.OrderedInsertWithTolerance(ref apart, 3));
            Assert.Equal(new long[] { 10, 20, 25, 30, 40, 50 }, Values(queue));
            Assert.Equal(10, queue.Dequeue().value);
            // After the dequeue the buffer holds 20, 25, 30, 40, 50, so 27 would go at index 2. A
            // miss is reported as the bitwise complement of that index, ~2 = -3.
            Assert.Equal(~2, queue.BinarySearch(E(27), Comparer<Entry>.Default));
        }

        [Fact]
        public void FullRingBufferPushesOutTheOldestEntryAndWrapsAround()
        {
            var queue = new nqRingBufferWithPriority<Entry, long>(5);
            for (long v = 1; v <= 11; v++)
            {
                queue.Enqueue(E(v * 10));
            }

            // Capacity 5 holds only 4 entries here. Eleven enqueues of 10 to 110 leave the newest
            // four, with the oldest pushed out each time.
            Assert.Equal(4, queue.Count());
            Assert.Equal(new long[] { 80, 90, 100, 110 }, Values(queue));

            var e = E(95);
            // Inserting 95 into the full buffer also pushes out the oldest value, 80, and the new
            // value takes its sorted place.
            Assert.True(queue.OrderedInsertWithTolerance(ref e, 1));
            Assert.Equal(new long[] { 90, 95, 100, 110 }, Values(queue));
        }

        [Fact]
        public void DistinctWithToleranceKeepsTheFirstOfNearEntries()
        {
            var queue = new nqRingBufferWithPriority<Entry, long>(16);
            foreach (var v in new long[] { 100, 5, 99, 102, 116, 3, 0 })
            {
                queue.Enqueue(E(v));
            }

            // 99 and 102 lie within 3 of the earlier 100, and 3 lies within 3 of the earlier 5, so
            // those go. 116 and 0 stay, 0 being 5 away from the kept 5.
            queue.DistinctWithTolerance(3);
            Assert.Equal(new long[] { 100, 5, 116, 0 }, Values(queue));

            // Sort uses the entries' own comparison, the same one the binary search above relies
            // on.
            queue.Sort(Comparer<Entry>.Default);
            Assert.Equal(new long[] { 0, 5, 100, 116 }, Values(queue));
            queue.Clear();
            Assert.True(queue.IsEmpty());
            // An empty buffer refuses Dequeue with InvalidOperationException rather than returning
            // a default entry.
            Assert.Throws<InvalidOperationException>(() => queue.Dequeue());
        }

        [Fact]
        public void IntAndDoubleToleranceQueuesRejectOutliersAndAverageTheAcceptedValues()
        {
            var intQueue = new nqToleranceIntQueue(5, 100, 80, 120, 2, 10.0);
            var doubleQueue = new nqToleranceDoubleQueue(5, 100, 80, 120, 2, 10.0);
            // The same pushes run against both queues, so both must follow the acceptance rules
            // checked here.
            foreach (var push in new Func<int, bool>[] { v => intQueue.Push(v), v => doubleQueue.Push(v) })
            {
                // start window: [80, 120]
                Assert.False(push(130));
                Assert.True(push(90));
                Assert.True(push(110));
                // then the average (110) +- 10 %
                Assert.False(push(130));
                Assert.True(push(100));
                Assert.True(push(101));
            }

            // The int queue keeps the exact average internally but reports it as a whole number,
            // 101 for an internal 100.5. The double queue reports 100.5 unchanged.
            Assert.Equal(100.5, intQueue.InternalAverageValue);
            Assert.Equal(101, intQueue.AverageValue);
            Assert.Equal(100.5, doubleQueue.AverageValue);
        }

        [Fact]
        public void WeightedDoubleToleranceQueueAcceptsLightOutliersAndReportsLargeAverageChanges()
        {
            var queue = new nqToleranceWeightedDoubleQueue(5, 10.0, 8.0, 12.0, 1, 5.0);
            var changes = new List<Tuple<double, double>>();
            queue.EvtAverageValueChanged += (o, n) => changes.Add(Tuple.Create(o, n));

            Assert.True(queue.Push(9.0, 1.0));
            Assert.True(queue.Push(9.2, 1.0));
            // 11.0 at weight 1 is refused, while the further 12.0 at weight 0.1 is accepted below,
            // so a low weight widens what the queue takes. 13.0 lies outside even that.
            Assert.False(queue.Push(11.0, 1.0));
            Assert.False(queue.Probe(13.0, 0.1));                   // a probe answers as the push does
            Assert.False(queue.Push(13.0, 0.1));
            Assert.True(queue.Push(12.0, 0.1));

            // With the first accepted value skipped, 9.2 and 12.0 remain. Their plain mean is
            // 10.6, and the mean of their weights 1 and 0.1 is 0.55.
            Assert.Equal(10.6, queue.AverageValue, 9);
            Assert.Equal(0.55, queue.AverageWeight, 9);             // the weight of the skipped first value is skipped too
            // Two change events are raised. The first has no old average yet and carries NaN; the
            // second reports the jump from 9.2 to 10.6.
            Assert.Equal(2, changes.Count);
            Assert.True(double.IsNaN(changes[0].Item1));
            Assert.Equal(9.2, changes[1].Item1, 9);
            Assert.Equal(10.6, changes[1].Item2, 9);
        }
    }
}
