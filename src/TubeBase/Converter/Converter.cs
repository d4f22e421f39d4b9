/*
 * Generic base for two-way value converters, with one lazily shared instance per concrete type I,
 * plus a helper that turns a real number into an odd integer.
 */
using System;

namespace TubeBase.Converter
{
    public abstract class Converter<I, S, T> : IConverter where I : new()
    {
        protected static I instance = new I();

        public static I Instance => instance;

        public abstract T Convert(S value);

        public abstract S ConvertBack(T value);

        /// <summary>
        /// Truncates toward zero and then bumps even results up by one: 4.7 gives 4 and then 5,
        /// while 5.9 gives 5 unchanged.
        /// </summary>
        public static int NearestOdd(double number)
        {
            int intNumber = (int)number;
            if (intNumber % 2 == 0)
            {   // even number - make odd
                intNumber++;
            }
            return intNumber;
        }
    }
}
