/*
 * Provides one shared factory for the Q-Link roll map UI thread, with a fixed name, lowest
 * priority and no background flag.
 */
using System.Threading;

namespace TubeBase
{
    public sealed class nqQLinkRollMapUIProcessingThreadFactory : nqThreadFactory
    {
        public nqQLinkRollMapUIProcessingThreadFactory() { threadName = "QLink Roll Map UI handling thread"; threadPriority = ThreadPriority.Lowest; threadIsBackground = false; }

        public static readonly nqThreadFactory Instance = new nqQLinkRollMapUIProcessingThreadFactory();
    }
}
