/*
 * Chooses the defect signal output strategy from the configured output method on each read, so a
 * configuration change takes effect on the next access.
 */
namespace TubeBase.SignalOutput
{
    using TubeContracts.Configuration;
    using TubeContracts.Enums;
    using TubeContracts.Hardware;

    public class DefectFoundContext : ISignalOutputContext
    {
        private readonly ISignalQueueConfiguration settings;

        public DefectFoundContext(ISignalQueueConfiguration config)
        {
            this.settings = config;
        }

        public ISignalOutputStrategy CurrentPresetStrategy
        {
            //No Current Preset Strategy defined, so always return null;
            get { return null; }
        }

        public ISignalOutputStrategy CurrentStrategy
        {
            get
            {
                // The four-lane and six-lane methods get their lane strategies; any other value
                // falls back to the regular single-output strategy.
                switch (this.settings.CurrentDefectSignalOutputMethod)
                {
                    case DefectSignalOutputMethod.DefectSignalFourLanes:
                        return DefectFound4LanesIOStrategy.Instance;
                    case DefectSignalOutputMethod.DefectSignalSixLanes:
                        return DefectFound6LanesIOStrategy.Instance;
                    default:
                        return DefectFoundRegularIOStrategy.Instance;
                }
            }
        }

        /// <summary>
        /// The six-lane method alternates between two lane groups, so a requested duration of 5
        /// stripes becomes 10; every other method returns the input unchanged.
        /// </summary>
        public int GetActualSignalDurationInStripes(int inputSignalDurationInStripes)
        {
            if (this.settings.CurrentDefectSignalOutputMethod == DefectSignalOutputMethod.DefectSignalSixLanes)
            {
                return inputSignalDurationInStripes * 2; //Double the signal Duration, because of Lane Switch
            }
            else
            {
                return inputSignalDurationInStripes;
            }
        }
    }
}
