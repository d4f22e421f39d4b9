/*
 * Exercises the signal queue and the error queue without hardware. NewQueue builds a queue whose
 * set and reset callbacks only count their calls, then inserts the given entries. Each test feeds
 * camera lines to Process and checks the counts, the events and whether the queue is empty. The
 * counters use Interlocked and Volatile because one test waits for a reset that arrives after
 * Process has returned. The constructor installs user settings with a single DEFAULT illumination
 * entry, and the error queue test reads its stripe and repeat heights.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TubeBase.SystemQueues;
using Xunit;

namespace TubeBase.Tests
{
    public class SignalQueueTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so both counters start at zero in every
        /// test.
        /// </summary>
        private int mSets;
        private int mResets;

        public SignalQueueTests()
        {
            GD.Settings = CoreTests.NewUserSettings(new nqIlluminationSettings { { "DEFAULT", new nqIlluminationSetting() } });
        }

        private nqSignalQueue NewQueue(params nqSignalEntry[] entries)
        {
            var queue = new nqSignalQueue(r => { Interlocked.Increment(ref mSets); return true; }, r => { Interlocked.Increment(ref mResets); return true; });
            for (int i = 0; i < entries.Length; i++)
            {
                // Entries are passed by ref, so each array element is handed over in place.
                queue.OrderedInsertWithTolerance(ref entries[i], 1);
            }

            return queue;
        }

        [Fact]
        public void SignalSetsTheOutputOncePastItsPositionAndResetsAfterTheDuration()
        {
            var queue = NewQueue(new nqSignalEntry { SignalPosition = 1000 });
            var reached = new List<long>();
            queue.EvtReachedSignal += (signal, cameraPosition, position) => reached.Add(signal.SignalPosition);

            // Nothing happens at 900 or at 1000; the signal fires only once the camera line is
            // past its position, here at 1001.
            Assert.False(queue.Process(out var isSet, 900, 2, true));
            Assert.False(queue.Process(out isSet, 1000, 2, true));
            Assert.Equal(0, mSets);

            Assert.True(queue.Process(out isSet, 1001, 2, true));
            Assert.True(isSet);
            Assert.Equal(1, mSets);
            Assert.Equal(new long[] { 1000 }, reached);
            // The reached entry leaves the queue at once, but the output stays set: with duration
            // 2 it is not reset at 1100 and is reset at 1200.
            Assert.True(queue.IsEmpty());

            Assert.False(queue.Process(out isSet, 1100, 2, true));
            Assert.Equal(0, mResets);
            Assert.True(queue.Process(out isSet, 1200, 2, true));
            Assert.Equal(1, mResets);
        }

        [Fact]
        public void DisabledSignalsDoNotSetTheOutputAndTheDurationTimerResetsIt()
        {
            var queue = NewQueue(new nqSignalEntry { SignalPosition = 100 }, new nqSignalEntry { SignalPosition = 50 });
            queue.SignalDurationTime_ms = 20;

            queue.Process(out var isSet, 60, 1, false);
            Assert.False(isSet);
            Assert.Equal(0, mSets);
            Assert.Equal(1, queue.Count());

            // The 20 ms duration lets the reset arrive without another Process call; the wait is
            // capped at 2 seconds.
            SpinWait.SpinUntil(() => Volatile.Read(ref mResets) > 0, 2000);
            Assert.Equal(1, mResets);
        }

        [Fact]
        public void SkippedWorkflowSignalIsDroppedWithoutSettingTheOutput()
        {
            var queue = NewQueue(new nqSignalEntry { SignalPosition = 500, RepeatID = 7, IsSkipable = true, SignalSource = EntrySource.Workflow });

            Assert.False(queue.SkipWorkflowSignal(6));
            Assert.True(queue.SkipWorkflowSignal(7));
            Assert.False(queue.Process(out var isSet, 501, 2, true));
            Assert.Equal(0, mSets);
            Assert.True(queue.IsEmpty());
        }

        [Fact]
        public void ErrorQueueKeepsItsSizePurgesDistantEntriesAndEnumeratesFromTheTop()
        {
            // The maximum distance is 2^20 lines with room for 4 entries, so inserting five
            // positions drops the oldest one, 100.
            var maxDistance = 1 << 20;
            var queue = new nqErrorQueue(maxDistance, 4);
            foreach (var position in new long[] { 100, 200, 300, 400, 500 })
            {
                queue.InsertSignal(0, position, 0, 0, position, 0, 0, 1.0);
            }

            var positions = queue.Cast<nqErrorQueue.nqErrorEntry>().Select(e => e.value).ToArray();
            Assert.Equal(new long[] { 200, 300, 400, 500 }, positions);

            // entries at or before this line are purged
            var purgeLine = 300;
            // The argument is built from purgeLine and the current settings so that, as the
            // comment above says, 200 and 300 go and 400 and 500 stay.
            queue.EnsureMaxDistance(purgeLine - GD.Settings.CameraStripeHeight_lines + maxDistance - 4 * GD.Settings.CameraRepeatHeightCorrected_lines);
            Assert.Equal(2, queue.Count());

            var enumerator = ((System.Collections.IEnumerable)queue).GetEnumerator();
            enumerator.MoveNext();
            enumerator.MoveNext();
            // Reset returns to the top, so after two moves the first MoveNext again yields the
            // oldest remaining entry, 400.
            enumerator.Reset();
            Assert.True(enumerator.MoveNext());
            Assert.Equal(400, ((nqErrorQueue.nqErrorEntry)enumerator.Current).value);

            // dequeuing an emptied queue leaves its top where the next entry goes
            queue.Dequeue();
            queue.Dequeue();
            queue.Dequeue();
            // Three dequeues are made on two entries, and the test expects the next insert to be
            // the only entry listed.
            queue.InsertSignal(0, 600, 0, 0, 600, 0, 0, 1.0);
            Assert.Equal(new long[] { 600 }, queue.Cast<nqErrorQueue.nqErrorEntry>().Select(e => e.value).ToArray());
        }
    }
}
