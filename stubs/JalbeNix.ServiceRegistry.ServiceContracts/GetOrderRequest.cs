// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: GetOrderRequest, the order asked for.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class GetOrderRequest
    {
        public string OrderID { get; set; }
    }
}
