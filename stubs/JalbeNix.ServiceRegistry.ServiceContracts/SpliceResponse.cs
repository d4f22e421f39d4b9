// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: SpliceResponse, the answer to a splice request.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class SpliceResponse
    {
    }
}
