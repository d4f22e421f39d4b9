// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectNotificationType, what an inspection notification tells.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public enum ConnectNotificationType
    {
        RollStarted,
        RollFinished
    }
}
