/*
 * Writes a long as decimal text into an nqFixedString's character buffer through FromLong. Digits
 * are written right to left, with a leading '-' for negatives and a closing '\0'.
 */
using System;

namespace TubeBase
{
    public static class nqFixedStringExtensions
    {
        private static void ConvertLongByte(long val, byte[] longBuffer)
        {
            var charCount = (long)Math.Pow(10, longBuffer.Length - 1);
            if (val >= (charCount * 10))
                throw new ArgumentException("Value will not fit in output buffer");
            int index = 1;
            for (var i = charCount; i > val; i /= 10)
            {
                longBuffer[longBuffer.Length - index] = 0;
                index++;
            }
            while (val > 0)
            {
                longBuffer[(longBuffer.Length - index)] = bytes[(val % 10)];
                val /= 10;
                index++;
            }
        }

        private static unsafe void ConvertLong(long val, char* longBuffer, int longBuffer_Length)
        {
            var m = Math.Pow(10, longBuffer_Length - 1);
            // 10^(200-1) exceeds long.MaxValue, so the cap applies and values of
            // 9223372036854775800 or more are rejected.
            var charCount = (m < Int64.MaxValue) ? (long)m : (Int64.MaxValue / 10);
            if (val >= (charCount * 10))
                throw new ArgumentException("Value will not fit in output buffer");
            int index = 0;

            longBuffer[0] = '\0';

            // Digit count plus one slot for a sign or a lone '0': -42 gives length 3, written as
            // '-', '4', '2' with '\0' at index 3.
            int length = (val <= 0) ? 1 : 0;
            for (var v = val; v != 0; v /= 10)
                length++;
            if (val < 0)
                longBuffer[0] = '-';
            if (val == 0)
                longBuffer[0] = '0';
            while (val != 0)
            {
                // Math.Abs handles the negative remainders C# gives for negative values, e.g. -42
                // % 10 = -2.
                longBuffer[(length - index - 1)] = chars[Math.Abs(val % 10)];
                val /= 10;
                index++;
            }
            longBuffer[length] = '\0';
        }

        private unsafe static void ConvertLong(long val, nqFixedString aString)
        {
            // Treats the target as 200 characters, while at most 20 characters plus '\0' are
            // written.
            ConvertLong(val, aString.str, 200);
        }


        public static void FromLong(this nqFixedString aString, long aValue)
        {
            ConvertLong(aValue, aString);
        }
        static byte[] bytes = new byte[] { 48, 49, 50, 51, 52, 53, 54, 55, 56, 57 };
        static char[] chars = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
    }
}
