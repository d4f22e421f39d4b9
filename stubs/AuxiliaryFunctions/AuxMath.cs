// Stand-in for the maker's AuxiliaryFunctions assembly: AuxMath.LimitValue, clamping a value into [min, max].
using System;

namespace AuxiliaryFunctions
{
    public static class AuxMath
    {
        public static T LimitValue<T>(this T aValue, T aMin, T aMax) where T : IComparable<T>
        {
            if (aValue.CompareTo(aMin) < 0)
            {
                return aMin;
            }
            if (aValue.CompareTo(aMax) > 0)
            {
                return aMax;
            }
            return aValue;
        }
    }
}
