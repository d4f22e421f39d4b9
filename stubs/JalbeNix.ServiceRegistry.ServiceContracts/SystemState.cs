// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: SystemState, whether a part of the system is active.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public enum SystemState
    {
        Inactive,
        Active
    }
}
