// Stand-in for the maker's JalbeNix.ServiceRegistry assembly: ServiceExtensions, the process-wide registry and the Register/GetRegistry extensions.
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace JalbeNix.ServiceRegistry
{
    public static class ServiceExtensions
    {
        public static ServiceRegistry Registry { get; } = new ServiceRegistry();

        public static void Register(this IService aService)
        {
            Registry.Add(aService);
        }

        public static ServiceRegistry GetRegistry(this IService aService)
        {
            return Registry;
        }
    }
}
