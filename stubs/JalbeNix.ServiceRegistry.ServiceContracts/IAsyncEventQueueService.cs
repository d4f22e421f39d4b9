// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IAsyncEventQueueService, runs queued actions one after another in the background.
using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IAsyncEventQueueService : IService
    {
        bool Enqueue(Action action);

        void Stop();
    }
}
