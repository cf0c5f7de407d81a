/*
 * Carries out a stack machine's remainder, bitwise, shift, negation and comparison operations on
 * Operand values, and returns each result as a new Int32Value, Int64Value, SingleValue or
 * DoubleValue. Remainder, the shifts, BitwiseNot and Negate pick their branch from the first
 * operand's TypeCode alone. The three binary bitwise methods ask ResolveTypeCode for a type from
 * both operands, and Compare converts both sides to the widest type present. Unsigned variants
 * convert to uint or ulong and cast the result back into the signed wrapper. An unhandled type
 * code ends in InvalidOperationException, except in Compare, which returns its fallback.
 */
using System;

public partial class StackMachine
{
    /// <summary>
    /// The right operand is converted to the left operand's width. C# % takes the sign of the
    /// dividend, so -7 % 3 gives -1, and a zero divisor throws DivideByZeroException.
    /// </summary>
    private Operand Remainder(Operand left, Operand right, bool isUnsigned)
    {
        TypeCode typeCode = left.GetTypeCode();
        if (typeCode == TypeCode.Int32)
        {
            if (isUnsigned)
            {
                uint leftuint = left.ToUInt32();
                uint rightuint = right.ToUInt32();
                // The uint remainder is cast back to int, which in an unchecked context turns
                // results above int.MaxValue into negative ints.
                return new Int32Value((int)(leftuint % rightuint));
            }
            int leftint = left.ToInt32();
            int rightint = right.ToInt32();
            return new Int32Value(leftint % rightint);
        }
        if (typeCode == TypeCode.Int64)
        {
            if (isUnsigned)
            {
                ulong leftulong = left.ToUInt64();
                ulong rightulong = right.ToUInt64();
                return new Int64Value((long)(leftulong % rightulong));
            }
            long leftlong = left.ToInt64();
            long rightlong = right.ToInt64();
            return new Int64Value(leftlong % rightlong);
        }
        // Reached for any left type other than Int32 or Int64, floating types included.
        throw new InvalidOperationException();
    }

