// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IInitializableService, a service initialised after all services registered.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IInitializableService : IService
    {
        bool Initialized { get; }

        void Initialize();
    }
}
