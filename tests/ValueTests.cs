/*
 * Checks arithmetic, bitwise, comparison and conversion instructions on boxed numeric operands.
 * The cases cover mixed widths, signed against unsigned readings, checked overflow, division
 * faults, NaN and operands that are refused. Each case goes through Run, which uses a fresh
 * machine for each instruction, so no state carries between assertions.
 */
using System;
using System.Reflection.Emit;
using Xunit;

public class ValueTests
{
    /// <summary>
    /// Pushes the values in order, runs the instruction and pops the result.
    /// </summary>
    internal static object Run(OpCode opCode, params object[] values)
    {
        var machine = new StackMachine();
        foreach (var value in values)
        {
            machine.Push(value);
        }
        machine.Execute(opCode);
        return machine.Pop();
    }

    [Fact]
    public void Arithmetic()
    {
        Assert.Equal(7, Run(OpCodes.Sub, 10, 3));
        // A long mixed with an int gives a long.
        Assert.Equal(30L, Run(OpCodes.Mul, 5L, 6));
        Assert.Equal(6f, Run(OpCodes.Mul, 2f, 3f));
        Assert.Equal(2.5, Run(OpCodes.Div, 5.0, 2.0));
        Assert.Equal(1, Run(OpCodes.Rem, 7, 3));
        Assert.Equal(-4, Run(OpCodes.Neg, 4));
    }

    [Fact]
    public void BitwiseAndShifts()
    {
        Assert.Equal(0b1000, Run(OpCodes.And, 0b1100, 0b1010));
        Assert.Equal(0b1110L, Run(OpCodes.Or, 0b1100L, 0b1010));
        Assert.Equal(0b0110, Run(OpCodes.Xor, 0b1100, 0b1010));
        Assert.Equal(-1, Run(OpCodes.Not, 0));
        // Shift counts wrap: 33 & 31 is 1 for an int, and 66 & 63 is 2 for a long, so 4L >> 2 is
        // 1.
        Assert.Equal(2, Run(OpCodes.Shl, 1, 33));
        Assert.Equal(1L, Run(OpCodes.Shr, 4L, 66));
    }

    [Fact]
    public void Comparison()
    {
        Assert.Equal(1, Run(OpCodes.Ceq, 3, 3L));
        Assert.Equal(0, Run(OpCodes.Ceq, 3, 4));
        Assert.Equal(1, Run(OpCodes.Cgt, 2.5f, 2));
        Assert.Equal(0, Run(OpCodes.Clt, 2.5, 2));
    }

    [Fact]
    public void Conversions()
    {
        // Narrowing keeps the low bits: 300 is 0x12C, leaving 0x2C = 44, and 255 as a signed byte
        // is -1.
        Assert.Equal(44, Run(OpCodes.Conv_U1, 300));
        Assert.Equal(-1, Run(OpCodes.Conv_I1, 255));
        Assert.Equal(4294967295L, Run(OpCodes.Conv_U8, -1));
        Assert.Equal(3f, Run(OpCodes.Conv_R4, 3L));
        // Floating values truncate toward zero, so -3.9 becomes -3 and 3.5f becomes 3.
        Assert.Equal(-3, Run(OpCodes.Conv_I4, -3.9));
        Assert.Equal(3L, Run(OpCodes.Conv_Ovf_I8, 3.5f));
        // Read as unsigned, -1 is 4294967295, which fits in 32 unsigned bits and comes back as the
        // same bits, -1.
        Assert.Equal(-1, Run(OpCodes.Conv_Ovf_U4_Un, -1));
        Assert.Equal(4294967295.0, Run(OpCodes.Conv_R_Un, -1));
    }

    [Fact]
    public void CheckedAndUnsignedOverflow()
    {
        Assert.Throws<OverflowException>(() => Run(OpCodes.Sub_Ovf_Un, 1u, 2u));
        // The unchecked forms wrap instead: 1 - 2 is -1, int.MinValue - 1 is int.MaxValue, and
        // 65536 * 65536 = 2^32 leaves 0.
        Assert.Equal(-1, Run(OpCodes.Sub, 1u, 2u));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Sub_Ovf, int.MinValue, 1));
        Assert.Equal(int.MaxValue, Run(OpCodes.Sub, int.MinValue, 1));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Mul_Ovf_Un, 65536u, 65536u));
        Assert.Equal(0, Run(OpCodes.Mul, 65536u, 65536u));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Mul_Ovf, long.MaxValue, 2L));
        Assert.Equal(int.MinValue, Run(OpCodes.Neg, int.MinValue));
    }

    [Fact]
    public void DivisionByZeroAndMinValueByMinusOne()
    {
        Assert.Throws<DivideByZeroException>(() => Run(OpCodes.Div, 1, 0));
        Assert.Throws<DivideByZeroException>(() => Run(OpCodes.Rem_Un, 1L, 0L));
        // MinValue divided by -1 overflows rather than dividing by zero, while a double division
        // by zero gives infinity.
        Assert.Throws<OverflowException>(() => Run(OpCodes.Div, int.MinValue, -1));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Rem, long.MinValue, -1L));
        Assert.Equal(double.PositiveInfinity, Run(OpCodes.Div, 1.0, 0.0));
    }

    [Fact]
    public void SignedAgainstUnsigned()
    {
        Assert.Equal(-2, Run(OpCodes.Div, -4, 2));
        // As unsigned, -4 is 4294967292 and -1 is 4294967295, so div.un gives 2147483646 and
        // rem.un gives 5.
        Assert.Equal(2147483646, Run(OpCodes.Div_Un, -4, 2));
        Assert.Equal(-1, Run(OpCodes.Rem, -1, 10));
        Assert.Equal(5, Run(OpCodes.Rem_Un, -1, 10));
        Assert.Equal(-4, Run(OpCodes.Shr, -8, 1));
        Assert.Equal(0x7FFFFFFC, Run(OpCodes.Shr_Un, -8, 1));
        Assert.Equal(long.MaxValue, Run(OpCodes.Shr_Un, -1L, 1));
        Assert.Equal(0, Run(OpCodes.Clt_Un, -1, 1));
        Assert.Equal(1, Run(OpCodes.Clt, -1, 1));
    }

    [Fact]
    public void NaNIsUnordered()
    {
        Assert.Equal(0, Run(OpCodes.Ceq, double.NaN, double.NaN));
        Assert.Equal(0, Run(OpCodes.Clt, float.NaN, 1f));
        // With NaN involved, ceq and clt give 0, but clt.un counts the unordered pair as true.
        Assert.Equal(1, Run(OpCodes.Clt_Un, 1.0, double.NaN));
    }

    [Fact]
    public void CheckedConversionRange()
    {
        Assert.Equal(127, Run(OpCodes.Conv_Ovf_I1, 127));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I1, 128));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_U4, -1));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I1_Un, -1));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I4_Un, -1L));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_U1, 256f));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I8, double.NaN));
    }

    [Fact]
    public void UnknownInstructionsAndOperandsAreRefused()
    {
        Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Add, 1, 2));
        Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Rem, 1.0, 2.0));
        Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Not, 1f));
        // A string fails at Push with ArgumentException before any instruction runs.
        Assert.Throws<ArgumentException>(() => Run(OpCodes.Conv_Ovf_I4, "text"));
    }
}
