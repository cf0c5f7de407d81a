/*
 * Checks how the stack machine handles operands beyond plain numbers: native ints, enums,
 * unmanaged pointers, method handles, arrays, structs and class instances it refuses. Most checks
 * go through ValueTests.Run, which runs one instruction on a fresh machine. The pointer tests
 * build their own machine so they can push a boxed pointer together with its type. AddressOf then
 * turns the popped result back into a number for comparison.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;
using static ValueTests;

public class KindTests
{
    private enum Small
    {
        One = 1,
        Two = 2,
        Four = 4,
    }

    private enum Large : ulong
    {
        One = 1,
        High = 0x8000000000000000,
    }

    private struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Boxes a raw address as an int* and pushes it with that type given explicitly.
    /// </summary>
    private static unsafe void PushPointer(StackMachine machine, long address)
    {
        machine.Push(Pointer.Box((void*)address, typeof(int*)), typeof(int*));
    }

    private static unsafe long AddressOf(object pointer)
    {
        return (long)Pointer.Unbox(pointer);
    }

    [Fact]
    public void NativeIntsActAsTheSizedIntegersTheyWrap()
    {
        Assert.Equal(7L, Run(OpCodes.Sub, (IntPtr)10, 3));
        Assert.Equal(1, Run(OpCodes.Ceq, (UIntPtr)5, 5L));
        Assert.Equal((IntPtr)(-1), Run(OpCodes.Conv_I, -1));
        // -1 is read as 32-bit unsigned before widening, so conv.u gives 4294967295 rather than
        // all bits set.
        Assert.Equal((UIntPtr)4294967295u, Run(OpCodes.Conv_U, -1));
        // conv.ovf.i.un also reads -1 as 4294967295 and expects it to fit a native int, while the
        // signed conv.ovf.u rejects the negative value.
        Assert.Equal((IntPtr)4294967295u, Run(OpCodes.Conv_Ovf_I_Un, -1));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_U, -1));
    }

    [Fact]
    public void EnumsCombineAndCompareByTheirNumbers()
    {
        Assert.Equal(3, Run(OpCodes.Or, Small.One, Small.Two));
        Assert.Equal(0, Run(OpCodes.And, Small.Two, Small.Four));
        Assert.Equal(1, Run(OpCodes.Clt, Small.Two, Small.Four));
        // High | One is 0x8000000000000001, which comes back as a signed long.
        Assert.Equal(unchecked((long)0x8000000000000001), Run(OpCodes.Or, Large.High, Large.One));
    }

    [Fact]
    public void UInt64EnumAboveLongMaxValueIsOnlyGreaterUnsigned()
    {
        // Read as signed, High is long.MinValue, so only the unsigned comparison finds it greater
        // than One.
        Assert.Equal(1, Run(OpCodes.Cgt_Un, Large.High, Large.One));
        Assert.Equal(0, Run(OpCodes.Cgt, Large.High, Large.One));
    }

    [Fact]
    public void PointerMinusIntegerIsALowerPointer()
    {
        var machine = new StackMachine();
        PushPointer(machine, 0x1000);
        machine.Push(16);
        machine.Execute(OpCodes.Sub);
        Assert.Equal(0x1000 - 16, AddressOf(machine.Pop()));
    }

    [Fact]
    public void PointerMinusPointerIsTheirDistance()
    {
        var machine = new StackMachine();
        PushPointer(machine, 0x1000);
        PushPointer(machine, 0xF00);
        machine.Execute(OpCodes.Sub);
        // 0x1000 - 0xF00 leaves 0x100.
        Assert.Equal(0x100, AddressOf(machine.Pop()));
    }

    [Fact]
    public void MethodConvertsToTheAddressOfItsCode()
    {
        MethodInfo method = typeof(KindTests).GetMethod(nameof(AddressOf), BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), Run(OpCodes.Conv_I, method));
    }

    [Fact]
    public void ReferencesCompareByIdentity()
    {
        var array = new int[1];
        Assert.Equal(1, Run(OpCodes.Ceq, array, array));
        Assert.Equal(0, Run(OpCodes.Ceq, array, new int[1]));
        Assert.Equal(1, Run(OpCodes.Ceq, null, null));
        var point = new Point { X = 1, Y = 2 };
        var machine = new StackMachine();
        machine.Push(point);
        Assert.Equal(point, machine.Pop());
    }

    [Fact]
    public void ClassInstancesAreRefused()
    {
        var machine = new StackMachine();
        // Arrays and structs are accepted above, but a string and a plain object are refused at
        // Push.
        Assert.Throws<ArgumentException>(() => machine.Push("text"));
        Assert.Throws<ArgumentException>(() => machine.Push(new object()));
    }
}
