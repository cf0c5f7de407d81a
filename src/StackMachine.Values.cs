/*
 * Defines the operands the stack machine's evaluation stack holds: an abstract contract, a base
 * class whose members throw InvalidOperationException or return neutral defaults, and concrete
 * classes for int, long, float and double values, unsigned readings of integer bits, and unmanaged
 * pointers. Instructions read an operand in the form they need through the To* members, which use
 * plain casts that truncate or wrap. ChangeType instead converts to a requested CLR type with
 * explicit overflow checks, and can first read integer bits as unsigned. AsUnsigned swaps a signed
 * integer operand for a class that reads the same bits as unsigned, so later floating-point reads
 * widen without sign.
 */
using System;
using System.Reflection;

public partial class StackMachine
{
    /// <summary>
    /// A value or reference on the evaluation stack, readable in each of the forms the
    /// instructions need.
    /// </summary>
    private abstract class Operand
    {
        public abstract Type GetClrType();

        public abstract TypeCode GetTypeCode();

        /// <summary>
        /// Integer operands return a new operand reading the same bits as unsigned; other operands
        /// return themselves through the base class.
        /// </summary>
        public abstract Operand AsUnsigned();

        public abstract Operand Clone();

        /// <summary>
        /// Returns the stored value boxed; a pointer operand returns its boxed
        /// System.Reflection.Pointer.
        /// </summary>
        public abstract object GetValue();

        public abstract void SetValue(object value);

        public abstract bool IsNull();

        public abstract bool ToBoolean();

        public abstract char ToChar();

        public abstract byte ToByte();

        public abstract sbyte ToSByte();

        public abstract short ToInt16();

        public abstract int ToInt32();

        public abstract long ToInt64();

        public abstract ushort ToUInt16();

        public abstract uint ToUInt32();

        public abstract ulong ToUInt64();

        public abstract float ToSingle();

        public abstract double ToDouble();

        public abstract IntPtr ToIntPtr();

        public abstract UIntPtr ToUIntPtr();

        public abstract unsafe void* ToVoidPointer();

        /// <summary>
        /// Implementations pick the target by an exact IntPtr or UIntPtr match, then by TypeCode,
        /// and throw ArgumentException for any target they do not list; conversions wrapped in
        /// checked throw OverflowException when the value does not fit.
        /// </summary>
        public abstract object ChangeType(Type type, bool fromUnsigned);
    }

    /// <summary>
    /// Gives every member a default, so each operand class overrides only the forms it holds. A
    /// form the operand does not have throws InvalidOperationException.
    /// </summary>
    private abstract class EmptyValue : Operand
    {
        /// <summary>
        /// Throws, so UInt32Value and UInt64Value, which do not override it, cannot report a CLR
        /// type.
        /// </summary>
        public override Type GetClrType()
        {
            throw new InvalidOperationException();
        }

        public override TypeCode GetTypeCode()
        {
            // Compare orders Object operands by reference.
            return TypeCode.Object;
        }

        /// <summary>
        /// Returning the same instance lets float, double, pointer and the unsigned-reading
        /// operands pass through an unsigned request unchanged.
        /// </summary>
        public override Operand AsUnsigned()
        {
            return this;
        }

        public override Operand Clone()
        {
            throw new InvalidOperationException();
        }

        public override object GetValue()
        {
            throw new InvalidOperationException();
        }

        public override void SetValue(object value)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// None of the classes here override this, so each of them reports false.
        /// </summary>
        public override bool IsNull()
        {
            return false;
        }

        public override bool ToBoolean()
        {
            throw new InvalidOperationException();
        }

        public override char ToChar()
        {
            throw new InvalidOperationException();
        }

        public override byte ToByte()
        {
            throw new InvalidOperationException();
        }

        public override sbyte ToSByte()
        {
            throw new InvalidOperationException();
        }

        public override short ToInt16()
        {
            throw new InvalidOperationException();
        }

        public override int ToInt32()
        {
            throw new InvalidOperationException();
        }

        public override long ToInt64()
        {
            throw new InvalidOperationException();
        }

        public override ushort ToUInt16()
        {
            throw new InvalidOperationException();
        }

