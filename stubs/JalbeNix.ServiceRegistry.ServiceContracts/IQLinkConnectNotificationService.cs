// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IQLinkConnectNotificationService, the inspection notifications of Q-Link Connect.
using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IQLinkConnectNotificationService : IService
    {
        event Action<ConnectNotificationBase> InspectionEvent;

        void RaiseInspectionEvent(ConnectNotificationBase notification);
    }
}
