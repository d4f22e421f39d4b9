namespace TubeBase.Extensions
{
    using TubeRecorder.DefectFile;
    using TubeSystem;
    using TubeSystem.Objects;

    /// <summary>
    /// Defect file extensions
    /// </summary>
    public static class DefectFileExtensions
    {
        /// <summary>
        /// Fills the given defects data with the lane defects of the defect file
        /// </summary>
        public static void ParseRollMap(this nqDefectFile me, DefectsData aDefectsDataInstance)
        {
            // Starts from the first entry, so calling this again parses the whole file again.
            me.Rewind();

            // Iterate throw defectfile and call increment and AddLaneDefectOnCurrentPosition
            ulong aActualPosition = 0;
            while (me.ReadHeadersAndNext())
            {
                // Increment up to new defect position
                for (ulong posToChange = me.CurrentEntry.CurrentRepeatNumber; aActualPosition < posToChange; aActualPosition++)
                {
                    // Moves forward one position per step up to the entry's repeat number. Entries
                    // with the same repeat number share a position, and a lower one moves nothing.
                    aDefectsDataInstance.IncrementCurrentPositionAndMaximum(true);
                }

                // Reference entries only move the position and add no defects.
                if (me.CurrentEntry.IsReference == false)
                {
                    // defect entry
                    var currentEntryData = me.CurrentEntry;
                    uint lanes = currentEntryData.NumberOfDefectiveLanes;
                    for (uint i = 0; i < lanes; i++)
                    {
                        // Select correct Lane
                        currentEntryData.CurrentLane.SelectIndexedPosition(i);
                        // RealLaneNumber is one-based and the defects data takes a zero-based
                        // lane, so lane 1 becomes 0.
                        aDefectsDataInstance.AddLaneDefectOnCurrentPosition(
                            currentEntryData.CurrentLane.RealLaneNumber - 1,
                            (int)currentEntryData.CurrentEntryNumber,
                            WasteState.NoDispositionSet,
                            0,
                            false);
                    }
                }
            }
        }
    }
}
