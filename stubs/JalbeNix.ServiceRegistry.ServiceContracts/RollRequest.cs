// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: RollRequest, the roll to name or load.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class RollRequest
    {
        public string OrderID { get; set; }

        public int Pos { get; set; }

        public string RollID { get; set; }

        public string RollDescription { get; set; }

        public string InspectionMachineName { get; set; }
    }
}
