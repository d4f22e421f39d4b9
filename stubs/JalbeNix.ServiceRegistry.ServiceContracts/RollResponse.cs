// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: RollResponse, the roll that was named or loaded.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class RollResponse
    {
        public string OrderID { get; set; }

        public int Pos { get; set; }

        public string RollID { get; set; }

        public string InspectionMachineName { get; set; }
    }
}
