// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ILicense, a licence as a whole.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface ILicense
    {
    }
}
