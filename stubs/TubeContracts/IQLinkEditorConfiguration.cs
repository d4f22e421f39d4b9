// Stand-in for the maker's TubeContracts assembly: IQLinkEditorConfiguration, the settings the Q-Link workflow editor reads.
using System;
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    public interface IQLinkEditorConfiguration
    {
        WorkflowEditorMode ViewerMode { get; }

        RollDirections RollDirection { get; set; }

        event Action<RollDirections> RollDirectionChanged;
    }
}
