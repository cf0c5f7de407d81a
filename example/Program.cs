/*
 * Runs five sample instructions on one stack machine, each time pushing operands, executing an
 * opcode and printing the popped result.
 */
using System;
using System.Reflection.Emit;

var machine = new StackMachine();

machine.Push(10);
machine.Push(3L);
machine.Execute(OpCodes.Mul);
Console.WriteLine($"10 * 3L = {machine.Pop()}");

machine.Push(-4);
machine.Push(2);
// Read as unsigned, -4 is 4294967292, so halving it gives 2147483646.
machine.Execute(OpCodes.Div_Un);
Console.WriteLine($"-4 div.un 2 = {machine.Pop()}");

machine.Push(1.5f);
machine.Push(2.5f);
machine.Execute(OpCodes.Clt);
Console.WriteLine($"1.5f clt 2.5f = {machine.Pop()}");

machine.Push(300);
machine.Execute(OpCodes.Conv_U1);
Console.WriteLine($"conv.u1 300 = {machine.Pop()}");

machine.Push(1u);
machine.Push(2u);
try
{
    machine.Execute(OpCodes.Sub_Ovf_Un);
}
catch (OverflowException)
{
    Console.WriteLine("1u sub.ovf.un 2u = overflow");
}
