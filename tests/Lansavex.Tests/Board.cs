namespace Lansavex.Tests
{
    /// <summary>A testbus on the null controller; its reports go to the string reporter.</summary>
    internal static class Board
    {
        internal static Testbus Open(StringReporter reporter, params string[] devices)
        {
            Testbus testbus = null;
            TestbusTests.Console(() => testbus = new Testbus(devices, new TestbusController()));
            testbus.Reporter = reporter;
            testbus.IpLibrary = "tesac.ipl";
            return testbus;
        }

        internal static Testbus Open(params string[] devices)
        {
            return Open(new StringReporter(), devices);
        }
    }
}
