using System;
using System.Reflection;

public partial class StackMachine
{
    /// <summary>
    /// Computes a - b for the type picked by ResolveTypeCode. Any other type code throws
    /// InvalidOperationException.
    /// </summary>
    private unsafe Operand Subtract(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        var typeCode = ResolveTypeCode(a, b);
        switch (typeCode)
        {
            case TypeCode.Int32:
                return new Int32Value(SubtractInt32(a, b, checkOverflow, isUnsigned));
            case TypeCode.UInt32: // native pointer, 32-bit
            {
                var result = SubtractInt32(a, b, checkOverflow, isUnsigned);
                // The operand whose type code differs from the resolved one is not the pointer, so
                // the other one is used. The result keeps that pointer's CLR type.
                var pointer = a.GetTypeCode() != typeCode ? (PointerValue)b : (PointerValue)a;
                var ptr = new IntPtr(result);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetClrType()), pointer.GetClrType());
            }
            case TypeCode.Int64:
                return new Int64Value(SubtractInt64(a, b, checkOverflow, isUnsigned));
            case TypeCode.UInt64: // native pointer, 64-bit
            {
                var result = SubtractInt64(a, b, checkOverflow, isUnsigned);
                var pointer = a.GetTypeCode() != typeCode ? (PointerValue)b : (PointerValue)a;
                // In a 32-bit process, IntPtr(long) throws OverflowException when the difference
                // does not fit in 32 bits.
                var ptr = new IntPtr(result);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetClrType()), pointer.GetClrType());
            }
            case TypeCode.Single:
            {
                var aVal = (isUnsigned ? a.Dereference() : a).ToSingle();
                var bVal = (isUnsigned ? b.Dereference() : b).ToSingle();
                return new SingleValue(aVal - bVal);
            }
            case TypeCode.Double:
            {
                var aVal = (isUnsigned ? a.Dereference() : a).ToDouble();
                var bVal = (isUnsigned ? b.Dereference() : b).ToDouble();
                return new DoubleValue(aVal - bVal);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Returns the 32-bit difference. With isUnsigned, the values are subtracted as uint and the
    /// bits are returned as int.
    /// </summary>
    private static int SubtractInt32(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        if (isUnsigned)
        {
            var aVal = a.ToUInt32();
            var bVal = b.ToUInt32();
            // Checked unsigned subtraction throws OverflowException whenever b > a, e.g. 1u - 2u.
            // Unchecked, it wraps to 0xFFFFFFFF.
            var result = checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
            // Reinterprets the bits, so 0xFFFFFFFF comes back as -1.
            return unchecked((int)result);
        }
        else
        {
            var aVal = a.ToInt322();
            var bVal = b.ToInt322();
            // With checkOverflow, int.MinValue - 1 throws OverflowException. Otherwise it wraps to
            // int.MaxValue.
            return checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
        }
    }

    /// <summary>
    /// Same rules as SubtractInt32, over 64 bits.
    /// </summary>
    private static long SubtractInt64(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        if (isUnsigned)
        {
            var aVal = a.ToUInt64();
            var bVal = b.ToUInt64();
            var result = checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
            return unchecked((long)result);
        }
        else
        {
            var aVal = a.ToInt642();
            var bVal = b.ToInt642();
            return checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
        }
    }

    /// <summary>
    /// Computes a * b for the resolved type. With checkOverflow, an integer product outside the
    /// range of the chosen signedness throws OverflowException.
    /// </summary>
    private Operand Multiply(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        switch (ResolveTypeCode(a, b))
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    var aVal = a.ToUInt32();
                    var bVal = b.ToUInt32();
                    // 65536u * 65536u overflows uint: checked it throws, unchecked it gives 0.
                    var result = checkOverflow ? checked(aVal * bVal) : unchecked(aVal * bVal);
                    return new Int32Value(unchecked((int)result));
                }
                else
                {
                    var aVal = a.ToInt322();
                    var bVal = b.ToInt322();
                    var result = checkOverflow ? checked(aVal * bVal) : unchecked(aVal * bVal);
                    return new Int32Value(result);
                }
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    var aVal = a.ToUInt64();
                    var bVal = b.ToUInt64();
                    var result = checkOverflow ? checked(aVal * bVal) : unchecked(aVal * bVal);
                    return new Int64Value(unchecked((long)result));
                }
                else
                {
                    var aVal = a.ToInt642();
                    var bVal = b.ToInt642();
                    var result = checkOverflow ? checked(aVal * bVal) : unchecked(aVal * bVal);
                    return new Int64Value(result);
                }
            case TypeCode.Single:
            {
                var aVal = (isUnsigned ? a.Dereference() : a).ToSingle();
                var bVal = (isUnsigned ? b.Dereference() : b).ToSingle();
                float result = aVal * bVal;
                return new DoubleValue(result);
            }
            case TypeCode.Double:
            {
                var aVal = (isUnsigned ? a.Dereference() : a).ToDouble();
                var bVal = (isUnsigned ? b.Dereference() : b).ToDouble();
                return new DoubleValue(aVal * bVal);
            }
            default: // pointers and unsupported types
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Takes no overflow flag. Integer division by zero throws DivideByZeroException, and signed
    /// MinValue / -1 throws OverflowException. Float division by zero gives infinity or NaN
    /// instead.
    /// </summary>
    private Operand Divide(Operand a, Operand b, bool isUnsigned)
    {
        switch (ResolveTypeCode(a, b))
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    var aVal = a.ToUInt32();
                    var bVal = b.ToUInt32();
                    // Unsigned division of the same bits differs from signed: 0xFFFFFFFC / 2 is
                    // 0x7FFFFFFE (2147483646), where -4 / 2 is -2.
                    return new Int32Value(unchecked((int)(aVal / bVal)));
                }
                else
                {
                    var aVal = a.ToInt322();
                    var bVal = b.ToInt322();
                    return new Int32Value(aVal / bVal);
                }
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    var aVal = a.ToUInt64();
                    var bVal = b.ToUInt64();
                    return new Int64Value(unchecked((long)(aVal / bVal)));
                }
                else
                {
                    var aVal = a.ToInt642();
                    var bVal = b.ToInt642();
                    return new Int64Value(aVal / bVal);
                }
            case TypeCode.Single:
            {
                var aVal = (isUnsigned ? a.Dereference() : a).ToSingle();
                var bVal = (isUnsigned ? b.Dereference() : b).ToSingle();
                return new SingleValue(aVal / bVal);
            }
            case TypeCode.Double:
            {
                var aVal = (isUnsigned ? a.Dereference() : a).ToDouble();
                var bVal = (isUnsigned ? b.Dereference() : b).ToDouble();
                return new DoubleValue(aVal / bVal);
            }
            default: // pointers and unsupported types
                throw new InvalidOperationException();
        }
    }
}
