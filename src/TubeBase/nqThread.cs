/*
 * Creates named threads from per-purpose factories and tracks how many are running. A concrete
 * factory sets the name, priority and background flag in its constructor. CreateThread then gives
 * each thread a fresh sequence number, taken under the factory lock, together with a UI
 * synchronization context. Each thread runs its body and then its optional stop callback. The
 * factory's running count stays raised for the whole run and drops even when the body throws.
 */
using System.Threading;
using System.Windows.Threading;
using AuxiliaryFunctions;

namespace TubeBase
{
    public delegate void nqThreadBody(int aUniqueSequenceID);
    public delegate void nqThreadStop(int aUniqueSequenceID);

    public abstract class nqThreadFactory
    {
        /// <summary>
        /// Holds the last ID handed out, so the first thread gets 1.
        /// </summary>
        protected int threadID;
        protected string threadName;
        protected ThreadPriority threadPriority;
        protected bool threadIsBackground;
        public int runningThreadsCount;

        /// <summary>
        /// Captures the caller's SynchronizationContext.Current, which is null on threads that have
        /// none set.
        /// </summary>
        public nqThread CreateThread(nqThreadBody body) { return CreateThread(SynchronizationContext.Current, body); }
        public nqThread CreateThread(nqThreadBody body, nqThreadStop stop) { return CreateThread(SynchronizationContext.Current, body, stop); }
        public nqThread CreateThread(SynchronizationContext aUI, nqThreadBody body)
        {
            nqThread thread;
            lock (locker)
            {
                ++threadID;
                thread = new nqThread(this, aUI, threadID, body) { Name = threadName, Priority = threadPriority, IsBackground = threadIsBackground };
            }
            return thread;
        }
        public nqThread CreateThread(SynchronizationContext aUI, nqThreadBody body, nqThreadStop stop)
        {
            nqThread thread;
            lock (locker)
            {
                ++threadID;
                thread = new nqThread(this, aUI, threadID, body, stop) { Name = threadName, Priority = threadPriority, IsBackground = threadIsBackground };
            }
            return thread;
        }

        /// <summary>
        /// Equals the ID the next CreateThread call on this factory will assign, if no other call
        /// comes first.
        /// </summary>
        public int NextThreadId { get { return threadID + 1; } }
        private object locker = new object();

        protected internal void IncrementRunningThreadCount() { lock (locker) { ++runningThreadsCount; } }
        protected internal void DecrementRunningThreadCount() { lock (locker) { --runningThreadsCount; } }
        public int RunningThreadsCount { get { return runningThreadsCount; } }
    }

    public abstract class nqBaseThread
    {
        protected Thread _thread;
        protected nqThreadFactory _threadFactory;
        private ThreadStart _threadBody;
        private ThreadStart _threadStop;

        protected nqBaseThread(nqThreadFactory threadFactory, ThreadStart threadBody, ThreadStart threadStop)
        {
            _threadFactory = threadFactory;
            _threadBody = threadBody;
            _threadStop = threadStop;

            _thread = new Thread(BaseThreadBody);
        }

        protected void BaseThreadBody()
        {
            // The count goes up on the new thread itself, so it is unchanged between Start and the
            // moment the thread begins running.
            _threadFactory.IncrementRunningThreadCount();
            try
            {
                _threadBody();
                // The stop callback runs only when the body returns normally. An exception skips
                // it but still reaches the finally block.
                if (_threadStop != null)
                {
                    _threadStop();
                }
            }
            finally
            {
                _threadFactory.DecrementRunningThreadCount();
            }
        }

        public void Start() { _thread.Start(); }
        public void Join() { _thread.Join(); }
        public bool IsAlive { get { return _thread.IsAlive; } }
        public string Name { get { return _thread.Name; } set { _thread.Name = value; } }
        public ThreadPriority Priority { get { return _thread.Priority; } set { _thread.Priority = value; } }
        public bool IsBackground { get { return _thread.IsBackground; } set { _thread.IsBackground = value; } }
    }

    public partial class nqThread : nqBaseThread
    {
        public readonly int uniqueSequencyID;

        /// <summary>
        /// Returns false for a null reference. Otherwise it passes the inner Thread and the timeout
        /// to Termination.TerminateThread and clears the caller's reference, whatever that call
        /// returns.
        /// </summary>
        public static bool TerminateThread(ref nqThread thread, int timeout)
        {
            bool terminated = false;
            if (thread != null)
            {
                terminated = AuxiliaryFunctions.Termination.TerminateThread(ref thread._thread, timeout);
                thread = null;
            }
            return terminated;
        }
    }
}
