// Stand-in for the maker's TubeSystem assembly: RollTicketSources, the ordered roll-ticket sources of the roll window.
using System.Collections.Generic;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class RollTicketSources : List<RollTicketSourceInfo>
    {
    }
}
