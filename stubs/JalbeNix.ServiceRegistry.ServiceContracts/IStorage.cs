// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IStorage, a store of named, versioned objects in one storage folder.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IStorage
    {
        IStorageEventArgs Info { get; }

        bool IsValid { get; }

        void Save(string name, int ver, object toStore);

        T Load<T>(string name, int maxSupportedVer, params object[] ctorArgs) where T : class;
    }
}
