// Stand-in for the maker's TubeContracts assembly: InqEye, the camera contract (a type only; no member of it is called here).
namespace TubeContracts.Hardware
{
    public interface InqEye
    {
    }
}
