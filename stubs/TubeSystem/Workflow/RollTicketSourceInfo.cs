// Stand-in for the maker's TubeSystem assembly: RollTicketSourceInfo, a named folder roll tickets are read from.
namespace TubeSystem.Workflow
{
    public class RollTicketSourceInfo
    {
        public RollTicketSourceInfo()
        {
        }

        public RollTicketSourceInfo(string name, string uncPath, SourceKind kind, bool enabled)
        {
            this.Name = name;
            this.UNCPath = uncPath;
            this.Kind = kind;
            this.Enabled = enabled;
        }

        public string Name { get; set; }

        public string UNCPath { get; set; }

        public SourceKind Kind { get; set; }

        public bool Enabled { get; set; }
    }
}
