// Stand-in for the Tangent Hub: listens on port 64246 of this machine; once the application connects, each line
// typed is sent as one packet of commands separated by ';', and each command the application sends is printed.
using System;
using System.Linq;
using System.Threading;
using TangentHub;

uint[] panels = args.Length > 0 ? args.Select(arg => Convert.ToUInt32(arg, arg.StartsWith("0x") ? 16 : 10)).ToArray() : [0x0A];
using Hub hub = new();
Console.WriteLine("Tangent Hub stand-in: waiting for the application on port 64246");
hub.Accept(panels);
Console.WriteLine("application connected; type commands, such as: change 38 0.5; value 38");
new Thread(() =>
{
    while (hub.Receive() is string answer)
    {
        Console.WriteLine($"< {answer}");
    }
    Console.WriteLine("application disconnected");
}) { IsBackground = true }.Start();
while (Console.ReadLine() is string line)
{
    try
    {
        hub.Send(line);
    }
    catch (FormatException e)
    {
        Console.WriteLine(e.Message);
    }
}
