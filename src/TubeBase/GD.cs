using TubeHardware;

namespace TubeBase
{
    /// <summary>
    /// Global data: the settings and runtime objects the whole library reads.
    /// The program sets the user settings and the statistics once loaded; production data and roll histories are made on first use.
    /// </summary>
    public static class GD
    {
        private static readonly object creationLock = new object();
        private static tsManagedMemory managedMemory;
        private static tsProductionData production;
        private static tsTCProductionData tcProduction;

        /// <summary>
        /// The machine's system settings (SystemSettings.xml).
        /// </summary>
        public static nqSystemSettings SystemSettings { get; set; } = new nqSystemSettings();

        /// <summary>
        /// The parameters the program was started with.
        /// </summary>
        public static tsStartParams StartParams { get; set; } = new tsStartParams();

        /// <summary>
        /// The user (job) settings.
        /// </summary>
        public static nqUserSettings Settings { get; set; }

        /// <summary>
        /// The application-wide event hub.
        /// </summary>
        public static nqSystemProvider SystemProvider { get; set; } = new nqSystemProvider();

        /// <summary>
        /// Processing-time and machine-speed statistics.
        /// </summary>
        public static nqStatistics Statistic { get; set; }

        /// <summary>
        /// The roll defect histories (active, shadow, copy).
        /// </summary>
        public static tsManagedMemory ManagedMemory
        {
            get
            {
                lock (creationLock)
                {
                    return managedMemory ?? (managedMemory = new tsManagedMemory(SystemSettings.MaximumNumberOfRepeatsPerRoll, 16, 64, 32));
                }
            }
            set { managedMemory = value; }
        }

        /// <summary>
        /// The runtime production state.
        /// </summary>
        public static tsProductionData Production
        {
            get { lock (creationLock) { return production ?? (production = new tsProductionData()); } }
            set { production = value; }
        }

        /// <summary>
        /// The camera threads (stripe and traversing cameras); null while no camera is attached.
        /// </summary>
        public static IuEyeThreadClass Vision { get; set; }

        /// <summary>
        /// The traversing camera's runtime state.
        /// </summary>
        public static tsTCProductionData TCProduction
        {
            get { lock (creationLock) { return tcProduction ?? (tcProduction = new tsTCProductionData(Production)); } }
            set { tcProduction = value; }
        }
    }
}
