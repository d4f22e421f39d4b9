using System.Threading;

namespace TubeBase
{
    public partial class nqThread
    {
        // The thread runs the body with its sequence ID, under the synchronization context of its creator, then the stop callback.
        public nqThread(nqThreadFactory aThreadFactory, SynchronizationContext aUI, int aUniqueSequenceID, nqThreadBody aBody)
            : this(aThreadFactory, aUI, aUniqueSequenceID, aBody, null)
        {
        }

        public nqThread(nqThreadFactory aThreadFactory, SynchronizationContext aUI, int aUniqueSequenceID, nqThreadBody aBody, nqThreadStop aStop)
            : base(aThreadFactory,
                   () => { SynchronizationContext.SetSynchronizationContext(aUI); aBody(aUniqueSequenceID); },
                   aStop == null ? (ThreadStart)null : () => aStop(aUniqueSequenceID))
        {
            uniqueSequencyID = aUniqueSequenceID;
        }

        public ThreadState ThreadState
        {
            get { return _thread.ThreadState; }
        }
    }
}