        public override uint ToUInt32()
        {
            throw new InvalidOperationException();
        }

        public override ulong ToUInt64()
        {
            throw new InvalidOperationException();
        }

        public override float ToSingle()
        {
            throw new InvalidOperationException();
        }

        public override double ToDouble()
        {
            throw new InvalidOperationException();
        }

        public override IntPtr ToIntPtr()
        {
            throw new InvalidOperationException();
        }

        public override UIntPtr ToUIntPtr()
        {
            throw new InvalidOperationException();
        }

        public override unsafe void* ToVoidPointer()
        {
            throw new InvalidOperationException();
        }

        public override object ChangeType(Type type, bool fromUnsigned)
        {
            throw new InvalidOperationException();
        }
    }

    private sealed partial class Int32Value : EmptyValue
    {
        private int intValue;

        public Int32Value(int value)
        {
            this.intValue = value;
        }

        public override Type GetClrType() => typeof(int);

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int32;
        }

        public override Operand Clone()
        {
            return new Int32Value(this.intValue);
        }

        public override object GetValue()
        {
            return this.intValue;
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional inputs to the nearest even integer (2.5 gives 2),
        /// returns 0 for null, and throws OverflowException when the value is out of int range.
        /// </summary>
        public override void SetValue(object value)
        {
            this.intValue = Convert.ToInt32(value);
        }

        public override bool ToBoolean()
        {
            return this.intValue != 0;
        }

        public override char ToChar()
        {
            return (char)this.intValue;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.intValue;
        }

        public override short ToInt16()
        {
            return (short)this.intValue;
        }

        public override int ToInt32()
        {
            return this.intValue;
        }

        public override long ToInt64()
        {
            return this.intValue;
        }

        public override byte ToByte()
        {
            // Keeps the low 8 bits: 300 gives 44, and -1 gives 255.
            return (byte)this.intValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.intValue;
        }

        public override uint ToUInt32()
        {
            return (uint)this.intValue;
        }

        /// <summary>
        /// Widens through uint, so the result is zero-extended rather than sign-extended: -1 gives
        /// 4294967295, not UInt64.MaxValue.
        /// </summary>
        public override ulong ToUInt64()
        {
            return (uint)this.intValue;
        }

        /// <summary>
        /// Float has a 24-bit significand, so large ints round: 16777217 gives 16777216.
        /// </summary>
        public override float ToSingle()
        {
            return this.intValue;
        }

        public override double ToDouble()
        {
            return this.intValue;
        }

        public override IntPtr ToIntPtr()
        {
            // Sign-extends on 64-bit platforms, so -1 stays -1 as a native int.
            return new IntPtr(this.intValue);
        }

        public override UIntPtr ToUIntPtr()
        {
            // The uint cast reinterprets negative values: -1 becomes 0xFFFFFFFF.
            return new UIntPtr((uint)this.intValue);
        }

        public override Operand AsUnsigned()
        {
            return new UInt32Value((uint)this.intValue);
        }

        /// <summary>
        /// Without fromUnsigned the stored int is the signed source; with it, the unchecked
        /// branches below read the bits as uint first. Example: -1 to Int64 gives -1 normally and
        /// 4294967295 with fromUnsigned.
        /// </summary>
        public override object ChangeType(Type type, bool fromUnsigned)
        {
            if (type == typeof(IntPtr))
            {
                // IntPtr(int) is used on 32-bit platforms so the value is never passed through a
                // constructor that could reject a 64-bit argument.
                if (IntPtr.Size == 4)
                {
                    return new IntPtr(fromUnsigned ? checked((int)(uint)this.intValue) : this.intValue);
                }

                return new IntPtr(fromUnsigned ? (long)(uint)this.intValue : this.intValue);
            }

            if (type == typeof(UIntPtr))
            {
                // With fromUnsigned the bits are reinterpreted (-1 gives 0xFFFFFFFF); without it a
                // negative value throws OverflowException.
                return new UIntPtr(fromUnsigned ? (uint)this.intValue : checked((uint)this.intValue));
            }

            switch (Type.GetTypeCode(type))
            {
            case TypeCode.SByte:
                return fromUnsigned ? checked((sbyte)(uint)this.intValue) : checked((sbyte)this.intValue);
            case TypeCode.Byte:
                return fromUnsigned ? checked((byte)(uint)this.intValue) : checked((byte)this.intValue);
            case TypeCode.Int16:
                return fromUnsigned ? checked((short)(uint)this.intValue) : checked((short)this.intValue);
            case TypeCode.UInt16:
                return fromUnsigned ? checked((ushort)(uint)this.intValue) : checked((ushort)this.intValue);
            case TypeCode.Int32:
                return fromUnsigned ? checked((int)(uint)this.intValue) : this.intValue;
            case TypeCode.UInt32:
                // fromUnsigned reinterprets, so -1 gives 4294967295; the signed path rejects
                // negatives.
                return fromUnsigned ? (uint)this.intValue : checked((uint)this.intValue);
            case TypeCode.Int64:
                return fromUnsigned ? (long)(uint)this.intValue : this.intValue;
            case TypeCode.UInt64:
                // Both branches produce a uint that is then zero-extended to ulong, so results
                // never exceed UInt32.MaxValue.
                return (ulong)(fromUnsigned ? (uint)this.intValue : checked((uint)this.intValue));
            case TypeCode.Double:
                // Example: -1 gives -1.0 signed and 4294967295.0 with fromUnsigned.
                return fromUnsigned ? (double)(uint)this.intValue : (double)this.intValue;
            default:
                throw new ArgumentException();
            }
        }
    }

