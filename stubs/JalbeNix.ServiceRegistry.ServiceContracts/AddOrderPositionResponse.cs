// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: AddOrderPositionResponse, the order and index of the added position.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class AddOrderPositionResponse
    {
        public string OrderID { get; set; }

        public int Pos { get; set; }
    }
}
