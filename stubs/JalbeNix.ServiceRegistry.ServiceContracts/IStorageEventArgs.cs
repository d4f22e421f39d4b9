// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IStorageEventArgs, the folder of a storage context.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IStorageEventArgs
    {
        string Directory { get; }
    }
}
