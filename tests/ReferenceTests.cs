/*
 * Checks the instructions that produce addresses (ldloca, ldsflda, ldflda and ldelema). It also
 * checks ldobj, which replaces an address on the stack with the value stored there, and stobj,
 * which takes an address and then a value and writes the value there. The targets are locals, a
 * static field, a field of a struct held in a local, array elements and native memory.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Xunit;

public class ReferenceTests
{
    /// <summary>
    /// Starts at 3; the static-field test multiplies it by 4 in place and expects 12.
    /// </summary>
    private static int total = 3;

    private struct Counter
    {
        public int Count;
    }

    private static readonly FieldInfo CountField = typeof(Counter).GetField(nameof(Counter.Count));

    [Fact]
    public void LocalsStoreLoadAndWriteThroughTheirAddress()
    {
        var machine = new StackMachine();
        machine.Push(1);
        machine.Execute(OpCodes.Stloc, 2);
        machine.Execute(OpCodes.Ldloc, 2);
        // The 1 loaded just before stays on the stack beneath the write, so the pops below see 5
        // from the later load and then the earlier copy.
        machine.Execute(OpCodes.Ldloca, 2);
        machine.Push(5);
        machine.Execute(OpCodes.Stobj, typeof(int));
        machine.Execute(OpCodes.Ldloc, 2);
        Assert.Equal(5, machine.Pop());
        Assert.Equal(1, machine.Pop());
    }

    [Fact]
    public void StaticFieldReadAndWrittenThroughItsAddress()
    {
        var field = typeof(ReferenceTests).GetField(nameof(total), BindingFlags.NonPublic | BindingFlags.Static);
        var machine = new StackMachine();
        // Two addresses: ldobj turns the upper one into 3, which is multiplied by 4, and stobj
        // stores 12 through the lower one.
        machine.Execute(OpCodes.Ldsflda, field);
        machine.Execute(OpCodes.Ldsflda, field);
        machine.Execute(OpCodes.Ldobj, typeof(int));
        machine.Push(4);
        machine.Execute(OpCodes.Mul);
        machine.Execute(OpCodes.Stobj, typeof(int));
        Assert.Equal(12, total);
    }

    [Fact]
    public void StructFieldInALocalReadAndWrittenThroughItsAddress()
    {
        var machine = new StackMachine();
        machine.Push(new Counter { Count = 1 });
        machine.Execute(OpCodes.Stloc, 0);
        machine.Execute(OpCodes.Ldloca, 0);
        // ldflda turns the local's address into the address of Count inside it, so stobj changes
        // the local itself, as the final ldloc confirms.
        machine.Execute(OpCodes.Ldflda, CountField);
        machine.Push(7);
        machine.Execute(OpCodes.Stobj, typeof(int));
        machine.Execute(OpCodes.Ldloca, 0);
        machine.Execute(OpCodes.Ldflda, CountField);
        machine.Execute(OpCodes.Ldobj, typeof(int));
        Assert.Equal(7, machine.Pop());
        machine.Execute(OpCodes.Ldloc, 0);
        Assert.Equal(7, ((Counter)machine.Pop()).Count);
    }

    [Fact]
    public void ArrayElementsReadAndWrittenThroughTheirAddress()
    {
        var array = new[] { 10, 20 };
        var machine = new StackMachine();
        machine.Push(array);
        machine.Push(1);
        machine.Execute(OpCodes.Ldelema, typeof(int));
        machine.Push(25);
        machine.Execute(OpCodes.Stobj, typeof(int));
        Assert.Equal(25, array[1]);
        machine.Push(array);
        machine.Push(0);
        machine.Execute(OpCodes.Ldelema, typeof(int));
        machine.Execute(OpCodes.Ldobj, typeof(int));
        Assert.Equal(10, machine.Pop());
        machine.Push(array);
        machine.Push(2);
        // Index 2 is past the end, yet ldelema succeeds; the bounds error is expected only when
        // ldobj reads.
        machine.Execute(OpCodes.Ldelema, typeof(int));
        Assert.Throws<IndexOutOfRangeException>(() => machine.Execute(OpCodes.Ldobj, typeof(int)));
    }

    [Fact]
    public void NeighbouringIntElementsAreFourBytesApart()
    {
        // Pinned so the array cannot move between the two address conversions.
        var array = GC.AllocateArray<int>(2, pinned: true);
        var machine = new StackMachine();
        for (var index = 0; index < 2; index++)
        {
            machine.Push(array);
            machine.Push(index);
            machine.Execute(OpCodes.Ldelema, typeof(int));
            // conv.u turns each address into a number; both stay on the stack and pop in reverse
            // order.
            machine.Execute(OpCodes.Conv_U);
        }
        var second = (UIntPtr)machine.Pop();
        var first = (UIntPtr)machine.Pop();
        Assert.Equal(4ul, (ulong)second - (ulong)first);
    }

    [Fact]
    public unsafe void NativeMemoryWrittenThroughAnAddressAndReadThroughAPointer()
    {
        var memory = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            var machine = new StackMachine();
            machine.Push(memory);
            machine.Push(42);
            machine.Execute(OpCodes.Stobj, typeof(int));
            // Reads the same memory back through a typed int* pointer rather than the IntPtr used
            // to write it.
            machine.Push(Pointer.Box((void*)memory, typeof(int*)), typeof(int*));
            machine.Execute(OpCodes.Ldobj, typeof(int));
            Assert.Equal(42, machine.Pop());
            machine.Push(memory);
            machine.Push(42);
            // Storing with type object into native memory is expected to be refused.
            Assert.Throws<InvalidOperationException>(() => machine.Execute(OpCodes.Stobj, typeof(object)));
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }
}
