// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: AddOrderResponse, the order that is now current.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class AddOrderResponse
    {
        public string OrderID { get; set; }
    }
}
