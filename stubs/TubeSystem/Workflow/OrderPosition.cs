// Stand-in for the maker's TubeSystem assembly: OrderPosition, the position an order adds for an article.
using System.Collections.Generic;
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
    }
}
