// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: SpliceRequest, the order position at which a splice is asked for.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class SpliceRequest
    {
        public string OrderID { get; set; }

        public int Pos { get; set; }
    }
}
