// Stand-in for the maker's JalbeNix.ServiceRegistry assembly: ServiceRegistry, the services that registered, found by their ServiceType.
using System.Collections.Generic;
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace JalbeNix.ServiceRegistry
{
    public class ServiceRegistry
    {
        private readonly Dictionary<ServiceType, IService> m_Services = new Dictionary<ServiceType, IService>();

        /// The service registered under aType, or null when none registered; a later registration replaces an earlier one.
        public IService this[ServiceType aType]
        {
            get
            {
                lock (m_Services)
                {
                    IService service;
                    return m_Services.TryGetValue(aType, out service) ? service : null;
                }
            }
        }

        internal void Add(IService aService)
        {
            lock (m_Services)
            {
                m_Services[aService.ServiceType] = aService;
            }
        }
    }
}
