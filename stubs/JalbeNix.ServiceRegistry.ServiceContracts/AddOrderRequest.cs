// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: AddOrderRequest, the order to add or switch to.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class AddOrderRequest
    {
        public string OrderID { get; set; }

        public string OrderDescription { get; set; }
    }
}
