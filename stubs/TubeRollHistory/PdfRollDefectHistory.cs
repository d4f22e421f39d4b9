// Stand-in for the maker's TubeRollHistory assembly: PdfRollDefectHistory, the counts of repeats and labels (per lane) of a roll for its report.
using System;

namespace TubeRollHistory
{
    /// <summary>
    /// Counts the repeats of a roll (defective, inspected with inspection off) and its labels: each repeat adds its label lines
    /// to every lane in use; a defective lane's labels of that repeat count as defective. Lanes are counted from 0.
    /// </summary>
    public class PdfRollDefectHistory
    {
        private readonly object mLock = new object();
        private readonly int[] mLabels;
        private readonly int[] mLabelsInspectionOff;
        private readonly int[] mDefectiveLabels;
        private readonly int[] mDefectiveLabelsInspectionOff;
        private int mDefectiveRepeats;

        public PdfRollDefectHistory(int aMaximumNumberOfRepeats, int aMaximumNumberOfImagesPerRepeat, int aMaximumNumberOfLanes, int aMaximumNumberOfMeasurementZonesPerRepeat)
        {
            MaxRepeatsPerRoll = aMaximumNumberOfRepeats;
            MaxLanes = aMaximumNumberOfLanes;
            mLabels = new int[aMaximumNumberOfLanes];
            mLabelsInspectionOff = new int[aMaximumNumberOfLanes];
            mDefectiveLabels = new int[aMaximumNumberOfLanes];
            mDefectiveLabelsInspectionOff = new int[aMaximumNumberOfLanes];
        }

        public int MaxRepeatsPerRoll { get; }

        public int MaxLanes { get; }

        public int RepeatCounterTotal { get; private set; }

        public int DisabledInspectionRepeatCounterTotal { get; private set; }

        public int DisabledInspectionAndDefectiveRepeatCounterTotal { get; private set; }

        /// <summary>Label lines of all repeats.</summary>
        public int LabelLineCounter { get; private set; }

        /// <summary>Labels of all lanes.</summary>
        public int LabelCounterTotal { get; private set; }

        /// <summary>Counts one inspected repeat without its lanes and labels.</summary>
        public void AddRepeat(bool aDefective, bool aInspectionDisabled)
        {
            AddRepeat(0, 0, 0, aInspectionDisabled, aDefective);
        }

        /// <summary>
        /// Counts one repeat of aNumberOfLanes lanes with aLabelLines label lines; aDefectiveLaneMask has bit i set for a defect on lane i.
        /// </summary>
        public void AddRepeat(int aNumberOfLanes, int aLabelLines, uint aDefectiveLaneMask, bool aInspectionDisabled)
        {
            AddRepeat(aNumberOfLanes, aLabelLines, aDefectiveLaneMask, aInspectionDisabled, false);
        }

        private void AddRepeat(int aNumberOfLanes, int aLabelLines, uint aDefectiveLaneMask, bool aInspectionDisabled, bool aDefective)
        {
            lock (mLock)
            {
                if (aNumberOfLanes < 0 || aNumberOfLanes > MaxLanes)
                {
                    throw new ArgumentOutOfRangeException(nameof(aNumberOfLanes));
                }
                RepeatCounterTotal++;
                LabelLineCounter += aLabelLines;
                LabelCounterTotal += aLabelLines * aNumberOfLanes;
                bool defective = aDefective;
                for (int lane = 0; lane < aNumberOfLanes; lane++)
                {
                    mLabels[lane] += aLabelLines;
                    if (aInspectionDisabled)
                    {
                        mLabelsInspectionOff[lane] += aLabelLines;
                    }
                    if (lane < 32 && (aDefectiveLaneMask & (1u << lane)) != 0)
                    {
                        defective = true;
                        if (aInspectionDisabled)
                        {
                            mDefectiveLabelsInspectionOff[lane] += aLabelLines;
                        }
                        else
                        {
                            mDefectiveLabels[lane] += aLabelLines;
                        }
                    }
                }
                if (aInspectionDisabled)
                {
                    DisabledInspectionRepeatCounterTotal++;
                    if (defective)
                    {
                        DisabledInspectionAndDefectiveRepeatCounterTotal++;
                    }
                }
                else if (defective)
                {
                    mDefectiveRepeats++;
                }
            }
        }

        /// <summary>Defective repeats; with aIncludeDisabledInspection also those found while inspection was off.</summary>
        public int GetDefectiveRepeatCounterTotal(bool aIncludeDisabledInspection)
        {
            return mDefectiveRepeats + (aIncludeDisabledInspection ? DisabledInspectionAndDefectiveRepeatCounterTotal : 0);
        }

        public int GetDefectiveLabelCounterTotal(bool aIncludeDisabledInspection)
        {
            int total = 0;
            for (int lane = 0; lane < MaxLanes; lane++)
            {
                total += GetDefectiveLabelCounterOfLane(lane, aIncludeDisabledInspection);
            }
            return total;
        }

        public int GetLabelCounterOfLane(int aLane)
        {
            return mLabels[aLane];
        }

        /// <summary>Labels of lane aLane produced while inspection was off.</summary>
        public int GetDisabledInspectionLabelCounterOfLane(int aLane)
        {
            return mLabelsInspectionOff[aLane];
        }

        public int GetDefectiveLabelCounterOfLane(int aLane, bool aIncludeDisabledInspection)
        {
            return mDefectiveLabels[aLane] + (aIncludeDisabledInspection ? mDefectiveLabelsInspectionOff[aLane] : 0);
        }

        public void Clear()
        {
            lock (mLock)
            {
                RepeatCounterTotal = 0;
                DisabledInspectionRepeatCounterTotal = 0;
                DisabledInspectionAndDefectiveRepeatCounterTotal = 0;
                LabelLineCounter = 0;
                LabelCounterTotal = 0;
                mDefectiveRepeats = 0;
                Array.Clear(mLabels, 0, mLabels.Length);
                Array.Clear(mLabelsInspectionOff, 0, mLabelsInspectionOff.Length);
                Array.Clear(mDefectiveLabels, 0, mDefectiveLabels.Length);
                Array.Clear(mDefectiveLabelsInspectionOff, 0, mDefectiveLabelsInspectionOff.Length);
            }
        }
    }
}
