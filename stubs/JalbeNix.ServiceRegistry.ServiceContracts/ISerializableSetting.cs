// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ISerializableSetting, a settings object that loads and saves itself.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface ISerializableSetting
    {
        SettingType Type { get; }

        void Load();

        void Save();
    }
}
