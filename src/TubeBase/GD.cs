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
        /// The native image buffers (reference, live, white balance, traversing camera images, ...); made by the program for its geometry.
        /// </summary>
        public static tsMemory Memory { get; set; }

        /// <summary>
        /// The job folder the zone pixel map was last loaded from (<see cref="LoadZonePixelMap"/>); <see cref="SaveZonePixelMap"/> writes it there.
        /// </summary>
        public static string ZonePixelMapPath { get; set; }

        /// <summary>
        /// Loads the zone pixel map of the job folder aPath into Memory.mZonePixelMap (its used area); false when the folder holds none
        /// (the map is then white: no zones).
        /// </summary>
        public static bool LoadZonePixelMap(string aPath)
        {
            ZonePixelMapPath = aPath;
            return nqZonePixelMapFile.Load(Memory.mZonePixelMap, aPath);
        }

        /// <summary>
        /// Takes aImage as the zone pixel map: into Memory.mZonePixelMap and as a file into the job folder it was loaded from.
        /// </summary>
        public static void SaveZonePixelMap(ImageProcessing.Image aImage)
        {
            if (ZonePixelMapPath == null)
            {
                throw new System.InvalidOperationException("The zone pixel map is saved into the job folder it was loaded from; none was loaded.");
            }
            nqZonePixelMapFile.Save(aImage, Memory.mZonePixelMap, ZonePixelMapPath);
        }

        /// <summary>
        /// Removes the zone pixel map from the job folder aPath (kept as restorable copy with aRestorable) and clears Memory.mZonePixelMap.
        /// </summary>
        public static void RemoveZonePixelMap(string aPath, bool aRestorable)
        {
            nqZonePixelMapFile.Remove(aPath, aRestorable);
            Memory?.mZonePixelMap?.Clear(255);
        }

        /// <summary>
        /// The camera threads (stripe and traversing cameras); null while no camera is attached.
        /// </summary>
        public static TubeHardware.IuEyeThreadClass Vision { get; set; }

        /// <summary>
        /// Processing-time and machine-speed statistics.
        /// </summary>
        public static nqStatistics Statistic { get; set; }

        /// <summary>
        /// Writes the user (job) settings into the folder aPath (nqFile.UserSettingsFileName, a backup kept) and, with aWithSystemSettings,
        /// the system settings beside them.
        /// </summary>
        public static void SaveAllSettings(string aPath, bool aWithSystemSettings)
        {
            System.IO.Directory.CreateDirectory(aPath);
            nqSafeSerializationWrapper.SerializeToFile(Settings, System.IO.Path.Combine(aPath, nqFile.UserSettingsFileName), 1, "UserSettings");
            if (aWithSystemSettings)
            {
                SystemSettings.Save(aPath);
            }
        }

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
        /// The traversing camera's runtime state.
        /// </summary>
        public static tsTCProductionData TCProduction
        {
            get { lock (creationLock) { return tcProduction ?? (tcProduction = new tsTCProductionData(Production)); } }
            set { tcProduction = value; }
        }
    }
}
