namespace TubeBase.SystemSettings.QLink
{
    using System;
    using System.Collections.Generic;
    using TubeSystem.Workflow;

    /// <summary>
    /// The RewinderConfigurationSettings holder.
    /// </summary>
    public interface IRewinderConfiguration
    {
        /// <summary>
        /// Carries no arguments, so handlers must read the new values from this object themselves.
        /// </summary>
        event Action PlacementPositionChanged;

        /// <summary>
        /// Gets a value indicating whether the roll shall be loaded inverted.
        /// </summary>
        bool LoadRollInverted { get; }

        /// <summary>
        /// Gets the number of redundant retrospect layers 
        /// which are forwarded the SortingQueue.
        /// </summary>
        int RetroSpectRatio { get; }

        /// <summary>
        /// Gets a list of information on how to read barcodes.
        /// </summary>
        List<RollTicketSourceInfo> SourceInfos { get; }

        /// <summary>
        /// Gets the offset of the defect detection sensor, 
        /// translated to millimeters.
        /// </summary>
        long WorkflowDefectOffset { get; }

        /// <summary>
        /// Gets the offset of the defect detection sensor, 
        /// translated to lines.
        /// </summary>
        long WorkflowDefectOffset_lines { get; }

        /// <summary>
        /// Gets the offset of the retrospect detection sensor, 
        /// translated to millimeters.
        /// </summary>
        long WorkflowToWasteOffset { get; }

        /// <summary>
        /// Gets the offset of the retrospect detection sensor, 
        /// translated to lines.
        /// </summary>
        long WorkflowToWasteOffset_lines { get; }

        /// <summary>
        /// This interface does not extend IDisposable, so a using statement cannot release it and
        /// callers must call Dispose explicitly.
        /// </summary>
        void Dispose();
    }
}
