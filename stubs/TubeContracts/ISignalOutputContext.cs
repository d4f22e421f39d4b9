// Stand-in for the maker's TubeContracts assembly: ISignalOutputContext, the output strategies and signal duration of one signal queue.
namespace TubeContracts.Hardware
{
    public interface ISignalOutputContext
    {
        ISignalOutputStrategy CurrentPresetStrategy { get; }

        ISignalOutputStrategy CurrentStrategy { get; }

        int GetActualSignalDurationInStripes(int inputSignalDurationInStripes);
    }
}
