// Stand-in for the maker's AuxiliaryFunctions assembly: Convert.Color, colours to and from ARGB numbers and hex text.
using System.Globalization;

namespace AuxiliaryFunctions.Convert
{
    public static class Color
    {
        public static System.Windows.Media.Color FromUIntToColor(uint aArgb)
        {
            return System.Windows.Media.Color.FromArgb((byte)(aArgb >> 24), (byte)(aArgb >> 16), (byte)(aArgb >> 8), (byte)aArgb);
        }

        public static uint FromColorToUInt(System.Windows.Media.Color aColor)
        {
            return ((uint)aColor.A << 24) | ((uint)aColor.R << 16) | ((uint)aColor.G << 8) | aColor.B;
        }

        /// "RRGGBB" (opaque) or "AARRGGBB", without the leading '#'.
        public static System.Drawing.Color GdiColorFromHexString(string aHex)
        {
            uint argb = uint.Parse(aHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (aHex.Length <= 6)
            {
                argb |= 0xFF000000;
            }
            return System.Drawing.Color.FromArgb(unchecked((int)argb));
        }
    }
}
