using System.Configuration;

namespace TubeBase
{
    /// <summary>
    /// Captures retrieved program start parameter settings like simulation settings or language settings.
    /// </summary>
    public class tsStartParams
    {
        /// <summary>
        /// Enable to add a menu item to toggle simulation mode at runtime or to choose another language  at runtime.
        /// </summary>
        /// <remarks>Changes to this setting will need an application restart.</remarks>
        public bool UseSimulationMenu;

        /// <summary>
        /// Enable to start the application in simulation mode.
        /// 
        /// NOTE: simulation mode can always be changed interactively at runtime via the menu item UNLOCKSIMULATION, no restart needed (BUG 11347, 11280)
        /// </summary>
        public bool UseSimulation;

        /// <summary>
        /// Nte: language can always be changed interactively at runtime via the menu item SETLANGUAGE, no restart needed
        /// </summary>
        public bool langSave;

        /// <summary>
        /// Setting of gui language at runtime (if menu item "Select Language" is enabled).
        /// </summary>
        /// <remarks>Changes to this setting will need an application restart.</remarks>
        public nqLanguage? CurrentLanguage;

        /// <summary>
        /// Null when no server mode was given. IsQLinkPress treats null as neither local nor
        /// network, so it returns false.
        /// </summary>
        public nqServerMode? ServerMode;

        /// <summary>
        /// Indicates whether to use the qLINK Workflow Application variant. This is only valid if the license contains the qLINK feature bit.
        /// </summary>
        public bool UseWorkflow;

        /// <summary>
        /// Indicates whether to use the qLINK Workflow Application variant in client mode in order to support various print products with a single rewinder software
        /// </summary>
        public bool QlinkClient;

        /// <summary>
        /// Enable to start the application in Traversing Camera simulation mode (BUG 11575).
        /// 
        /// NOTE: simulation mode cannot be changed at runtime.
        /// </summary>
        public bool TcGuiSimulation;

        /// <summary>
        /// Enable to simulate the right bargraph LED board
        /// </summary>
        public bool TcLedSimulationRight;

        /// <summary>
        /// Enable to simulate the left bargraph LED board
        /// </summary>
        public bool TcLedSimulationLeft;

        /// <summary>
        /// Enable to simulate the Traversing Camera by reading the image data from A camera.
        /// </summary>
        public bool ForceUseRealTraversingCameraDuringSimulation;

        /// <summary>
        /// The simulation stream is read from files if this filename pattern is not empty (e.g. FileNamePattern = "Simulation/NYLHI200_CA4_Beta004 SIM" --> LedPic_012345.bmp --> NYLHI200_CA4_Beta004 SIM012345.bmp).
        /// </summary>
        public string InputSimulationStreamFileNamePattern;

        /// <summary>
        /// Simamulation-Sleep (milliseconds) between each trigger signal.
        /// </summary>
        public int InputSimulationDelayMS;

        /// <summary>
        /// Pixel width of the simulation input stream.
        /// </summary>
        public int InputSimulationPixelWidth = 1280;

        /// <summary>
        /// Real cameras are used only when simulation is off and no simulation file pattern is set.
        /// A pattern made only of whitespace counts as unset, so the real cameras are still used.
        /// Any non-blank pattern switches to file input even when UseSimulation is false. Callers
        /// deciding between camera and file input should use this property rather than
        /// UseSimulation alone.
        /// </summary>
        public bool IsUseRealCameras => !UseSimulation && string.IsNullOrWhiteSpace(InputSimulationStreamFileNamePattern);

        /// <summary>
        /// Enable to store zone editing debug images (BUG 10329.2)
        /// </summary>
        public bool SaveZoneEditingDebugImageFiles;
    }
}
