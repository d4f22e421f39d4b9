/*
 * Fixed signal context for final stops: slow-down is the preset strategy, final stop is the main
 * strategy, and signal durations pass through unchanged.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Hardware;

    public class FinalStopContext : ISignalOutputContext
    {
        public ISignalOutputStrategy CurrentPresetStrategy
        {
            get { return SlowDownIOStrategy.Instance; }
        }

        public ISignalOutputStrategy CurrentStrategy
        {
            get { return FinalStopIOStrategy.Instance; }
        }

        public int GetActualSignalDurationInStripes(int inputSignalDurationInStripes)
        {
            return inputSignalDurationInStripes;
        }
    }
}
