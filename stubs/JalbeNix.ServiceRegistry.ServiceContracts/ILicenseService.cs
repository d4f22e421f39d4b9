// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ILicenseService, the per-feature answers of the installed licence.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface ILicenseService
    {
        bool IsValid { get; }

        string LicenseCustomer { get; }

        string LicenseSystemSN { get; }

        string LicenseProject { get; }

        string LicenseID { get; }

        bool IsLicenseFeatureEnabled(Licenses feature);

        int LicenseFeatureDaysAvailable(Licenses feature);

        LicenseType GetLicenseType(Licenses feature);
    }
}