    private Operand BitwiseXor(Operand left, Operand right)
    {
        // Integer cases act on the whole bit pattern, e.g. 6 ^ 3 gives 5.
        TypeCode typeCode = ResolveTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() ^ right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() ^ right.ToInt64());
            case TypeCode.Single:
                // Floating operands get no real bitwise result: 0 when IntPtr.Size is anything but
                // 4, NaN when it is 4, so the value depends on process bitness.
                return new SingleValue(IntPtr.Size != 4 ? 0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
        }
        throw new InvalidOperationException();
    }

    private Operand BitwiseOr(Operand left, Operand right)
    {
        TypeCode typeCode = ResolveTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                // For example 6 | 3 gives 7.
                return new Int32Value(left.ToInt32() | right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() | right.ToInt64());
            case TypeCode.Single:
                // Same bitness-dependent 0 or NaN as in BitwiseXor.
                return new SingleValue(IntPtr.Size != 4 ? 0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
        }
        throw new InvalidOperationException();
    }

    private Operand BitwiseAnd(Operand left, Operand right)
    {
        TypeCode typeCode = ResolveTypeCode(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
                // For example 6 & 3 gives 2.
                return new Int32Value(left.ToInt32() & right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() & right.ToInt64());
            case TypeCode.Single:
                // Same bitness-dependent 0 or NaN as in BitwiseXor.
                return new SingleValue(IntPtr.Size != 4 ? 0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// The result is always -1, 0 or 1. If neither type is Object, Double, Single, Int64 or Int32,
    /// or a floating operand is NaN, the clamped fallback is returned.
    /// </summary>
    private int Compare(Operand left, Operand right, bool isUnsigned, int fallback)
    {
        int result = fallback;
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        // Object values are compared only by reference: the same reference or two nulls give 0,
        // otherwise -1 when the right value is non-null and 1 when it is null, without reaching
        // the clamp below.
        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            if (leftValue == rightValue)
                return 0;
            if (rightValue != null)
                return -1;
            return 1;
        }
        // Branches run from widest to narrowest type, so mixed operands meet in the widest one,
        // e.g. Int32 5 against Double 2.5 compares 5.0 with 2.5 and gives 1.
        if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            // A NaN leaves the operands unordered, so the result falls back.
            double leftdouble = left.ToDouble();
            double rightdouble = right.ToDouble();
            if (!double.IsNaN(leftdouble) && !double.IsNaN(rightdouble))
                result = leftdouble.CompareTo(rightdouble);
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            float leftfloat = left.ToSingle();
            float rightfloat = right.ToSingle();
            if (!float.IsNaN(leftfloat) && !float.IsNaN(rightfloat))
                result = leftfloat.CompareTo(rightfloat);
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            // The unsigned flag only matters for the integer branches.
            if (isUnsigned)
                result = left.ToUInt64().CompareTo(right.ToUInt64());
            else
                result = left.ToInt64().CompareTo(right.ToInt64());
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            if (isUnsigned)
                result = left.ToUInt32().CompareTo(right.ToUInt32());
            else
                result = left.ToInt32().CompareTo(right.ToInt32());
        }
        // CompareTo only promises a sign, so any magnitude is reduced to its sign, e.g. a fallback
        // of 5 comes back as 1.
        if (result < 0)
            result = -1;
        else if (result > 0)
            result = 1;
        return result;
    }

    private Operand BitwiseNot(Operand operand)
    {
        // Only integers are complemented, e.g. ~0 gives -1 and ~5 gives -6.
        TypeCode typeCode = operand.GetTypeCode();
        if (typeCode == TypeCode.Int32)
            return new Int32Value(~operand.ToInt32());
        if (typeCode == TypeCode.Int64)
            return new Int64Value(~operand.ToInt64());
        throw new InvalidOperationException();
    }

    private Operand Negate(Operand operand)
    {
        // In an unchecked context negating int.MinValue or long.MinValue returns the same value,
        // and floating negation flips the sign, turning 0.0 into -0.0.
        switch (operand.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(-operand.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(-operand.ToInt64());
            case TypeCode.Single:
                return new SingleValue(-operand.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-operand.ToDouble());
        }
        throw new InvalidOperationException();
    }

    private Operand ShiftRight(Operand value, Operand count, bool isUnsigned)
    {
        TypeCode typeCode = value.GetTypeCode();
        if (typeCode == TypeCode.Int32)
        {
            if (isUnsigned)
            {
                uint valueuint = value.ToUInt32();
                int shiftuint = count.ToInt32();
                // Masking with 31 keeps the count in 0..31, as C# does for int shifts, so 33
                // shifts by 1 and -1 by 31. The uint shift brings in zeros from the top.
                return new Int32Value((int)(valueuint >> (shiftuint & 31)));
            }
            int valueint = value.ToInt32();
            int shiftint = count.ToInt32();
            // The signed shift copies the sign bit, e.g. -8 >> 1 gives -4.
            return new Int32Value(valueint >> (shiftint & 31));
        }
        if (typeCode == TypeCode.Int64)
        {
            if (isUnsigned)
            {
                ulong valueulong = value.ToUInt64();
                int shiftulong = count.ToInt32();
                // Mask 63 matches the 64-bit width, and zeros enter from the top.
                return new Int64Value((long)(valueulong >> (shiftulong & 63)));
            }
            long valuelong = value.ToInt64();
            int shiftlong = count.ToInt32();
            return new Int64Value(valuelong >> (shiftlong & 63));
        }
        throw new InvalidOperationException();
    }

    private Operand ShiftLeft(Operand value, Operand count)
    {
        TypeCode typeCode = value.GetTypeCode();
        if (typeCode == TypeCode.Int32)
        {
            int valueint = value.ToInt32();
            int shiftint = count.ToInt32();
            // Bits shifted past the top are lost, e.g. 1 << 31 gives int.MinValue.
            return new Int32Value(valueint << (shiftint & 31));
        }
        if (typeCode == TypeCode.Int64)
        {
            long valuelong = value.ToInt64();
            int shiftlong = count.ToInt32();
            // The count is masked with 63 for the 64-bit width.
            return new Int64Value(valuelong << (shiftlong & 63));
        }
        throw new InvalidOperationException();
    }
}
