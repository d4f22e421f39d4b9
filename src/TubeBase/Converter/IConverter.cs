namespace TubeBase.Converter
{
    /// <summary>
    /// Marker of the unit converters (see <see cref="Converter{I, S, T}"/>).
    /// </summary>
    public interface IConverter
    {
    }
}
