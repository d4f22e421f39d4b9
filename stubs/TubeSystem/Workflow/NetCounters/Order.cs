// Stand-in for the maker's TubeSystem assembly: Order, an order in its folder; positions are numbered from 1 and the last added is current.
using System.Collections.Generic;

namespace TubeSystem.Workflow.NetCounters
{
    public class Order : IOrder
    {
        private readonly List<IOrderPosition> m_Positions = new List<IOrderPosition>();

        public Order(string orderID, string directory)
        {
            this.OrderID = orderID;
            this.Directory = directory;
        }

        public string OrderID { get; private set; }

        public string Directory { get; private set; }

        public string OrderDescription { get; set; }

        public IOrderPosition CurrentPosition { get; private set; }

        public IEnumerable<IOrderPosition> OrderPositions => m_Positions;

        public void AddPosition(string articleID)
        {
            var position = new OrderPosition(m_Positions.Count + 1, articleID);
            m_Positions.Add(position);
            this.CurrentPosition = position;
        }
    }
}
