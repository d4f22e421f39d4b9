// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: LicenseType, how a feature is licensed (the int this[feature] of the licence).
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public enum LicenseType
    {
        LICENCE_INVALID = 0,
        OFF = LICENCE_INVALID,
        LICENCE_PERPETUAL = 1,
        LICENCE_TIME_RESTRICTED = 2
    }
}
