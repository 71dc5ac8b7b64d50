using System.Diagnostics;
using Xunit;

namespace Lansavex.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void EnumerateListsTheNullDriverAndRefusesAnUnknownType()
        {
            TestbusController.Enumerate("Nul", out var ids);
            Assert.Equal(new[] { "NUL0" }, ids);
            Assert.Throws<LansavexException>(() => TestbusController.Enumerate("Mesh", out _));
        }

        [Fact]
        public void ControllersOpenWithTheirTapsAndClose()
        {
            var byDefault = new TestbusController();
            var named = new TestbusController("Nul");
            var twoTaps = new TestbusController("Nul", null, 2);
            Assert.Equal(1, byDefault.TapCount);
            Assert.True(named.IsOpen());
            Assert.Equal(2, twoTaps.TapCount);
            named.Close();
            Assert.True(named.IsClosed());
            var error = Assert.Throws<LansavexException>(() => new TestbusController("Mesh"));
            Assert.Contains("Cannot initialize", error.Message);
            Assert.Throws<LansavexException>(() => new TestbusController("Nul", "NUL7"));
        }

        [Fact]
        public void CompositeOpensOneDriverOverItsControllers()
        {
            var first = new TestbusController("Nul", null, 2);
            var second = new TestbusController("Nul", null, 2);
            var composite = new TestbusControllerComposite(new[] { first, second });
            Assert.True(composite.IsOpen());
            Assert.Equal(3, composite.TapCount);
            second.Close();
            Assert.True(composite.IsClosed());
        }

        [Fact]
        public void CoreExceptionCarriesTheCoresLastError()
        {
            Assert.Throws<LansavexException>(() => new TestbusController("Mesh"));
            Assert.Equal("[JtagDriver]: Unknown JTAG driver 'DriverMesh'", new LansavexCoreException().Message);
        }
    
        [Fact]
        public void ExampleRunsWithMonoAndSaysWhatItDid()
        {
            var exe = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory.Replace("tests/Lansavex.Tests", "examples/Example"), "Example.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.EnvironmentVariables.Remove("LANSAVEX_DIR"); // set by this process's own Lansavex
            var run = Process.Start(start);
            var output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.True(run.ExitCode == 0, output);
            Assert.Contains("Chain check: passed", output);
            Assert.Contains("IDCODE: 0x362D093", output);
            Assert.Contains("LOOP_A -> LOOP_B connected: True", output);
        }
    }
}
