namespace TubeBase
{
    /// <summary>
    /// Global data: the settings and runtime objects the whole library reads.
    /// </summary>
    public static class GD
    {
        /// <summary>
        /// The machine's system settings (SystemSettings.xml).
        /// </summary>
        public static nqSystemSettings SystemSettings { get; set; } = new nqSystemSettings();

        /// <summary>
        /// The parameters the program was started with.
        /// </summary>
        public static tsStartParams StartParams { get; set; } = new tsStartParams();
    }
}
