// Stand-in for the maker's TubeSystem assembly: DefectsData, the roll map (the defective lanes of each repeat position).
using System;
using System.Collections.Generic;

namespace TubeSystem.Objects
{
    /// <summary>
    /// The roll map: positions 0..<see cref="MaximumPosition"/> (one a repeat), each with the lane defects added on it.
    /// Lanes are counted from 0.
    /// </summary>
    public class DefectsData
    {
        private readonly List<LaneDefect[]> mPositions = new List<LaneDefect[]>();

        public DefectsData(int aNumberOfLanes)
        {
            NumberOfLanes = aNumberOfLanes;
            mPositions.Add(new LaneDefect[aNumberOfLanes]);
        }

        /// <summary>Raised by the calls asked to notify.</summary>
        public event EventHandler Changed;

        public int NumberOfLanes { get; }

        public int CurrentPosition { get; private set; }

        public int MaximumPosition => mPositions.Count - 1;

        /// <summary>The defect on aLane at aPosition, or null.</summary>
        public LaneDefect GetLaneDefect(int aPosition, int aLane)
        {
            return mPositions[aPosition][aLane];
        }

        public void IncrementCurrentPositionAndMaximum()
        {
            IncrementCurrentPositionAndMaximum(false);
        }

        /// <summary>Moves to the next position, adding it to the map when it is new.</summary>
        public void IncrementCurrentPositionAndMaximum(bool aNotify)
        {
            CurrentPosition++;
            while (mPositions.Count <= CurrentPosition)
            {
                mPositions.Add(new LaneDefect[NumberOfLanes]);
            }
            if (aNotify)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void AddLaneDefectOnCurrentPosition(int aLane, int aDefectEntryNumber, WasteState aState)
        {
            AddLaneDefectOnCurrentPosition(aLane, aDefectEntryNumber, aState, 0, false);
        }

        /// <summary>Marks aLane of the current position defective, with the defect-file entry and event entry that show it.</summary>
        public void AddLaneDefectOnCurrentPosition(int aLane, int aDefectEntryNumber, WasteState aState, int aEventEntryNumber, bool aNotify)
        {
            if (aLane < 0 || aLane >= NumberOfLanes)
            {
                throw new ArgumentOutOfRangeException(nameof(aLane));
            }
            mPositions[CurrentPosition][aLane] = new LaneDefect(aDefectEntryNumber, aEventEntryNumber, aState);
            if (aNotify)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public class LaneDefect
        {
            public LaneDefect(int aDefectEntryNumber, int aEventEntryNumber, WasteState aState)
            {
                DefectEntryNumber = aDefectEntryNumber;
                EventEntryNumber = aEventEntryNumber;
                State = aState;
            }

            public int DefectEntryNumber { get; }

            public int EventEntryNumber { get; }

            public WasteState State { get; }
        }
    }
}
