// Stand-in for the maker's TubeSystem assembly: OrderPosition, the position an order adds for an article, with the counters of its rolls.
using System.Collections.Generic;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.NetCounters;

namespace TubeSystem.Workflow
{
    public class OrderPosition : IOrderPosition
    {
        private readonly List<RollNetCounter> m_RollCounters = new List<RollNetCounter>();

        public OrderPosition(int index, string articleID)
        {
            this.Index = index;
            this.ArticleID = articleID;
            this.PdfReference = new string[0];
        }

        public int Index { get; private set; }

        public string ArticleID { get; private set; }

        public string ArticleDescription { get; set; }

        public string[] PdfReference { get; set; }

        public IEnumerable<RollNetCounter> RollCounters => m_RollCounters;

        /// Starts counting the roll aRoll on this position; it is the position's roll in production until the next is added.
        public RollNetCounter AddRoll(RollTicket aRoll)
        {
            var counter = new RollNetCounter(aRoll);
            m_RollCounters.Add(counter);
            return counter;
        }
    }
}
