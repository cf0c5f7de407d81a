public partial class StackMachine {

    private sealed partial class HandleValue : StackMachine.EmptyValue {

        private object boxedValue;

        public HandleValue(object value) {
            SetValue(value);
        }

        /// <summary>
        /// Reports the runtime type of the boxed value, or object when nothing is held, since a
        /// null reference has no type to report.
        /// </summary>
        public override System.Type GetClrType() {
            return boxedValue == null ? typeof(object) : boxedValue.GetType();
        }

        /// <summary>
        /// The clone gets the same boxed object reference, not a new box made here.
        /// </summary>
        public override StackMachine.Operand Clone() {
            return new StackMachine.HandleValue(boxedValue);
        }

        public override object GetValue() {
            return boxedValue;
        }

        /// <summary>
        /// Accepts null or any boxed value type and throws ArgumentException for a non-null
        /// reference-type object, so a held value is never a class instance. The constructor goes
        /// through here, so the same check applies at construction.
        /// </summary>
        public override void SetValue(object value) {
            if (value != null && !(value is System.ValueType)) {
                throw new System.ArgumentException();
            }
            boxedValue = value;
        }

    }

    /// <summary>
    /// Holds an array reference as an operand whose reported type is always System.Array, whatever
    /// the array's element type.
    /// </summary>
    private sealed class ArgumentList : StackMachine.EmptyValue {

        private System.Array array;

        public ArgumentList(System.Array value) {
            array = value;
        }

        public override System.Type GetClrType() {
            return typeof(System.Array);
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.ArgumentList(array);
        }

        public override object GetValue() {
            return array;
        }

        /// <summary>
        /// The cast lets null through but throws InvalidCastException for any non-array object.
        /// </summary>
        public override void SetValue(object value) {
            array = (System.Array)value;
        }

        /// <summary>
        /// Truth here means a non-null array, not anything about its contents.
        /// </summary>
        public override bool ToBoolean() {
            return array != null;
        }

    }

    /// <summary>
    /// Base for holders that stand in for a storage location or another operand, and reports null
    /// unless a subclass overrides IsNull.
    /// </summary>
    private abstract class ValueHolderBase : StackMachine.EmptyValue {

        public override bool IsNull() {
            return true;
        }

    }

    private sealed partial class WrappedItem : StackMachine.ValueHolderBase {

        private StackMachine.Operand inner;

        /// <summary>
        /// Every read, write and type query is forwarded to inner, so inner must not be null for
        /// those calls.
        /// </summary>
        public WrappedItem(StackMachine.Operand inner) {
            this.inner = inner;
        }

        public override System.Type GetClrType() {
            return inner.GetClrType();
        }

        /// <summary>
        /// The clone shares the same inner operand, so a write through either copy reaches the same
        /// storage.
        /// </summary>
        public override StackMachine.Operand Clone() {
            return new StackMachine.WrappedItem(inner);
        }

        public override object GetValue() {
            return inner.GetValue();
        }

        public override void SetValue(object value) {
            inner.SetValue(value);
        }

        /// <summary>
        /// Tests only whether an inner operand exists, not the truth of its value.
        /// </summary>
        public override bool ToBoolean() {
            return inner != null;
        }

    }

    private sealed partial class ConversionOperand : StackMachine.ValueHolderBase {

        private StackMachine.Operand first;
        private StackMachine.Operand second;

        /// <summary>
        /// Type and reads come only from first; second receives only the writes.
        /// </summary>
        public ConversionOperand(StackMachine.Operand first, StackMachine.Operand second) {
            this.first = first;
            this.second = second;
        }

        public override System.Type GetClrType() {
            return first.GetClrType();
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.ConversionOperand(first, second);
        }

        public override object GetValue() {
            return first.GetValue();
        }

        /// <summary>
        /// Writes go to first and then to second in that order: second is given what first reports
        /// after the write, so it sees first's stored form of the value rather than the raw
        /// argument.
        /// </summary>
        public override void SetValue(object value) {
            first.SetValue(value);
            second.SetValue(first.GetValue());
        }

        public override bool ToBoolean() {
            return first != null;
        }

    }

    /// <summary>
    /// Reads and writes a field through reflection on target; for a static field the target passed
    /// to FieldInfo is ignored and may be null.
    /// </summary>
    private sealed class FieldHolder : StackMachine.ValueHolderBase {

        private System.Reflection.FieldInfo field;
        private object target;

        public FieldHolder(System.Reflection.FieldInfo field, object target) {
            this.field = field;
            this.target = target;
        }

        public override System.Type GetClrType() {
            return field.FieldType;
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.FieldHolder(field, target);
        }

        public override object GetValue() {
            return field.GetValue(target);
        }

        public override void SetValue(object value) {
            field.SetValue(target, value);
        }

    }

    /// <summary>
    /// Refers to one element of a one-dimensional array by its index; Array.GetValue and SetValue
    /// with a single int index throw for arrays of other rank or for an out-of-range index.
    /// </summary>
    private sealed class ArrayElementHolder : StackMachine.ValueHolderBase {

        private System.Array array;
        private int index;

        public ArrayElementHolder(System.Array array, int index) {
            this.array = array;
            this.index = index;
        }

        public override System.Type GetClrType() {
            // The reported type is the array's declared element type, not the runtime type of the
            // element's current value.
            return array.GetType().GetElementType();
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.ArrayElementHolder(array, index);
        }

        public override object GetValue() {
            return array.GetValue(index);
        }

        public override void SetValue(object value) {
            array.SetValue(value, index);
        }

        /// <summary>
        /// Builds and runs a small dynamic method that takes the element's managed address with
        /// ldelema and turns it into a native unsigned integer with conv.u. For an int[] at index 2
        /// the result is the address of element 0 plus 8. The method is rebuilt on every call.
        /// </summary>
        public override System.UIntPtr ToUIntPtr() {
            // The first parameter is typed as the array's exact runtime type so ldelema can check
            // the element type it is given.
            System.Type[] parameterTypes = new System.Type[] { array.GetType(), typeof(int) };
            // The last argument skips visibility checks, and the method is attached to this
            // class's module.
            System.Reflection.Emit.DynamicMethod method = new System.Reflection.Emit.DynamicMethod("", typeof(System.UIntPtr), parameterTypes, typeof(StackMachine).Module, true);
            System.Reflection.Emit.ILGenerator generator = method.GetILGenerator();
            generator.Emit(System.Reflection.Emit.OpCodes.Ldarg, 0);
            generator.Emit(System.Reflection.Emit.OpCodes.Ldarg, 1);
            generator.Emit(System.Reflection.Emit.OpCodes.Ldelema, array.GetType().GetElementType());
            generator.Emit(System.Reflection.Emit.OpCodes.Conv_U);
            generator.Emit(System.Reflection.Emit.OpCodes.Ret);
            // Invoke returns the UIntPtr boxed, so the cast unboxes it.
            return (System.UIntPtr)method.Invoke(null, new object[] { array, index });
        }

    }

    /// <summary>
    /// Holds a reflected method or constructor; its value is the MethodBase object itself.
    /// </summary>
    private sealed class MethodBaseHolder : StackMachine.EmptyValue {

        private System.Reflection.MethodBase method;

        public MethodBaseHolder(System.Reflection.MethodBase method) {
            this.method = method;
        }

        public override System.Type GetClrType() {
            return typeof(System.Reflection.MethodBase);
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.MethodBaseHolder(method);
        }

        public override object GetValue() {
            return method;
        }

        public override void SetValue(object value) {
            method = (System.Reflection.MethodBase)value;
        }

        public override bool ToBoolean() {
            return method != null;
        }

        /// <summary>
        /// Gives the native entry point of the method's code through its runtime handle rather than
        /// any numeric value.
        /// </summary>
        public override System.IntPtr ToIntPtr() {
            return method.MethodHandle.GetFunctionPointer();
        }

    }

    private sealed partial class IntPtrHolder : StackMachine.EmptyValue {

        /// <summary>
        /// nativeValue is the raw pointer, and wrapped is the same value as an integer operand that
        /// handles numeric conversions.
        /// </summary>
        private System.IntPtr nativeValue;
        private StackMachine.Operand wrapped;

        public IntPtrHolder(System.IntPtr value) {
            SetValue(value);
        }

        /// <summary>
        /// Picks the integer width from the process pointer size: Int32Value when pointers are 4
        /// bytes, otherwise Int64Value.
        /// </summary>
        private static StackMachine.Operand FromIntPtr(System.IntPtr value) {
            if (System.IntPtr.Size == 4) {
                return new StackMachine.Int32Value(value.ToInt32());
            }
            return new StackMachine.Int64Value(value.ToInt64());
        }

        public override System.Type GetClrType() {
            return typeof(System.IntPtr);
        }
        /// <summary>
        /// The type code comes from the wrapped integer, while GetClrType still reports IntPtr.
        /// </summary>
        public override System.TypeCode GetTypeCode() {
            return wrapped.GetTypeCode();
        }
        public override StackMachine.Operand Clone() {
            return new StackMachine.IntPtrHolder(nativeValue);
        }

        public override object GetValue() {
            return nativeValue;
        }

        /// <summary>
        /// Unboxing throws InvalidCastException for anything but a boxed IntPtr. wrapped is rebuilt
        /// on each write so the numeric conversions follow the current pointer.
        /// </summary>
        public override void SetValue(object value) {
            nativeValue = (System.IntPtr)value;
            wrapped = FromIntPtr(nativeValue);
        }

        public override bool ToBoolean() {
            return nativeValue != System.IntPtr.Zero;
        }

        public override sbyte ToSByte() {
            return wrapped.ToSByte();
        }

        public override short ToInt16() {
            return wrapped.ToInt16();
        }

        public override int ToInt32() {
            return wrapped.ToInt32();
        }

        public override long ToInt64() {
            return wrapped.ToInt64();
        }

        public override byte ToByte() {
            return wrapped.ToByte();
        }

        public override ushort ToUInt16() {
            return wrapped.ToUInt16();
        }

        public override uint ToUInt32() {
            return wrapped.ToUInt32();
        }

        public override ulong ToUInt64() {
            return wrapped.ToUInt64();
        }

        public override float ToSingle() {
            return wrapped.ToSingle();
        }

        public override double ToDouble() {
            return wrapped.ToDouble();
        }

        /// <summary>
        /// Pointer conversions use nativeValue directly, while the numeric ones below and above go
        /// through wrapped.
        /// </summary>
        public override System.IntPtr ToIntPtr() {
            return nativeValue;
        }

        public override System.UIntPtr ToUIntPtr() {
            return wrapped.ToUIntPtr();
        }

        public override unsafe void* ToVoidPointer() {
            return nativeValue.ToPointer();
        }

        public override object ChangeType(System.Type type, bool fromUnsigned) {
            return wrapped.ChangeType(type, fromUnsigned);
        }

    }

    private sealed partial class UIntPtrHolder : StackMachine.EmptyValue {

        /// <summary>
        /// As in IntPtrHolder, nativeValue is the raw value and wrapped is its integer form for
        /// numeric conversions.
        /// </summary>
        private System.UIntPtr nativeValue;
        private StackMachine.Operand wrapped;

        public UIntPtrHolder(System.UIntPtr value) {
            SetValue(value);
        }

        /// <summary>
        /// Keeps the bits but reads them as signed. On a 4-byte process, 0xFFFFFFFF becomes
        /// Int32Value(-1) when the cast runs unchecked; on an 8-byte process the ulong is cast to
        /// long the same way.
        /// </summary>
        private static StackMachine.Operand FromUIntPtr(System.UIntPtr value) {
            if (System.IntPtr.Size == 4) {
                return new StackMachine.Int32Value((int)value.ToUInt32());
            }
            return new StackMachine.Int64Value((long)value.ToUInt64());
        }

        public override System.Type GetClrType() {
            return typeof(System.UIntPtr);
        }

        public override System.TypeCode GetTypeCode() {
            return wrapped.GetTypeCode();
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.UIntPtrHolder(nativeValue);
        }

        public override object GetValue() {
            return nativeValue;
        }

        /// <summary>
        /// Throws InvalidCastException unless given a boxed UIntPtr, and rebuilds wrapped on each
        /// write.
        /// </summary>
        public override void SetValue(object value) {
            nativeValue = (System.UIntPtr)value;
            wrapped = FromUIntPtr(nativeValue);
        }

        public override bool ToBoolean() {
            return nativeValue != System.UIntPtr.Zero;
        }

        public override sbyte ToSByte() {
            return wrapped.ToSByte();
        }

        public override short ToInt16() {
            return wrapped.ToInt16();
        }

        public override int ToInt32() {
            return wrapped.ToInt32();
        }

        public override long ToInt64() {
            return wrapped.ToInt64();
        }

        public override byte ToByte() {
            return wrapped.ToByte();
        }

        public override ushort ToUInt16() {
            return wrapped.ToUInt16();
        }

        public override uint ToUInt32() {
            return wrapped.ToUInt32();
        }

        public override ulong ToUInt64() {
            return wrapped.ToUInt64();
        }

        public override float ToSingle() {
            return wrapped.ToSingle();
        }

        public override double ToDouble() {
            return wrapped.ToDouble();
        }

        /// <summary>
        /// Goes through the signed wrapped form, so the same bits come back as an IntPtr.
        /// </summary>
        public override System.IntPtr ToIntPtr() {
            return wrapped.ToIntPtr();
        }

        public override System.UIntPtr ToUIntPtr() {
            return nativeValue;
        }

        public override unsafe void* ToVoidPointer() {
            return nativeValue.ToPointer();
        }

        public override object ChangeType(System.Type type, bool fromUnsigned) {
            return wrapped.ChangeType(type, fromUnsigned);
        }

    }

    private sealed partial class EnumHolder : StackMachine.EmptyValue {

        /// <summary>
        /// enumValue keeps the enum object with its own type, and wrapped holds its underlying
        /// integer as a 32- or 64-bit integer operand.
        /// </summary>
        private System.Enum enumValue;
        private StackMachine.Operand wrapped;

        public EnumHolder(System.Enum value) {
            SetValue(value);
        }

        /// <summary>
        /// Chooses the width from the enum's underlying type. Unsigned types up to 32 bits pass
        /// through ToUInt32 before the cast to int, so a uint enum of 0xFFFFFFFF gives -1 when the
        /// cast runs unchecked, and a byte enum of 200 gives 200. UInt64 keeps its bits as a long.
        /// Any other underlying type code throws InvalidOperationException.
        /// </summary>
        private static StackMachine.Operand FromEnum(System.Enum value) {
            switch (value.GetTypeCode()) {
                case System.TypeCode.Byte:
                case System.TypeCode.UInt16:
                case System.TypeCode.UInt32:
                    return new StackMachine.Int32Value((int)System.Convert.ToUInt32(value));
                case System.TypeCode.SByte:
                case System.TypeCode.Int16:
                case System.TypeCode.Int32:
                    return new StackMachine.Int32Value(System.Convert.ToInt32(value));
                case System.TypeCode.UInt64:
                    return new StackMachine.Int64Value((long)System.Convert.ToUInt64(value));
                case System.TypeCode.Int64:
                    return new StackMachine.Int64Value(System.Convert.ToInt64(value));
                default:
                    throw new System.InvalidOperationException();
            }
        }

        public override StackMachine.Operand AsUnsigned() {
            return wrapped.AsUnsigned();
        }

        /// <summary>
        /// Reports the concrete enum type, while GetTypeCode reports the wrapped integer's code.
        /// </summary>
        public override System.Type GetClrType() {
            return enumValue.GetType();
        }

        public override System.TypeCode GetTypeCode() {
            return wrapped.GetTypeCode();
        }

        public override StackMachine.Operand Clone() {
            return new StackMachine.EnumHolder(enumValue);
        }

        public override object GetValue() {
            return enumValue;
        }

        /// <summary>
        /// Rejects null with ArgumentException; a non-enum object fails the cast with
        /// InvalidCastException.
        /// </summary>
        public override void SetValue(object value) {
            if (value == null) {
                throw new System.ArgumentException();
            }
            enumValue = (System.Enum)value;
            // wrapped follows enumValue on every write, and all conversions and AsUnsigned go
            // through it.
            wrapped = FromEnum(enumValue);
        }

        public override byte ToByte() {
            return wrapped.ToByte();
        }

        public override sbyte ToSByte() {
            return wrapped.ToSByte();
        }

        public override short ToInt16() {
            return wrapped.ToInt16();
        }

        public override ushort ToUInt16() {
            return wrapped.ToUInt16();
        }

        public override int ToInt32() {
            return wrapped.ToInt32();
        }

        public override uint ToUInt32() {
            return wrapped.ToUInt32();
        }

        public override long ToInt64() {
            return wrapped.ToInt64();
        }

        public override ulong ToUInt64() {
            return wrapped.ToUInt64();
        }

        public override float ToSingle() {
            return wrapped.ToSingle();
        }

        public override double ToDouble() {
            return wrapped.ToDouble();
        }

        /// <summary>
        /// On a 4-byte process the 32-bit value is sign-extended to long before it builds the
        /// IntPtr; otherwise the full 64-bit value is used.
        /// </summary>
        public override System.IntPtr ToIntPtr() {
            long value;
            if (System.IntPtr.Size != 4) {
                value = ToInt64();
            } else {
                value = ToInt32();
            }
            return new System.IntPtr(value);
        }

        /// <summary>
        /// The width matches the process pointer size, and on a 4-byte process ToUInt32 gives a
        /// value the UIntPtr constructor accepts.
        /// </summary>
        public override System.UIntPtr ToUIntPtr() {
            ulong value;
            if (System.IntPtr.Size == 4) {
                value = ToUInt32();
            } else {
                value = ToUInt64();
            }
            return new System.UIntPtr(value);
        }

        public override object ChangeType(System.Type type, bool fromUnsigned) {
            return wrapped.ChangeType(type, fromUnsigned);
        }

    }

    private sealed partial class PointerHolder : StackMachine.ValueHolderBase {

        /// <summary>
        /// address points at unmanaged memory holding a value of the given type, and type decides
        /// how it is read and written.
        /// </summary>
        private System.IntPtr address;
        private System.Type type;

        public PointerHolder(System.IntPtr address, System.Type type) {
            this.address = address;
            this.type = type;
        }

        /// <summary>
        /// Always reports Pointer as the CLR type and Empty as the type code, whatever the target
        /// type.
        /// </summary>
        public override System.Type GetClrType() {
            return typeof(System.Reflection.Pointer);
        }
        public override System.TypeCode GetTypeCode() {
            return System.TypeCode.Empty;
        }
        public override StackMachine.Operand Clone() {
            return new StackMachine.PointerHolder(address, type);
        }

        /// <summary>
        /// Copies the structure at the address out into a new boxed value through the marshaller,
        /// so changes to the result do not reach the memory.
        /// </summary>
        public override object GetValue() {
            if (type.IsValueType) {
                return System.Runtime.InteropServices.Marshal.PtrToStructure(address, type);
            }
            throw new System.InvalidOperationException();
        }

        public override void SetValue(object value) {
            // Only value types can be written to the address.
            if (type.IsValueType) {
                // Passing false means the marshaller does not free any old contents at the address
                // before writing the new ones.
                System.Runtime.InteropServices.Marshal.StructureToPtr(value, address, false);
                return;
            }
            throw new System.InvalidOperationException();
        }

    }

}
