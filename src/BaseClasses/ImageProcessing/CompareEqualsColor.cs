namespace TubeBase.ImageProcessing
{
    using System.Drawing;

    /// <summary>Task-объект для проверки равенства двух цветов</summary>
    public class CompareEqualsColor : ICompareOperator<Color, Color>
    {
        /// <summary>Проверяет равенство двух цветов</summary>
        /// <param name="value">Первый цвет для проверки</param>
        /// <param name="valueToCompare">Второй цвет для проверки</param>
        /// <returns>true - первый цвет равен второму, false - в противном случае</returns>
        public bool Compare(Color value, Color valueToCompare) =>
            value == valueToCompare;
    }
}
