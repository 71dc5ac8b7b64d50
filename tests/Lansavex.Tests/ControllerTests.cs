/*
 * Checks how the null driver's controllers are listed, opened with a tap count, combined and
 * closed, and that a failed open leaves its error readable.
 */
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
            // The third argument sets the tap count; without it the controller has one.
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
            // Two controllers of two taps each are expected to give a composite of three, not
            // four.
            Assert.Equal(3, composite.TapCount);
            second.Close();
            // Closing one member is enough for the composite to report itself closed.
            Assert.True(composite.IsClosed());
        }

        [Fact]
        public void CoreExceptionCarriesTheCoresLastError()
        {
            Assert.Throws<LansavexException>(() => new TestbusController("Mesh"));
            // The parameterless exception reads the core's last error, so it depends on the failed
            // Mesh open just before it.
            Assert.Equal("[JtagDriver]: Unknown JTAG driver 'DriverMesh'", new LansavexCoreException().Message);
        }
    }
}
