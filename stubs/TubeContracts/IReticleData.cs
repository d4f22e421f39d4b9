// Stand-in for the maker's TubeContracts assembly: IReticleData, a reticle (measuring mark) of a measurement zone and its processing area.
using System.Drawing;

namespace TubeContracts.Inspection
{
    public interface IReticleData
    {
        /// <summary>Centre of the processing area in the reference image (pixels).</summary>
        Point Location { get; }

        int ProcessingAreaWidth { get; }

        int ProcessingAreaHeight { get; }
    }
}
