// Stand-in for the maker's TubeSystem assembly: RollNetCounter, the label and repeat counters of one roll.
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.NetCounters
{
    public class RollNetCounter
    {
        public RollNetCounter(RollTicket roll)
        {
            this.Roll = roll;
        }

        public RollTicket Roll { get; private set; }

        public long TotalLabels { get; set; }

        public long NettoLabelCounter { get; set; }

        public long InspectionDisabledLabelCounter { get; set; }

        public long InspectionTotalRepeatCounter { get; set; }

        public long NettoRepeatCounter { get; set; }

        public long InspectionDisabledRepeatCounter { get; set; }
    }
}
