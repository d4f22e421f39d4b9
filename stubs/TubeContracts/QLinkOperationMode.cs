// Stand-in for the maker's TubeContracts assembly: QLinkOperationMode, whether Q-Link runs at the press or at the rewinder.
namespace TubeContracts.Enums
{
    public enum QLinkOperationMode
    {
        Press,
        Rewinder
    }
}
