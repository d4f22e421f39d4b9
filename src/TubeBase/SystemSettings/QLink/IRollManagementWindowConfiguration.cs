namespace TubeBase.SystemSettings.QLink
{
    using TubeContracts.Enums;
    using TubeSystem.Objects.Orders;
    using TubeSystem.Workflow;
    using TubeSystem.Workflow.DirectoryQueues;

    /// <summary>
    /// Provides settings and state for the start rolls window.
    /// </summary>
    public interface IRollManagementWindowConfiguration
    {
        /// <summary>
        /// Gets the last loaded production.
        /// </summary>
        ProductionInfo JobInfo { get; }

        /// <summary>
        /// Gets the paper roll which was last loaded.
        /// </summary>
        RollTicket LoadedRoll { get; }

        /// <summary>
        /// Gets or sets a value indicating whether loading the roll shall be inverted (i.e. starting with the roll's ending) 
        /// </summary>
        bool LoadInverted { get; set; }

        /// <summary>
        /// Gets the current mode, independently from what the visual state the gui shows.
        /// </summary>
        QLinkOperationMode Mode { get; }

        /// <summary>
        /// Gets ordered, named lists of information on how to read barcodes.
        /// </summary>
        RollTicketSources RollTicketSources { get; }

        /// <summary>
        /// Gets a regex expression used to distinguish between barcode data categories. 
        /// </summary>
        string InputExpression { get; }

        /// <summary>
        /// Gets the capture group names in the regex expression.
        /// </summary>
        string[] NamedGroups { get; }

        /// <summary>
        /// Gets a value indicating whether a barcode scanner is used.
        /// </summary>
        bool UseBarcode { get; }
    }
}
