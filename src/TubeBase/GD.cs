namespace TubeBase
{
    /// <summary>
    /// Global data: the settings and runtime objects the whole library reads.
    /// The roll histories are made on first use; a program may set its own.
    /// </summary>
    public static class GD
    {
        private static readonly object creationLock = new object();
        private static tsManagedMemory managedMemory;

        /// <summary>
        /// The machine's system settings (SystemSettings.xml).
        /// </summary>
        public static nqSystemSettings SystemSettings { get; set; } = new nqSystemSettings();

        /// <summary>
        /// The parameters the program was started with.
        /// </summary>
        public static tsStartParams StartParams { get; set; } = new tsStartParams();

        /// <summary>
        /// The application-wide event hub.
        /// </summary>
        public static nqSystemProvider SystemProvider { get; set; } = new nqSystemProvider();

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
    }
}
