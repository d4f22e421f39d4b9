// Stand-in for the maker's TubeContracts assembly: MeasurementOrientation, the direction a measurement zone's gray-value profile runs.
namespace TubeContracts.Inspection
{
    public enum MeasurementOrientation
    {
        Horizontal,
        Vertical
    }
}
