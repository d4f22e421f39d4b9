using System;

namespace TubeBase
{
    /// <summary>
    /// System notifications that a settings change asks for; nqSystemProvider.RaiseSystemEvents raises one event per flag set.
    /// </summary>
    [Flags]
    public enum SystemEvents
    {
        seNone = 0,
        seDiscardReferenceImage = 1 << 0,
        seDeactivateInspection = 1 << 1,
        seChangeRollMapAppearance = 1 << 2,
        seWasteModeChanged = 1 << 3,
        seUpdateSettingsWindow = 1 << 4
    }
}
