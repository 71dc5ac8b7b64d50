using System;
using Lansavex;

// Opens the null controller, describes a board with one FPGA, checks its chain, detects it.
class Program
{
    static void Main()
    {
        using (var controller = new TestbusController("Nul"))
        {
            var testbus = new Testbus(new[] { "U1:XC7A35T" }, controller);
            Console.WriteLine("Board: " + testbus);
            Console.WriteLine("Chain check: " + (testbus.Check(out var failure) ? "passed" : "failed " + failure));

            new TestbusDetector(controller).DetectAll(out var report);
            Console.Write(report);
        }
    }
}
