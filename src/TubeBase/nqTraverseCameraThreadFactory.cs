/*
 * Supplies a singleton factory for background traversing camera threads. Priority is never
 * assigned, so the field's default 0 makes them ThreadPriority.Lowest.
 */
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TubeBase
{
    public sealed class nqTraverseCameraThreadFactory : nqThreadFactory
    {
        public nqTraverseCameraThreadFactory() { threadName = "Traversing Camera Thread"; threadIsBackground = true; }

        public static readonly nqThreadFactory Instance = new nqTraverseCameraThreadFactory();
    }
}
