/*
 * Supplies the single factory for highest-priority background threads named for the stripe camera.
 * The private constructor makes Instance the only one.
 */
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TubeBase
{
    public sealed class nqStripeCameraThreadFactory : nqThreadFactory
    {
        private nqStripeCameraThreadFactory() { threadName = "uEye Camera Thread"; threadPriority = ThreadPriority.Highest; threadIsBackground = true; }
        public static readonly nqThreadFactory Instance = new nqStripeCameraThreadFactory();
    }
}
