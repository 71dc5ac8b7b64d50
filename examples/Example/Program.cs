using System;
using Lansavex;

// Opens the null controller, describes a board with one FPGA, checks and detects its chain,
// then tests a connection between two of the FPGA's pins with PinTouch.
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

            using (var pins = new PinTouch(testbus))
            {
                Console.WriteLine("LOOP_A -> LOOP_B connected: " + pins.TestConnection("U1.LOOP_A", "U1.LOOP_B"));
            }
        }
    }
}
