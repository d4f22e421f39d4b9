// Stand-in for the maker's TubeContracts assembly: ZoneType, the kinds of inspection zone (numeric order indexes zone colours).
namespace TubeContracts.Enums
{
    public enum ZoneType
    {
        Mask,
        Matrix,
        Secondary
    }
}
