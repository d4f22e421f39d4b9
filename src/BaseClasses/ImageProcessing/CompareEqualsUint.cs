namespace TubeBase.ImageProcessing
{
    /// <summary>Task-объект для проверки равенства двух беззнаковых целых чисел</summary>
    public class CompareEqualsUint : ICompareOperator<uint, uint>
    {
        /// <summary>Проверяет равенство двух беззнаковых целых чисел</summary>
        /// <param name="value">Первое беззнаковое целое число для проверки</param>
        /// <param name="valueToCompare">Второе беззнаковое целое число для проверки</param>
        /// <returns>true - pixelValue равно valueToCompare, false - в противном случае</returns>
        public bool Compare(uint value, uint valueToCompare) =>
            value == valueToCompare;
    }
}
