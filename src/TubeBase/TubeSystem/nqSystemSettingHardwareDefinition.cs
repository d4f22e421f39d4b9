namespace TubeBase
{
    /// <summary>
    /// Which hardware the machine has installed: lighting FPGA type and main lights.
    /// </summary>
    public class nqSystemSettingHardwareDefinition
    {
        /// <summary>
        /// The lighting is driven by the FPGA 5M570 (flash durations in 6.4 µs steps).
        /// </summary>
        public bool HasFpgaType5M570;

        public bool HasMainFrontLight;

        public bool HasMainUVLight;

        public bool HasMainBackLight;

        public bool HasMainBackLight2;
    }
}
