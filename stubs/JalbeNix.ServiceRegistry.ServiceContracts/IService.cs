// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IService, what every registered service tells the registry.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IService
    {
        ServiceType ServiceType { get; }
    }
}
