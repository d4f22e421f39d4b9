// Stand-in for the maker's TubeSystem assembly: IOrder, an order with its description and positions.
using System.Collections.Generic;

namespace TubeSystem.Workflow.NetCounters
{
    public interface IOrder
    {
        string OrderID { get; }

        string OrderDescription { get; set; }

        IOrderPosition CurrentPosition { get; }

        IEnumerable<IOrderPosition> OrderPositions { get; }

        void AddPosition(string articleID);
    }
}
