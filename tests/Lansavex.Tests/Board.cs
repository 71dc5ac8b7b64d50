namespace Lansavex.Tests
{
    /// <summary>A testbus on the null controller; its reports go to the string reporter.</summary>
    internal static class Board
    {
        /// <summary>The licence store of the test run: a temporary folder (Mono's application data follows XDG_CONFIG_HOME).</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepTheLicenceStoreInATemporaryFolder()
        {
            // A module initializer runs before any test in the assembly, so the licence store
            // moves to the temporary folder before anything can read it.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", VideoRfPdnTests.Folder());
        }

        internal static Testbus Open(StringReporter reporter, params string[] devices)
        {
            Testbus testbus = null;
            TestbusTests.Console(() => testbus = new Testbus(devices, new TestbusController()));
            testbus.Reporter = reporter;
            // Every instrument built on this testbus needs an IP library; setting it to null makes
            // Bert.Test throw.
            testbus.IpLibrary = "tesac.ipl";
            return testbus;
        }

        internal static Testbus Open(params string[] devices)
        {
            return Open(new StringReporter(), devices);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Not in net48; the compiler takes it by name.</summary>
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
