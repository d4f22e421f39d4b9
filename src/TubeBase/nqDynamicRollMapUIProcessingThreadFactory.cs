/*
 * Holds two singleton thread factories: one for foreground, lowest-priority roll map UI threads
 * and one for background, lowest-priority snapshot recording threads.
 */
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TubeBase
{
    public sealed class nqDynamicRollMapUIProcessingThreadFactory : nqThreadFactory
    {
        public nqDynamicRollMapUIProcessingThreadFactory() {threadName = "Dynamic Roll Map UI handling thread"; threadPriority = ThreadPriority.Lowest; threadIsBackground = false; }

        public static readonly nqThreadFactory Instance = new nqDynamicRollMapUIProcessingThreadFactory();
    }

    public sealed class nqSnapshotRecordingThreadFactory : nqThreadFactory
    {
        /// <summary>
        /// Snapshot threads are background threads, so they do not keep the process alive, and a
        /// recording still running at exit is cut off.
        /// </summary>
        public nqSnapshotRecordingThreadFactory() { threadName = "Snapshot Recording thread"; threadPriority = ThreadPriority.Lowest; threadIsBackground = true; }

        public static readonly nqThreadFactory Instance = new nqSnapshotRecordingThreadFactory();
    }
}
