using System.Collections.Generic;
using DomainObjects.Inspection;

namespace TubeBase
{
    /// <summary>
    /// The measurement (distance monitoring) settings of a job.
    /// </summary>
    public class nqMeasurementSettings
    {
        /// <summary>
        /// The job's distance-measurement zones.
        /// </summary>
        public List<MeasurementData> MeasurementZones { get; } = new List<MeasurementData>();

        /// <summary>
        /// Returns true, if the job has measurement zones.
        /// </summary>
        public bool HasZones => MeasurementZones.Count > 0;
    }
}
