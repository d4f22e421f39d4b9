/*
 * Supplies the single factory for foreground, highest-priority data processing threads. The
 * private constructor makes Instance the only one.
 */
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TubeBase
{
    public sealed class nqDataProcessingThreadFactory : nqThreadFactory
    {
        private nqDataProcessingThreadFactory() { threadName = "Data processing thread"; threadPriority = ThreadPriority.Highest; threadIsBackground = false; }
        public static readonly nqThreadFactory Instance = new nqDataProcessingThreadFactory();
    }
}
