// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: LicenseServiceExtensions, IsQLinkRewinder, the machine is a Q-Link rewinder when its licence enables the feature.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public static class LicenseServiceExtensions
    {
        public static bool IsQLinkRewinder(this ILicenseService licenseService)
        {
            return licenseService.IsLicenseFeatureEnabled(Licenses.QLinkRewinder);
        }
    }
}
