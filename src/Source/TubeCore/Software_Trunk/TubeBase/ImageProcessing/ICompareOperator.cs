namespace TubeBase.ImageProcessing
{
    /// <summary>
    /// Compare operators are useful for [blob filtering]. Blob filtering is a process by which
    /// we get rid of certain redundant blobes from an object map.
    /// For example, those that have very low intensity
    /// </summary>
    /// <typeparam name="T">Generic type for an level value of a blob</typeparam>
    /// <typeparam name="S">Generic type for a comparing value </typeparam> 
    public interface ICompareOperator <T,S>
    {
        /// <summary>
        /// It will compare if current value is greater then the threshold value.
        /// </summary>
        /// <param name="value"> Current value of a channel/level </param>
        /// <param name="valueToCompare"> Threshold value </param>
        /// <returns> true, if current value is greater than threshold, false otherwise</returns>
        bool Compare(T value , S valueToCompare );
    }

}
