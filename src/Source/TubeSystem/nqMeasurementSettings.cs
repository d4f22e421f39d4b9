namespace TubeBase
{
    /// <summary>
    /// The measurement (distance monitoring) settings of a job.
    /// </summary>
    public class nqMeasurementSettings
    {
    }
}
