// Stand-in for the maker's TubeSystem assembly: IOrder, an order with its description and positions, counting its roll in production.
using System.Collections.Generic;
using TubeRollHistory;

namespace TubeSystem.Workflow.NetCounters
{
    public interface IOrder
    {
        string OrderID { get; }

        string OrderDescription { get; set; }

        IOrderPosition CurrentPosition { get; }

        IEnumerable<IOrderPosition> OrderPositions { get; }

        void AddPosition(string articleID);

        /// Counts the roll defect history (lanes 0 to laneCount - 1) into the counter of the roll in production.
        void UpdateRollCounters(PdfRollDefectHistory rollHistory, int laneCount);
    }
}
