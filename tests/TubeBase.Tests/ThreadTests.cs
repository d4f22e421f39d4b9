/*
 * Checks the thread factories. Each factory numbers its threads from its own counter, names and
 * configures them, and runs a body and then a stop callback with the thread's sequence id. It also
 * counts the threads still running and keeps the creator's synchronisation context. The last test
 * covers forcing the end of a thread that never finishes.
 */
using System.Threading;
using Xunit;

namespace TubeBase.Tests
{
    public class ThreadTests
    {
        [Fact]
        public void FactoryThreadRunsBodyThenStopWithItsSequenceIdAndIsCountedWhileRunning()
        {
            var factory = nqStripeCameraThreadFactory.Instance;
            // Read before CreateThread, so the new thread must receive exactly this id.
            int expectedId = factory.NextThreadId;
            int bodyId = 0, stopId = 0, runningInBody = 0;
            string nameInBody = null;
            using (var release = new ManualResetEventSlim())
            {
                nqThread thread = factory.CreateThread(
                    id => { bodyId = id; nameInBody = Thread.CurrentThread.Name; runningInBody = factory.RunningThreadsCount; release.Wait(); },
                    id => stopId = id);

                Assert.Equal(expectedId, thread.uniqueSequencyID);
                Assert.Equal("uEye Camera Thread", thread.Name);
                Assert.Equal(ThreadPriority.Highest, thread.Priority);
                Assert.True(thread.IsBackground);

                thread.Start();
                release.Set();
                thread.Join();
            }

            Assert.Equal(expectedId, bodyId);
            Assert.Equal(expectedId, stopId);
            Assert.Equal("uEye Camera Thread", nameInBody);
            // One thread inside the body and none after Join, so the count drops before Join
            // returns.
            Assert.Equal(1, runningInBody);
            Assert.Equal(0, factory.RunningThreadsCount);
        }

        [Fact]
        public void EachFactoryNumbersItsThreadsInSequence()
        {
            nqThread first = nqDataProcessingThreadFactory.Instance.CreateThread(id => { });
            nqThread second = nqDataProcessingThreadFactory.Instance.CreateThread(id => { });
            nqThread other = nqTraverseCameraThreadFactory.Instance.CreateThread(id => { });

            // Consecutive calls on one factory get consecutive ids, and NextThreadId is already
            // one past the id just handed out.
            Assert.Equal(first.uniqueSequencyID + 1, second.uniqueSequencyID);
            Assert.Equal(nqTraverseCameraThreadFactory.Instance.NextThreadId - 1, other.uniqueSequencyID);
            // Each factory gives its threads its own name.
            Assert.Equal("QLink Roll Map UI handling thread", nqQLinkRollMapUIProcessingThreadFactory.Instance.CreateThread(id => { }).Name);
        }

        [Fact]
        public void ThreadBodyRunsUnderTheCreatorsSynchronizationContext()
        {
            var context = new SynchronizationContext();
            SynchronizationContext seen = null;
            // The overload taking a context hands it to the body's thread; a plain
            // SynchronizationContext is enough to compare by reference.
            nqThread thread = nqSnapshotRecordingThreadFactory.Instance.CreateThread(context, id => seen = SynchronizationContext.Current);
            thread.Start();
            thread.Join();

            Assert.Same(context, seen);
        }

        [Fact]
        public void TerminateThreadEndsAThreadThatDoesNotStopInTime()
        {
            using (var never = new ManualResetEventSlim())
            {
                nqThread thread = nqTraverseCameraThreadFactory.Instance.CreateThread(id => never.Wait());
                thread.Start();

                // The body waits on an event that is never set, so the 50 ms limit runs out;
                // TerminateThread returns false and clears the reference passed by ref.
                Assert.False(nqThread.TerminateThread(ref thread, 50));
                Assert.Null(thread);
            }
        }
    }
}
