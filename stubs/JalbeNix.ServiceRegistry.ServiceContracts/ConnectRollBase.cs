// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectRollBase, a roll with its state and label and repeat counters as Q-Link Connect sends it.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class ConnectRollBase
    {
        public string RollID { get; set; }

        public string RollDescription { get; set; }

        public ConnectRollState State { get; set; }

        public long GoodLabelCount { get; set; }

        public long BadLabelCount { get; set; }

        public long NotInspectedLabelCount { get; set; }

        public long TotalLabelCount { get; set; }

        public long GoodRepeatCount { get; set; }

        public long BadRepeatCount { get; set; }

        public long NotInspectedRepeatCount { get; set; }

        public long TotalRepeatCount { get; set; }
    }
}
