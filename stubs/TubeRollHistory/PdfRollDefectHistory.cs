// Stand-in for the maker's TubeRollHistory assembly: PdfRollDefectHistory, the repeat counters of a roll (total, defective, with inspection off).
namespace TubeRollHistory
{
    public class PdfRollDefectHistory
    {
        private readonly object m_Lock = new object();
        private int m_DefectiveRepeatCounterTotal;

        public PdfRollDefectHistory(int aMaxRepeatsPerRoll, int aMaxImagesPerRepeat, int aMaxLanes, int aMaxMeasurementZonesPerRepeat)
        {
            this.MaxRepeatsPerRoll = aMaxRepeatsPerRoll;
            this.MaxLanes = aMaxLanes;
        }

        public int MaxRepeatsPerRoll { get; }

        public int MaxLanes { get; }

        public int RepeatCounterTotal { get; private set; }

        public int DisabledInspectionRepeatCounterTotal { get; private set; }

        public int DisabledInspectionAndDefectiveRepeatCounterTotal { get; private set; }

        /// Defective repeats of the roll; aWithDisabledInspection adds those found defective while inspection was off.
        public int GetDefectiveRepeatCounterTotal(bool aWithDisabledInspection)
        {
            return m_DefectiveRepeatCounterTotal + (aWithDisabledInspection ? this.DisabledInspectionAndDefectiveRepeatCounterTotal : 0);
        }

        /// Counts one inspected repeat.
        public void AddRepeat(bool aDefective, bool aInspectionDisabled)
        {
            lock (m_Lock)
            {
                this.RepeatCounterTotal++;
                if (aInspectionDisabled)
                {
                    this.DisabledInspectionRepeatCounterTotal++;
                    if (aDefective) { this.DisabledInspectionAndDefectiveRepeatCounterTotal++; }
                }
                else if (aDefective)
                {
                    m_DefectiveRepeatCounterTotal++;
                }
            }
        }

        public void Clear()
        {
            lock (m_Lock)
            {
                this.RepeatCounterTotal = 0;
                this.DisabledInspectionRepeatCounterTotal = 0;
                this.DisabledInspectionAndDefectiveRepeatCounterTotal = 0;
                m_DefectiveRepeatCounterTotal = 0;
            }
        }
    }
}
