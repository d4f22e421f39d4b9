// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: SettingType, the kind of a settings object.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public enum SettingType
    {
        User
    }
}
