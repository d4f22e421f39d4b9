/*
 * Holds three roll defect histories (current, shadow and copy), all created once in the
 * constructor with the same four capacity limits. They are public fields, so callers read and
 * replace them directly.
 */
namespace TubeBase
{
	public class tsManagedMemory
	{
        public TubeRollHistory.PdfRollDefectHistory RollDefectHistory;
        public TubeRollHistory.PdfRollDefectHistory RollDefectHistoryShadow;
        public TubeRollHistory.PdfRollDefectHistory RollDefectHistoryCopy;

		public tsManagedMemory(int maximumNumberOfRepeatsPerRoll, int maxNumberOfImagesPerRepeat, 
            int maxNumberOfLanes, int maxNumberOfMeasurementZonesPerRepeat)
		{
            RollDefectHistory = new TubeRollHistory.PdfRollDefectHistory(maximumNumberOfRepeatsPerRoll, maxNumberOfImagesPerRepeat, maxNumberOfLanes, maxNumberOfMeasurementZonesPerRepeat);
            RollDefectHistoryShadow = new TubeRollHistory.PdfRollDefectHistory(maximumNumberOfRepeatsPerRoll, maxNumberOfImagesPerRepeat, maxNumberOfLanes, maxNumberOfMeasurementZonesPerRepeat);
            RollDefectHistoryCopy = new TubeRollHistory.PdfRollDefectHistory(maximumNumberOfRepeatsPerRoll, maxNumberOfImagesPerRepeat, maxNumberOfLanes, maxNumberOfMeasurementZonesPerRepeat);
		}

        /// <summary>
        /// Clears both the current and the shadow Roll History.
        /// </summary>
        public void ClearReportHistory()
        {
           // Only the current and shadow histories are cleared; RollDefectHistoryCopy keeps its
           // contents.
           RollDefectHistory.Clear();
           RollDefectHistoryShadow.Clear();
        }
    }
}
