// Stand-in for the maker's TubeSystem assembly: IOrderPosition, one article of an order with its PDF references and roll counters.
using System.Collections.Generic;
using TubeSystem.Workflow.NetCounters;

namespace TubeSystem.Workflow
{
    public interface IOrderPosition
    {
        int Index { get; }

        string ArticleID { get; }

        string ArticleDescription { get; set; }

        string[] PdfReference { get; set; }

        IEnumerable<RollNetCounter> RollCounters { get; }
    }
}
