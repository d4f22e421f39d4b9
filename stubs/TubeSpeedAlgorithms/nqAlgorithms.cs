// Stand-in for the maker's TubeSpeedAlgorithms assembly: nqAlgorithms.UseAvx2, the switch for the AVX2 code paths of the algorithms.
namespace TubeSpeedAlgorithms
{
    public static class nqAlgorithms
    {
        /// <summary>Whether the algorithms may take their AVX2 paths (the managed stand-ins have one path for all).</summary>
        public static bool UseAvx2 { get; set; }
    }
}
