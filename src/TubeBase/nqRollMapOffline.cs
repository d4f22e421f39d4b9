/*
 * Replays a defect file into a DefectsData roll map. Both methods rewind the reader and, for each
 * entry, step the map's current position until a running counter reaches the entry's repeat
 * number. For each entry that is not a reference, they then add a MetalWaste defect on every
 * defective lane. The workflow variant leaves out any lane and repeat pair that the
 * DefectWorkflowData already contains.
 */
using TubeRecorder.DefectFile;
using System;
using System.Linq;
using TubeSystem;
using TubeSystem.Objects;

namespace TubeBase.RollMapOffline
{
    public static class nqRollMapOffline
    {
        public static void ParseRollMapAndSkipWorkflowData(nqDefectFile aDefectFileR, DefectsData aDefectsDataInstance, DefectWorkflowData aWorkflowInstance)
        {
            aDefectFileR.Rewind();

            // Counts the positions already stepped and never goes back, so an entry whose repeat
            // number is not above it adds no steps. Example: repeat numbers 3 then 3 step the map
            // three times in all.
            ulong absolutePosition = 0;
            while (aDefectFileR.ReadHeadersAndNext())
            {
                var currentRepeat = aDefectFileR.CurrentEntry.CurrentRepeatNumber;
                //Incrementing Absolute Position
                for (; absolutePosition < currentRepeat; absolutePosition++)
                {
                    aDefectsDataInstance.IncrementCurrentPositionAndMaximum();
                }

                if (!aDefectFileR.CurrentEntry.IsReference)
                {
                    nqDefectFile.EntryData entryData = aDefectFileR.CurrentEntry;

                    uint busyLanes = entryData.NumberOfDefectiveLanes;
                    for (uint lIndex = 0; lIndex < busyLanes; lIndex++)
                    {
                        // Selecting by index moves CurrentLane, so RealLaneNumber below reads the
                        // lane at lIndex.
                        entryData.CurrentLane.SelectIndexedPosition(lIndex);

                        // Lane numbers in the file start at 1, while the map and the workflow use
                        // zero-based lanes, so lane 1 becomes 0.
                        var laneNumberFromZero = entryData.CurrentLane.RealLaneNumber - 1;
                        if (!aWorkflowInstance.Contains(laneNumberFromZero, (int)currentRepeat))
                            aDefectsDataInstance.AddLaneDefectOnCurrentPosition(laneNumberFromZero, (int)entryData.CurrentEntryNumber, WasteState.MetalWaste);
                    }
                }
            }
        }

        public static void ParseRollMap(nqDefectFile aDefectFileR, DefectsData aDefectsDataInstance)
        {
            aDefectFileR.Rewind();

            ulong absolutePosition = 0;
            while (aDefectFileR.ReadHeadersAndNext())
            {
                //Incrementing Absolute Position
                for (var currentRepeat = aDefectFileR.CurrentEntry.CurrentRepeatNumber; absolutePosition < currentRepeat; absolutePosition++)
                {
                    aDefectsDataInstance.IncrementCurrentPositionAndMaximum();
                }
                
                if (!aDefectFileR.CurrentEntry.IsReference)
                {
                    nqDefectFile.EntryData entryData = aDefectFileR.CurrentEntry;

                    uint busyLanes = entryData.NumberOfDefectiveLanes;
                    for (uint lIndex = 0; lIndex < busyLanes; lIndex++)
                    {
                        // Moves CurrentLane to the lIndex-th defective lane before its number is
                        // read.
                        entryData.CurrentLane.SelectIndexedPosition(lIndex);

                        aDefectsDataInstance.AddLaneDefectOnCurrentPosition(entryData.CurrentLane.RealLaneNumber - 1,
                            (int)entryData.CurrentEntryNumber, WasteState.MetalWaste);
                    }
                }
            }
        }

    }
}
