// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectOrder, an order with its positions as Q-Link Connect sends it.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class ConnectOrder
    {
        public string OrderID { get; set; }

        public string OrderDescription { get; set; }

        public ConnectPosition[] Positions { get; set; }
    }
}
