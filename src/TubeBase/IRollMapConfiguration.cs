/*
 * Declares read-only roll map display settings and a delegate type for reporting changes to them.
 */
namespace TubeBase
{
    /// <summary>
    /// Handlers receive the whole configuration object rather than the single setting that changed.
    /// </summary>
    public delegate void RollMapConfigurationChangedDelegate(IRollMapConfiguration rollMapSettings);

    /// <summary>
    /// Provides production settings configurable by the user.
    /// </summary>
    public interface IRollMapConfiguration
    {
        bool HideWebDisplacementIndicator { get; }

        string LaneArrangement { get; }

        int MinimumRegistrationQualityForLivePixelsShow { get; }

        int MinimumUpdateIntervalInMilliseconds { get; }

        int MinimumVisualDefectSize { get; }

        string RollmapDirection { get; }

        bool ShowBookmarksOnLiveViewScreen { get; }

        bool ShowBookmarksOnRollMapScrollbar { get; }
    }
}
