namespace TubeBase.ImageProcessing
{
    using System.Drawing;

    /// <summary>Task-объект для проверки равенства двух цветов без учета канала прозрачности</summary>
    public class CompareEqualsColorWithoutAlpha : ICompareOperator<Color, Color>
    {
        /// <summary>Метод, совершающий проверку равенства двух цветов без учета канала прозрачности</summary>
        /// <param name="value">Первый цвет, без учета канала прозрачности</param>
        /// <param name="valueToCompare">Второй цвет, без учета канала прозрачности</param>
        /// <returns>True - первый цвет равен второму, false - в противном случае</returns>
        public bool Compare(Color value, Color valueToCompare)
        {
            int argb0 = value.ToArgb();
            uint argb1 = (uint)valueToCompare.ToArgb();

            // The left shift drops alpha, and the unsigned right shift refills with zeros, leaving
            // 0x00RRGGBB.
            var val0 = argb0 << 8 >>> 8;
            // A right shift on uint is already logical. So 0x80FF0000 and 0xFFFF0000 both become
            // 0x00FF0000 and compare equal.
            var val1 = (int)(argb1 << 8 >> 8);

            return val0 == val1;
        }
    }
}
