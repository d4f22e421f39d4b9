/*
 * Subclasses of ArithmeticalTask that each combine two channel values; every one except Complement
 * adds Bias and clamps the result to 0..255.
 */
using System;

namespace TubeBase.ImageProcessing
{
    public class Subtract : ArithmeticalTask
    {
        public Subtract()
        {
            // A Bias of 127 maps equal inputs to mid grey, so negative differences stay visible:
            // 100 - 150 + 127 = 77. The other classes keep the default Bias of 0 unless it is set.
            Bias = 127;
        }
        public override byte Operate(byte minuend, byte subtrahend)
        {
            return (byte)Math.Max(0, Math.Min(255, Bias + minuend - subtrahend));
        }
    }


    public class Add : ArithmeticalTask
    {
        public override byte Operate(byte summand, byte addend)
        {
            return (byte)Math.Max(0, Math.Min(255, Bias + summand + addend));
        }
    }

    public class Multiply : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte input2)
        {
            // The product clamps quickly: 20 * 20 = 400 becomes 255.
            return (byte)Math.Max(0, Math.Min(255, Bias + input1 * input2));
        }
    }

    public class Divide : ArithmeticalTask
    {
        public override byte Operate(byte numerator, byte divider)
        {
            // Uses integer division, and a divider of 0 is treated as 1.
            return (byte)Math.Max(0, Math.Min(255, Bias + numerator / Math.Max(1, (int)divider)));
        }
    }

    public class And : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte input2)
        {
            return (byte)Math.Max(0, Math.Min(255, Bias + (input1 & input2)));
        }
    }

    public class Xor : ArithmeticalTask
    {
        public override byte Operate(byte input1, byte input2)
        {
            return (byte) Math.Max(0, Math.Min(255, Bias + (input1 ^ input2)));
        }
    }

    public class Complement : ArithmeticalTask
    {
        public override byte Operate(byte input, byte unused)
        {
            // Ignores Bias and the second input and inverts all bits, so 0x0F becomes 0xF0.
            return (byte) ~input;
        }
    }
}
