// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IRollTicketSourceInfoService, the roll-ticket sources known to the machine.
using System;
using TubeSystem.Workflow;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IRollTicketSourceInfoService : IService
    {
        event Action<RollTicketSourceInfo> Added;

        event Action<RollTicketSourceInfo> Removed;

        void Add(RollTicketSourceInfo info);
    }
}