    private sealed class Int64Value : EmptyValue
    {
        private long longValue;

        public Int64Value(long value)
        {
            this.longValue = value;
        }

        public override Type GetClrType() => typeof(long);

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Int64;
        }

        public override Operand AsUnsigned()
        {
            return new UInt64Value((ulong)this.longValue);
        }

        public override Operand Clone()
        {
            return new Int64Value(this.longValue);
        }

        public override object GetValue()
        {
            return this.longValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToInt64 rounds fractional inputs to even, returns 0 for null, and throws
            // OverflowException when out of range.
            this.longValue = Convert.ToInt64(value);
        }

        public override bool ToBoolean()
        {
            return this.longValue != 0;
        }

        public override char ToChar()
        {
            return (char)this.longValue;
        }

        public override byte ToByte()
        {
            return (byte)this.longValue;
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.longValue;
        }

        public override short ToInt16()
        {
            return (short)this.longValue;
        }

        public override int ToInt32()
        {
            // Keeps the low 32 bits: 4294967297 gives 1.
            return (int)this.longValue;
        }

        public override long ToInt64()
        {
            return this.longValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.longValue;
        }

        public override uint ToUInt32()
        {
            // Keeps the low 32 bits, so -1 gives 4294967295.
            return (uint)this.longValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)this.longValue;
        }

        public override float ToSingle()
        {
            // Large longs lose precision in float's 24-bit significand and in double's 53-bit
            // significand below.
            return this.longValue;
        }

        public override double ToDouble()
        {
            return this.longValue;
        }

        public override IntPtr ToIntPtr()
        {
            // On 32-bit platforms IntPtr(long) throws OverflowException for values outside int
            // range, so the value is truncated to its low 32 bits first.
            if (IntPtr.Size == 4)
            {
                return new IntPtr((int)this.longValue);
            }

            return new IntPtr(this.longValue);
        }

        public override UIntPtr ToUIntPtr()
        {
            // The same reasoning applies: UIntPtr(ulong) throws on 32-bit platforms for values
            // above UInt32.MaxValue, so the value is cut to uint first.
            if (UIntPtr.Size == 4)
            {
                return new UIntPtr((uint)this.longValue);
            }

            return new UIntPtr((ulong)this.longValue);
        }

        /// <summary>
        /// Mirrors the int version with 64-bit widths: fromUnsigned reads the bits as ulong in the
        /// unchecked branches. Example: -1 to UInt64 gives UInt64.MaxValue with fromUnsigned and
        /// throws without it.
        /// </summary>
        public override object ChangeType(Type type, bool fromUnsigned)
        {
            if (type == typeof(IntPtr))
            {
                // IntPtr(long) also throws OverflowException on 32-bit platforms when the long is
                // outside int range.
                return new IntPtr(fromUnsigned ? checked((long)(ulong)this.longValue) : this.longValue);
            }

            if (type == typeof(UIntPtr))
            {
                // Example: -1 gives UInt64.MaxValue with fromUnsigned; without it the checked cast
                // throws.
                return new UIntPtr(fromUnsigned ? (ulong)this.longValue : checked((ulong)this.longValue));
            }

            switch (Type.GetTypeCode(type))
            {
            case TypeCode.SByte:
                return fromUnsigned ? checked((sbyte)(ulong)this.longValue) : checked((sbyte)this.longValue);
            case TypeCode.Byte:
                return fromUnsigned ? checked((byte)(ulong)this.longValue) : checked((byte)this.longValue);
            case TypeCode.Int16:
                return fromUnsigned ? checked((short)(ulong)this.longValue) : checked((short)this.longValue);
            case TypeCode.UInt16:
                return fromUnsigned ? checked((ushort)(uint)this.longValue) : checked((ushort)this.longValue);
            case TypeCode.Int32:
                return fromUnsigned ? checked((int)(ulong)this.longValue) : checked((int)this.longValue);
            case TypeCode.UInt32:
                return fromUnsigned ? checked((uint)(ulong)this.longValue) : checked((uint)this.longValue);
            case TypeCode.Int64:
                return fromUnsigned ? checked((long)(ulong)this.longValue) : this.longValue;
            case TypeCode.UInt64:
                return fromUnsigned ? (ulong)this.longValue : checked((ulong)this.longValue);
            case TypeCode.Double:
                // Example: -1 gives -1.0 signed and about 1.8446744073709552E19 with fromUnsigned.
                return fromUnsigned ? (double)(ulong)this.longValue : (double)this.longValue;
            default:
                throw new ArgumentException();
            }
        }
    }

    private sealed partial class SingleValue : EmptyValue
    {
        private float floatValue;

        public SingleValue(float value)
        {
            this.floatValue = value;
        }

        public override Type GetClrType() => typeof(float);

        public override TypeCode GetTypeCode() => TypeCode.Single;

        public override Operand Clone()
        {
            return new SingleValue(this.floatValue);
        }

        public override object GetValue()
        {
            return this.floatValue;
        }

        public override void SetValue(object value)
        {
            // Convert.ToSingle accepts any IConvertible input, for example a boxed int or a
            // numeric string, and returns 0 for null.
            this.floatValue = Convert.ToSingle(value);
        }

        public override bool ToBoolean()
        {
            // Any nonzero value, including NaN, gives true; only 0 and -0 give false.
            return Convert.ToBoolean(this.floatValue);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.floatValue;
        }

        public override short ToInt16()
        {
            return (short)this.floatValue;
        }

        public override int ToInt32()
        {
            // Float-to-integer casts here truncate toward zero: 3.9 gives 3 and -3.9 gives -3.
            return (int)this.floatValue;
        }

        public override long ToInt64()
        {
            return (long)this.floatValue;
        }

        public override char ToChar()
        {
            // Goes through ushort because char is a 16-bit unsigned code unit; 65.7 gives 'A'.
            return (char)(ushort)this.floatValue;
        }

        public override byte ToByte()
        {
            return (byte)this.floatValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.floatValue;
        }

        public override uint ToUInt32()
        {
            return (uint)this.floatValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)this.floatValue;
        }

        public override float ToSingle()
        {
            return this.floatValue;
        }

        public override double ToDouble()
        {
            return this.floatValue;
        }

        public override IntPtr ToIntPtr()
        {
            // The conditional's type is long, so the 32-bit branch truncates to int range and is
            // then widened again before the IntPtr(long) constructor.
            return new IntPtr(IntPtr.Size != 4 ? (long)this.floatValue : (int)this.floatValue);
        }

        public override UIntPtr ToUIntPtr()
        {
            // The conditional's type is ulong; on 32-bit platforms the value is first truncated to
            // uint, so it passes the UIntPtr(ulong) range check.
            return new UIntPtr(IntPtr.Size != 4 ? (ulong)this.floatValue : (uint)this.floatValue);
        }

        /// <summary>
        /// All conversions are checked, so NaN, infinities and out-of-range values throw
        /// OverflowException; fractions truncate: 300.5 to Byte throws, 255.9 gives 255.
        /// fromUnsigned only changes the SByte and Int16 cases.
        /// </summary>
        public override object ChangeType(Type type, bool fromUnsigned)
        {
            if (type == typeof(IntPtr))
            {
                return new IntPtr(checked((long)this.floatValue));
            }

            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)this.floatValue));
            }

            switch (Type.GetTypeCode(type))
            {
            case TypeCode.SByte:
                return fromUnsigned ? checked((sbyte)(uint)this.floatValue) : checked((sbyte)this.floatValue);
            case TypeCode.Byte:
                return checked((byte)this.floatValue);
            case TypeCode.Int16:
                return fromUnsigned ? checked((short)(uint)this.floatValue) : checked((short)this.floatValue);
            case TypeCode.UInt16:
                return checked((ushort)this.floatValue);
            case TypeCode.Int32:
                return checked((int)this.floatValue);
            case TypeCode.UInt32:
                return checked((uint)this.floatValue);
            case TypeCode.Int64:
                return checked((long)this.floatValue);
            case TypeCode.UInt64:
                return checked((ulong)this.floatValue);
            // Targets not listed, including Single and Double, throw ArgumentException.
            default:
                throw new ArgumentException();
            }
        }
    }

    private sealed partial class DoubleValue : EmptyValue
    {
        private double doubleValue;

        public DoubleValue(double value)
        {
            this.doubleValue = value;
        }

        public override Type GetClrType()
        {
            return typeof(double);
        }

        public override TypeCode GetTypeCode()
        {
            return TypeCode.Double;
        }

        public override Operand Clone()
        {
            return new DoubleValue(this.doubleValue);
        }

        public override object GetValue()
        {
            return this.doubleValue;
        }

        public override void SetValue(object value)
        {
            // This is an unboxing cast, so the value must be a boxed double; a boxed int or float
            // throws InvalidCastException.
            this.doubleValue = (double)value;
        }

        public override bool ToBoolean()
        {
            // As with float, NaN gives true and only zero gives false.
            return Convert.ToBoolean(this.doubleValue);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)this.doubleValue;
        }

        public override short ToInt16()
        {
            return (short)this.doubleValue;
        }

        public override int ToInt32()
        {
            return (int)this.doubleValue;
        }

        public override long ToInt64()
        {
            return (long)this.doubleValue;
        }

        public override char ToChar()
        {
            // Truncates toward zero and then goes through ushort: 66.2 gives 'B'.
            return (char)(ushort)this.doubleValue;
        }

        public override byte ToByte()
        {
            return (byte)this.doubleValue;
        }

        public override ushort ToUInt16()
        {
            return (ushort)this.doubleValue;
        }

        public override uint ToUInt32()
        {
            return (uint)this.doubleValue;
        }

        public override ulong ToUInt64()
        {
            return (ulong)this.doubleValue;
        }

        public override float ToSingle()
        {
            // Values beyond float's range become infinity: 1e300 gives positive infinity.
            return (float)this.doubleValue;
        }

        public override double ToDouble()
        {
            return this.doubleValue;
        }

        public override IntPtr ToIntPtr()
        {
            // Same pattern as the float form: the conditional is long-typed, and the 32-bit branch
            // truncates to int first.
            return new IntPtr(IntPtr.Size != 4 ? (long)this.doubleValue : (int)this.doubleValue);
        }

        public override UIntPtr ToUIntPtr()
        {
            return new UIntPtr(IntPtr.Size != 4 ? (ulong)this.doubleValue : (uint)this.doubleValue);
        }

        /// <summary>
        /// Same checked rules as the float version: NaN, infinities and out-of-range values throw
        /// OverflowException, fractions truncate, and targets not listed, Single and Double
        /// included, throw ArgumentException.
        /// </summary>
        public override object ChangeType(Type type, bool fromUnsigned)
        {
            if (type == typeof(IntPtr))
            {
                return new IntPtr(checked((long)this.doubleValue));
            }

            if (type == typeof(UIntPtr))
            {
                return new UIntPtr(checked((ulong)this.doubleValue));
            }

            switch (Type.GetTypeCode(type))
            {
            case TypeCode.SByte:
                return fromUnsigned ? checked((sbyte)(uint)this.doubleValue) : checked((sbyte)this.doubleValue);
            case TypeCode.Byte:
                return checked((byte)this.doubleValue);
            case TypeCode.Int16:
                return fromUnsigned ? checked((short)(uint)this.doubleValue) : checked((short)this.doubleValue);
            case TypeCode.UInt16:
                return checked((ushort)this.doubleValue);
            case TypeCode.Int32:
                return checked((int)this.doubleValue);
            case TypeCode.UInt32:
                return checked((uint)this.doubleValue);
            case TypeCode.Int64:
                return checked((long)this.doubleValue);
            case TypeCode.UInt64:
                return checked((ulong)this.doubleValue);
            default:
                throw new ArgumentException();
            }
        }
    }

    /// <summary>
    /// The unsigned reading of an Int32Value's bits, as AsUnsigned gives it.
    /// </summary>
    private sealed class UInt32Value : EmptyValue
    {
        private uint uintValue;

        public UInt32Value(uint value)
        {
            this.uintValue = value;
        }

        public override float ToSingle()
        {
            // Widens without sign: 4294967295 gives about 4.2949673E9, where the signed int -1
            // would give -1.
            return this.uintValue;
        }

        public override double ToDouble()
        {
            return this.uintValue;
        }
    }

    /// <summary>
    /// The unsigned reading of an Int64Value's bits, as AsUnsigned gives it.
    /// </summary>
    private sealed class UInt64Value : EmptyValue
    {
        private ulong ulongValue;

        public UInt64Value(ulong value)
        {
            this.ulongValue = value;
        }

        public override float ToSingle()
        {
            // 18446744073709551615 gives about 1.8446744E19 rather than the -1 the signed long
            // would give.
            return this.ulongValue;
        }

        public override double ToDouble()
        {
            return this.ulongValue;
        }
    }

    /// <summary>
    /// Holds an unmanaged pointer as a boxed System.Reflection.Pointer, with its pointer type. It
    /// takes part in arithmetic as an unsigned native integer.
    /// </summary>
    private sealed class PointerValue : EmptyValue
    {
        /// <summary>
        /// The boxed pointer returned by GetValue and unboxed by each integer read.
        /// </summary>
        private object pointerValue;
        /// <summary>
        /// Returned by GetClrType, so callers see the pointer type rather than a numeric type.
        /// </summary>
        private Type pointerType;

        public PointerValue(object value, Type type)
        {
            this.pointerValue = value;
            this.pointerType = type;
        }

        public override Type GetClrType()
        {
            return this.pointerType;
        }

        public override TypeCode GetTypeCode()
        {
            // Reports the native unsigned integer code for the platform, so comparisons and
            // arithmetic treat the pointer as an unsigned native integer.
            return IntPtr.Size == 4 ? TypeCode.UInt32 : TypeCode.UInt64;
        }

        public override Operand Clone()
        {
            // The new operand shares the same boxed pointer object and type.
            return new PointerValue(this.pointerValue, this.pointerType);
        }

        public override object GetValue()
        {
            return this.pointerValue;
        }

        public override unsafe int ToInt32()
        {
            // On 64-bit platforms the address is truncated to its low 32 bits.
            return (int)Pointer.Unbox(this.pointerValue);
        }

        public override unsafe uint ToUInt32()
        {
            return (uint)Pointer.Unbox(this.pointerValue);
        }

        public override unsafe long ToInt64()
        {
            return (long)Pointer.Unbox(this.pointerValue);
        }

        public override unsafe ulong ToUInt64()
        {
            return (ulong)Pointer.Unbox(this.pointerValue);
        }

        public override unsafe IntPtr ToIntPtr()
        {
            // Builds the IntPtr from the unboxed void* directly, so the address keeps its full
            // native width.
            return new IntPtr(Pointer.Unbox(this.pointerValue));
        }
    }
}
