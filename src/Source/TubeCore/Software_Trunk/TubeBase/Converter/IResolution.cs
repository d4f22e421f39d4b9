/// <summary>
/// Diese Datei ist eine Hilfsdatei um die weiteren Bereiche (Hardware oder Software) möglichst eng anzubinden.
/// Converter werden in den Abschnitten der Software benötigt, bei denen die Umrechnung von den Encoder-Pulsen in mm oder mm in Pixel oder umgekehrt notwendig ist. Die Encoderauflösung in mm wird von den Zylindern bestimmt und kann direkt nicht vom Programm beeinflusst werden. Je nach Kamerafeinheit und Rechenstaltfeinheit ergibt sich eine andere Zeilenauflösung in mm. 
/// 
/// </summary>
namespace TubeBase.Converter
{
    /// <summary>
    /// Each implementation sets the unit, for example the encoder resolution in mm, as the file
    /// summary describes.
    /// </summary>
    public interface IResolution
    {
        /// <summary>
        /// Liefert den relevanten Wert
        /// </summary>
        double Value { get; }
    }
}
