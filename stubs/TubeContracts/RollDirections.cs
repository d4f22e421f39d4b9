// Stand-in for the maker's TubeContracts assembly: RollDirections, the direction a roll is shown in.
namespace TubeContracts.Enums
{
    public enum RollDirections
    {
        Forward,
        Backward
    }
}
