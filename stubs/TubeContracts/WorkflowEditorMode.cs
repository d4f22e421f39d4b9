// Stand-in for the maker's TubeContracts assembly: WorkflowEditorMode, the view the Q-Link workflow editor opens in.
namespace TubeContracts.Enums
{
    public enum WorkflowEditorMode
    {
        Automatic,
        QLinkWorkflowEditor,
        ScanningClientPlus
    }
}
