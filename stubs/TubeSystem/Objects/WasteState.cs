// Stand-in for the maker's TubeSystem assembly: WasteState, what is to be done with a defective lane of a repeat in the roll map.
namespace TubeSystem.Objects
{
    public enum WasteState
    {
        /// <summary>Defective, not yet decided.</summary>
        NoDispositionSet = 0,

        /// <summary>Defective and to be cut out (the older roll maps mark every defect so).</summary>
        MetalWaste = 1,
    }
}
