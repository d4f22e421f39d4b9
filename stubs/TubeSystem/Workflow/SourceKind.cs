// Stand-in for the maker's TubeSystem assembly: SourceKind, where a roll-ticket source lies.
namespace TubeSystem.Workflow
{
    public enum SourceKind
    {
        Local
    }
}
