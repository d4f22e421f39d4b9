// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: GetOrderResponse, the order given back.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class GetOrderResponse
    {
        public ConnectOrder Order { get; set; }
    }
}
