/*
 * Interprets a subset of IL instructions against a stack of Operand objects. Push turns CLR values
 * into their stack forms through CreateOperand, and Pop hands back the top operand's CLR value.
 * Execute dispatches on the opcode's name and takes its ".ovf" and ".un" flags from that name;
 * most cases pop their inputs, compute and push one result. The arithmetic helpers first ask
 * ResolveTypeCode for a working type and then compute signed or unsigned, checked or wrapping.
 * Locals live in a list that stloc grows on demand, and the address instructions push holder
 * operands that ldobj and stobj read and write through Reference.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

public partial class StackMachine
{
    /// <summary>
    /// Evaluation stack. For a binary instruction the left operand sits below the right one, so the
    /// right one is popped first.
    /// </summary>
    private readonly Stack<Operand> stack = new Stack<Operand>();

    /// <summary>
    /// Local slots, indexed by the instruction's operand. Only stloc adds entries, so ldloc and
    /// ldloca need a slot that an earlier stloc created; slots skipped while padding hold null.
    /// </summary>
    private readonly List<Operand> locals = new List<Operand>();

    /// <summary>
    /// Puts a CLR value on the stack as the operand for its type, the value's own type when none
    /// is given.
    /// </summary>
    public void Push(object value, Type type = null)
    {
        // The type comes from the argument, then the runtime type, then object for a null with no
        // type. So Push((byte)5) stores an Int32Value, and Push(null) reaches CreateOperand's
        // default branch and becomes a HandleValue.
        this.stack.Push(CreateOperand(value, type ?? value?.GetType() ?? typeof(object)));
    }

    /// <summary>
    /// Removes the top operand and returns its value.
    /// </summary>
    public object Pop()
    {
        // Stack<T>.Pop throws InvalidOperationException when the stack is empty.
        return this.stack.Pop().GetValue();
    }

    /// <summary>
    /// Runs one instruction: pops its operands (the right-hand one is on top), runs the operation
    /// and pushes the result. Any other instruction throws InvalidOperationException.
    /// </summary>
    public void Execute(OpCode opCode, object operand = null)
    {
        // Matching is by the exact name, so short forms such as "ldloc.s" or "ldloc.0" have names
        // of their own and reach the default branch.
        string name = opCode.Name;
        // Worked flags: "sub.ovf.un" sets both flags, "div.un" sets only isUnsigned, and "mul"
        // sets neither. The conv cases that contain ".ovf" ignore checkOverflow.
        bool checkOverflow = name.Contains(".ovf");
        bool isUnsigned = name.EndsWith(".un");
        switch (name)
        {
            case "sub":
            case "sub.ovf":
            case "sub.ovf.un":
                // The lambda captures both flags, so "sub.ovf.un" runs a checked unsigned
                // subtraction while "sub" wraps.
                ExecuteBinary((a, b) => Subtract(a, b, checkOverflow, isUnsigned));
                break;
            case "mul":
            case "mul.ovf":
            case "mul.ovf.un":
                ExecuteBinary((a, b) => Multiply(a, b, checkOverflow, isUnsigned));
                break;
            case "div":
            case "div.un":
                // IL division has no ".ovf" form, so only the sign flag is passed.
                ExecuteBinary((a, b) => Divide(a, b, isUnsigned));
                break;
            case "rem":
            case "rem.un":
                ExecuteBinary((a, b) => Remainder(a, b, isUnsigned));
                break;
            case "neg":
                // Unary operations replace the top operand in place and leave the rest of the
                // stack alone.
                this.stack.Push(Negate(this.stack.Pop()));
                break;
            case "and":
                ExecuteBinary(BitwiseAnd);
                break;
            case "or":
                ExecuteBinary(BitwiseOr);
                break;
            case "xor":
                ExecuteBinary(BitwiseXor);
                break;
            case "not":
                this.stack.Push(BitwiseNot(this.stack.Pop()));
                break;
            case "shl":
                ExecuteBinary(ShiftLeft);
                break;
            case "shr":
            case "shr.un":
                ExecuteBinary((a, b) => ShiftRight(a, b, isUnsigned));
                break;
            // When Compare cannot order the operands, its fallback gives 0, or 1 for the .un forms.
            case "ceq":
                // Each comparison pushes Int32Value 1 or 0, which is also the form CreateOperand
                // gives a Boolean.
                ExecuteBinary((a, b) => new Int32Value(Compare(a, b, false, 1) == 0 ? 1 : 0));
                break;
            case "cgt":
            case "cgt.un":
                ExecuteBinary((a, b) => new Int32Value(Compare(a, b, isUnsigned, isUnsigned ? 1 : 0) > 0 ? 1 : 0));
                break;
            case "clt":
            case "clt.un":
                ExecuteBinary((a, b) => new Int32Value(Compare(a, b, isUnsigned, isUnsigned ? -1 : 0) < 0 ? 1 : 0));
                break;
            case "conv.i1":
                // These conversions go through Push rather than pushing directly, so the converted
                // CLR value is widened back to its stack form. A conv.u1 result becomes an
                // Int32Value, conv.u8 becomes an Int64Value, and conv.i becomes an IntPtrHolder.
                Push(this.stack.Pop().ToSByte());
                break;
            case "conv.i2":
                Push(this.stack.Pop().ToInt16());
                break;
            case "conv.i4":
                Push(this.stack.Pop().ToInt32());
                break;
            case "conv.i8":
                Push(this.stack.Pop().ToInt64());
                break;
            case "conv.u1":
                Push(this.stack.Pop().ToByte());
                break;
            case "conv.u2":
                Push(this.stack.Pop().ToUInt16());
                break;
            case "conv.u4":
                Push(this.stack.Pop().ToUInt32());
                break;
            case "conv.u8":
                Push(this.stack.Pop().ToUInt64());
                break;
            case "conv.r4":
                Push(this.stack.Pop().ToSingle());
                break;
            case "conv.r8":
                Push(this.stack.Pop().ToDouble());
                break;
            case "conv.i":
                Push(this.stack.Pop().ToIntPtr());
                break;
            case "conv.u":
                Push(this.stack.Pop().ToUIntPtr());
                break;
            case "conv.ovf.i1":
            case "conv.ovf.i1.un":
                // ChangeType receives whether the opcode ends in ".un"; Push then picks the
                // operand kind from the runtime type of the value it returns.
                Push(this.stack.Pop().ChangeType(typeof(sbyte), isUnsigned));
                break;
            case "conv.ovf.i2":
            case "conv.ovf.i2.un":
                Push(this.stack.Pop().ChangeType(typeof(short), isUnsigned));
                break;
            case "conv.ovf.i4":
            case "conv.ovf.i4.un":
                Push(this.stack.Pop().ChangeType(typeof(int), isUnsigned));
                break;
            case "conv.ovf.i8":
            case "conv.ovf.i8.un":
                Push(this.stack.Pop().ChangeType(typeof(long), isUnsigned));
                break;
            case "conv.ovf.u1":
            case "conv.ovf.u1.un":
                Push(this.stack.Pop().ChangeType(typeof(byte), isUnsigned));
                break;
            case "conv.ovf.u2":
            case "conv.ovf.u2.un":
                Push(this.stack.Pop().ChangeType(typeof(ushort), isUnsigned));
                break;
            case "conv.ovf.u4":
            case "conv.ovf.u4.un":
                Push(this.stack.Pop().ChangeType(typeof(uint), isUnsigned));
                break;
            case "conv.ovf.u8":
            case "conv.ovf.u8.un":
                Push(this.stack.Pop().ChangeType(typeof(ulong), isUnsigned));
                break;
            case "conv.ovf.i":
            case "conv.ovf.i.un":
                Push(this.stack.Pop().ChangeType(typeof(IntPtr), isUnsigned));
                break;
            case "conv.ovf.u":
            case "conv.ovf.u.un":
                Push(this.stack.Pop().ChangeType(typeof(UIntPtr), isUnsigned));
                break;
            case "conv.r.un":
                // The name ends in ".un", so the literal true matches isUnsigned here.
                Push(this.stack.Pop().ChangeType(typeof(double), true));
                break;
            // A later write through a reference must not change a value already on the stack.
            case "ldloc":
                // The index must be a boxed int: unboxing a boxed short or long with (int) throws
                // InvalidCastException.
                this.stack.Push(this.locals[(int)operand].Clone());
                break;
            case "stloc":
                // Example: stloc 3 on an empty list adds four nulls and then overwrites index 3,
                // which leaves slots 0 to 2 null.
                while (this.locals.Count <= (int)operand)
                    this.locals.Add(null);
                // The popped operand object itself is stored, without a copy.
                this.locals[(int)operand] = this.stack.Pop();
                break;
            case "ldloca":
                // The wrapper gets the operand object that is in the slot now. A later stloc puts
                // a new object in the list entry instead of changing this one.
                this.stack.Push(new WrappedItem(this.locals[(int)operand]));
                break;
            case "ldsflda":
                // A static field has no instance, so the holder's target is null.
                this.stack.Push(new FieldHolder((FieldInfo)operand, null));
                break;
            case "ldflda":
                // The object reference under the top is popped and its CLR value becomes the
                // holder's target.
                this.stack.Push(new FieldHolder((FieldInfo)operand, this.stack.Pop().GetValue()));
                break;
            case "ldelema":
            {
                // IL pushes the array and then the index, so the index is popped first. A value
                // that is not an Array fails the cast with InvalidCastException.
                var index = this.stack.Pop().ToInt32();
                this.stack.Push(new ArrayElementHolder((Array)this.stack.Pop().GetValue(), index));
                break;
            }
            case "ldobj":
                // The type operand does two jobs: it is the element type for a pointer address,
                // and it picks the stack form of the loaded value.
                this.stack.Push(CreateOperand(Reference(this.stack.Pop(), (Type)operand).GetValue(), (Type)operand));
                break;
            case "stobj":
            {
                // The value is on top and the address is beneath it, so the pops happen in this
                // order.
                var value = this.stack.Pop();
                Reference(this.stack.Pop(), (Type)operand).SetValue(value.GetValue());
                break;
            }
            default:
                throw new InvalidOperationException();
        }
    }

    private void ExecuteBinary(Func<Operand, Operand, Operand> operation)
    {
        // Example: push 10, push 3, then "sub": right is 3, left is 10, and operation(10, 3)
        // pushes 7.
        var right = this.stack.Pop();
        this.stack.Push(operation(this.stack.Pop(), right));
    }

    /// <summary>
    /// Returns a reference as it is, and reads an address that is not one (a native int or a
    /// pointer) as the place of a value of the given type.
    /// </summary>
    private static Operand Reference(Operand address, Type type)
    {
        return address.IsNull() ? address : new PointerHolder(address.ToIntPtr(), type);
    }

    /// <summary>
    /// Builds the operand that holds a value of the given type in its stack form: the integers
    /// up to 32 bits as Int32Value and the 64-bit ones as Int64Value, unsigned ones keeping their
    /// bits. Null and other value types go to HandleValue, which refuses class instances.
    /// </summary>
    private static Operand CreateOperand(object value, Type type)
    {
        // These checks must come before the TypeCode switch. IntPtr, UIntPtr, pointers, MethodBase
        // and arrays all report TypeCode.Object, and an enum reports its underlying code, which
        // would turn it into a plain Int32Value.
        if (type == typeof(IntPtr))
            return new IntPtrHolder((IntPtr)value);
        if (type == typeof(UIntPtr))
            return new UIntPtrHolder((UIntPtr)value);
        if (type.IsEnum)
            return new EnumHolder((Enum)value);
        if (type.IsPointer)
            return new PointerValue(value, type);
        // IsAssignableFrom also matches subclasses such as MethodInfo and ConstructorInfo.
        if (typeof(MethodBase).IsAssignableFrom(type))
            return new MethodBaseHolder((MethodBase)value);
        if (type.IsArray)
            return new ArgumentList((Array)value);
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.Boolean:
            case TypeCode.Char:
            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
                // Convert.ToInt32 maps a bool to 1 or 0 and a char to its code, and it
                // sign-extends: (sbyte)-1 becomes -1 while (byte)200 becomes 200.
                return new Int32Value(Convert.ToInt32(value));
            case TypeCode.UInt32:
                // The unchecked cast keeps the bits, so uint.MaxValue is stored as -1. The
                // unsigned opcodes read it back through ToUInt32.
                return new Int32Value(unchecked((int)Convert.ToUInt32(value)));
            case TypeCode.Int64:
                return new Int64Value(Convert.ToInt64(value));
            case TypeCode.UInt64:
                // Likewise, ulong.MaxValue is stored as -1L.
                return new Int64Value(unchecked((long)Convert.ToUInt64(value)));
            case TypeCode.Single:
                return new SingleValue(Convert.ToSingle(value));
            case TypeCode.Double:
                return new DoubleValue(Convert.ToDouble(value));
            default:
                // Decimal, String, DateTime, Object and other codes not listed above all arrive
                // here.
                return new HandleValue(value);
        }
    }

    private unsafe Operand Subtract(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        // ResolveTypeCode reports a pointer operand as UInt32 or UInt64, and those two branches
        // below handle pointer arithmetic.
        var typeCode = ResolveTypeCode(a, b);
        switch (typeCode)
        {
            case TypeCode.Int32:
                return new Int32Value(SubtractInt32(a, b, checkOverflow, isUnsigned));
            case TypeCode.UInt32: // native pointer, 32-bit
            {
                var result = SubtractInt32(a, b, checkOverflow, isUnsigned);
                // This picks whichever operand is the PointerValue; when both are pointers, a's
                // type is used. The integer difference is rebuilt as a pointer of that CLR type.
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
                var ptr = new IntPtr(result);
                return new PointerValue(Pointer.Box(ptr.ToPointer(), pointer.GetClrType()), pointer.GetClrType());
            }
            case TypeCode.Single:
            {
                // For the ".un" forms each operand goes through AsUnsigned before it is converted
                // to float.
                var aVal = (isUnsigned ? a.AsUnsigned() : a).ToSingle();
                var bVal = (isUnsigned ? b.AsUnsigned() : b).ToSingle();
                return new SingleValue(aVal - bVal);
            }
            case TypeCode.Double:
            {
                var aVal = (isUnsigned ? a.AsUnsigned() : a).ToDouble();
                var bVal = (isUnsigned ? b.AsUnsigned() : b).ToDouble();
                return new DoubleValue(aVal - bVal);
            }
            default:
                throw new InvalidOperationException();
        }
    }

    private static int SubtractInt32(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        // Worked: 1u - 2u throws OverflowException when checked, and otherwise wraps to
        // 0xFFFFFFFF, which is returned as -1.
        if (isUnsigned)
        {
            var aVal = a.ToUInt32();
            var bVal = b.ToUInt32();
            var result = checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
            return unchecked((int)result);
        }
        else
        {
            // Signed: int.MinValue - 1 throws when checked and wraps to int.MaxValue when not.
            var aVal = a.ToInt32();
            var bVal = b.ToInt32();
            return checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
        }
    }

    private static long SubtractInt64(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        if (isUnsigned)
        {
            // This is the 64-bit counterpart of SubtractInt32, with the same wrap-or-throw rules
            // on ulong and long.
            var aVal = a.ToUInt64();
            var bVal = b.ToUInt64();
            var result = checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
            return unchecked((long)result);
        }
        else
        {
            var aVal = a.ToInt64();
            var bVal = b.ToInt64();
            return checkOverflow ? checked(aVal - bVal) : unchecked(aVal - bVal);
        }
    }

    private Operand Multiply(Operand a, Operand b, bool checkOverflow, bool isUnsigned)
    {
        switch (ResolveTypeCode(a, b))
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    // Example: 0x10000u * 0x10000u throws OverflowException for "mul.ovf.un" and
                    // gives 0 for plain "mul".
                    var aVal = a.ToUInt32();
                    var bVal = b.ToUInt32();
                    var result = checkOverflow ? checked(aVal * bVal) : unchecked(aVal * bVal);
                    return new Int32Value(unchecked((int)result));
                }
                else
                {
                    // Signed checked multiplication throws OverflowException, for example
                    // int.MaxValue * 2 under "mul.ovf".
                    var aVal = a.ToInt32();
                    var bVal = b.ToInt32();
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
                    var aVal = a.ToInt64();
                    var bVal = b.ToInt64();
                    var result = checkOverflow ? checked(aVal * bVal) : unchecked(aVal * bVal);
                    return new Int64Value(result);
                }
            case TypeCode.Single:
            {
                var aVal = (isUnsigned ? a.AsUnsigned() : a).ToSingle();
                var bVal = (isUnsigned ? b.AsUnsigned() : b).ToSingle();
                return new SingleValue(aVal * bVal);
            }
            case TypeCode.Double:
            {
                var aVal = (isUnsigned ? a.AsUnsigned() : a).ToDouble();
                var bVal = (isUnsigned ? b.AsUnsigned() : b).ToDouble();
                return new DoubleValue(aVal * bVal);
            }
            // Pointers reach this branch because ResolveTypeCode reports them as UInt32 or UInt64.
            default: // pointers and unsupported types
                throw new InvalidOperationException();
        }
    }

    private Operand Divide(Operand a, Operand b, bool isUnsigned)
    {
        switch (ResolveTypeCode(a, b))
        {
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    // Unsigned example: an Int32Value of -1 read as 0xFFFFFFFF and divided by 2
                    // gives 2147483647. A zero divisor throws DivideByZeroException.
                    var aVal = a.ToUInt32();
                    var bVal = b.ToUInt32();
                    return new Int32Value(unchecked((int)(aVal / bVal)));
                }
                else
                {
                    // C# throws for a zero divisor, and for int.MinValue / -1, whose result does
                    // not fit.
                    var aVal = a.ToInt32();
                    var bVal = b.ToInt32();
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
                    var aVal = a.ToInt64();
                    var bVal = b.ToInt64();
                    return new Int64Value(aVal / bVal);
                }
            case TypeCode.Single:
            {
                // Floating division does not throw: a zero divisor gives an infinity or NaN.
                var aVal = (isUnsigned ? a.AsUnsigned() : a).ToSingle();
                var bVal = (isUnsigned ? b.AsUnsigned() : b).ToSingle();
                return new SingleValue(aVal / bVal);
            }
            case TypeCode.Double:
            {
                var aVal = (isUnsigned ? a.AsUnsigned() : a).ToDouble();
                var bVal = (isUnsigned ? b.AsUnsigned() : b).ToDouble();
                return new DoubleValue(aVal / bVal);
            }
            default: // pointers and unsupported types
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Picks the type an operation on a and b runs in: Double, then Single, then a pointer's
    /// native unsigned code, then Int64, then Int32; else a's own code, which the callers reject.
    /// </summary>
    private static TypeCode ResolveTypeCode(Operand a, Operand b)
    {
        // Worked: Int32 with Int64 gives Int64, Int32 with Single gives Single, and a pointer with
        // Int32 gives the pointer's code. The float checks come first, so a pointer with a Double
        // is computed as Double.
        var aCode = a.GetTypeCode();
        var bCode = b.GetTypeCode();
        if (aCode == TypeCode.Double || bCode == TypeCode.Double)
            return TypeCode.Double;
        if (aCode == TypeCode.Single || bCode == TypeCode.Single)
            return TypeCode.Single;
        if (a is PointerValue)
            return aCode;
        if (b is PointerValue)
            return bCode;
        if (aCode == TypeCode.Int64 || bCode == TypeCode.Int64)
            return TypeCode.Int64;
        if (aCode == TypeCode.Int32 || bCode == TypeCode.Int32)
            return TypeCode.Int32;
        return aCode;
    }
}
