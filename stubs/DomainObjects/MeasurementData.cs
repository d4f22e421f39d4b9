// Stand-in for the maker's DomainObjects assembly: MeasurementData, a distance-measurement zone of a job with its tolerances, reticles and last result.
using System.Collections.Generic;
using System.Xml.Serialization;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace DomainObjects.Inspection
{
    public class MeasurementData : IMeasurementData
    {
        public int Id { get; set; }

        public MeasurementOrientation Orientation { get; set; }

        /// <summary>Allowed deviation below the reference distance (a negative number of millimetres).</summary>
        public double NegativeToleranceInMillimeter { get; set; }

        public double PositiveToleranceInMillimeter { get; set; }

        public GrayValueProfileEvaluationMode EvaluationMode { get; set; } = GrayValueProfileEvaluationMode.MeanValue;

        public List<IReticleData> Reticles { get; } = new List<IReticleData>();

        IList<IReticleData> IMeasurementData.ReticlesGeneric => Reticles;

        /// <summary>Whether the edge search in the reference image failed for this zone.</summary>
        [XmlIgnore]
        public bool ReferenceFailed { get; set; }

        [XmlIgnore]
        public bool ResultFailed { get; private set; }

        [XmlIgnore]
        public string ResultText { get; private set; }

        /// <summary>Repeat the last result belongs to (-1 for a re-measurement).</summary>
        [XmlIgnore]
        public int ResultRepeatIndex { get; private set; }

        /// <summary>Records the outcome of the last measurement of this zone, as shown to the operator.</summary>
        public void SetResult(bool failed, string text, int repeatIndex)
        {
            ResultFailed = failed;
            ResultText = text;
            ResultRepeatIndex = repeatIndex;
        }
    }
}
