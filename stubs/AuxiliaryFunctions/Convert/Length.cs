// Stand-in for the maker's AuxiliaryFunctions assembly: Convert.Length, metric and imperial lengths.
namespace AuxiliaryFunctions.Convert
{
    public static class Length
    {
        private const double MillimetersPerInch = 25.4;
        private const double MetersPerFoot = 0.3048;

        public static double From_mm_To_inch(double aValue) => aValue / MillimetersPerInch;

        public static double From_inch_To_mm(double aValue) => aValue * MillimetersPerInch;

        public static double From_m_To_ft(double aValue) => aValue / MetersPerFoot;

        public static double From_ft_To_m(double aValue) => aValue * MetersPerFoot;
    }
}
