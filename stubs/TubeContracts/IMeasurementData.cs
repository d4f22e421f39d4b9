// Stand-in for the maker's TubeContracts assembly: IMeasurementData, a distance-measurement zone as the measuring code reads it.
using System.Collections.Generic;

namespace TubeContracts.Inspection
{
    public interface IMeasurementData
    {
        MeasurementOrientation Orientation { get; }

        /// <summary>The zone's reticles: the master first, then the partner the distance is measured to.</summary>
        IList<IReticleData> ReticlesGeneric { get; }
    }
}
