namespace TubeBase.SystemQueues
{
    /// <summary>
    /// Delegate method which will process the container if contents can't be solved in one batch
    /// </summary>
    public delegate void ReachedSignalDelegate(nqSignalEntry signal , long aCurrentCameraPosition , long aPosition);
    /// <summary>
    /// Who was the writer of the input queue
    /// </summary>
    public enum EntrySource
    {
        /// <summary>
        /// Last finished inspection
        /// </summary>
        Inspection ,
        /// <summary>
        /// Last Referencepoint Measured
        /// </summary>
        Measurement ,
        /// <summary>
        /// Last starting or opening or stopping
        /// </summary>
        Workflow
    }

}
