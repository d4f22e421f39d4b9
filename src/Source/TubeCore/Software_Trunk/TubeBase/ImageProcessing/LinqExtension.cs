using System;

namespace TubeBase.LinqExtensions
{
    /// <summary>
    /// Tolerance based interface
    /// </summary>
    /// <typeparam name="T">Type of the extension</typeparam>
    public interface IComparableWithTolerance<V, T>
    {
        /// <summary>
        /// Is it lower then a given value?
        /// </summary>
        /// <returns>true if current point is less than the given point. Otherwise false</returns>
        bool IsLowerThan(V other);

        /// <summary>
        /// Is it greater then a given value?
        /// </summary>
        /// <returns>true if current point is greater tan the given point. Otherwise false</returns>
        bool IsGreaterThan(V other);

        /// <summary>
        /// We allow a tolerance while comparing
        /// </summary>
        /// <param name="other">A given value</param>
        /// <param name="t">Tolerance threshold</param>
        /// <returns></returns>
        bool MinusToleranceIsLowerThan(V other, T t);

        /// <summary>
        /// We allow a tolerance while comparing
        /// </summary>
        /// <param name="other">A given value</param>
        /// <param name="t">Tolerance threshold</param>
        /// <returns></returns>
        bool MinusToleranceIsGreaterThan(V other, T t);

        /// <summary>
        /// We allow a tolerance while comparing
        /// </summary>
        /// <param name="other">A given value</param>
        /// <param name="t">Tolerance threshold</param>
        /// <returns></returns>
        bool PlusToleranceIsLowerThan(V other, T t);

        /// <summary>
        /// We allow a tolerance while comparing
        /// </summary>
        /// <param name="other">A given value</param>
        /// <param name="t">Tolerance threshold</param>
        /// <returns></returns>
        bool PlusToleranceIsGreaterThan(V other, T t);

        /// <summary>
        /// Current Value
        /// </summary>
        T Value { get; }

        /// <summary>
        /// This will be the minimum value
        /// </summary>
        T MinValue { get; }

        /// <summary>
        /// This will be the maximum value
        /// </summary>
        T MaxValue { get; }

        /// <summary>
        /// Take the minimum of current with other
        /// </summary>
        /// <param name="other">Other value</param>
        /// <returns>Value of the minimum</returns>
        T Min(T other);

        /// <summary>
        /// Take the maximum fo the current and the other
        /// </summary>
        /// <param name="other">Other value</param>
        /// <returns>Value of the maximum</returns>
        T Max(T other);

        /// <summary>
        /// Take the Median of current and other
        /// </summary>
        /// <param name="one">Value of one</param>
        /// <param name="other">Value of the other</param>
        /// <returns>Value of the median</returns>
        T Median(T one, T other);

        /// <summary>
        /// Returns the absolute difference of the current and the other
        /// </summary>
        /// <param name="one"> Value of one</param>
        /// <param name="other">Value of the other</param>
        /// <returns></returns>
        T AbsDiff(T one, T other);

        /// <summary>
        /// Is one Value lower than other?
        /// </summary>
        /// <param name="one">Value of one</param>
        /// <param name="other">Value of the other</param>
        /// <returns>Boolean</returns>
        bool IsLowerThan(T one, T other);
    }
}
