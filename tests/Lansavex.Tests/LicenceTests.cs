/*
 * Exercises licence handling: with no licence stored, construction reports errors through the
 * supplied callback and later calls still proceed unlicensed, and a stored licence whose signature
 * does not verify makes opening a Testbus throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Licensing;
using Xunit;

namespace Lansavex.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void GateWithoutLicenceNotifiesAndLetsInstrumentsRunUnlicensed()
        {
            var messages = new List<Tuple<bool, string>>();
            // Each callback call is recorded as an (isError, text) pair, so both the order and the
            // kind of each message can be asserted.
            var gate = new A.A((isError, text) => messages.Add(Tuple.Create(isError, text)));
            Assert.False(gate.IsGranted);
            Assert.Equal(Tuple.Create(true, ba.cw.c()), messages[0]);

            gate.gb(mask => Assert.Fail("no device library mask without a licence"), (id, ids) => Assert.Fail("no host globals"));
            Assert.Equal(Tuple.Create(true, ba.cw.d()), messages[1]);
            string targetDevs = "unset";
            // The delegate must still be invoked, with null for the devices, so the caller can go
            // on without a licence.
            gate.gb(typeof(Utils), devices => { targetDevs = devices; return new IntPtr(1); });
            Assert.Null(targetDevs);

            messages.Clear();
            new A.A((isError, text) => messages.Add(Tuple.Create(isError, text)), true);
            Assert.Equal(new[] { Tuple.Create(false, ba.cw.C()) }, messages);
        }

        [Fact]
        public void GateRefusesAStoredLicenceThatDoesNotVerify()
        {
            Directory.CreateDirectory(LicenseStore.Folder);
            File.WriteAllText(LicenseStore.GetLicensePath("local"), "LicenseID=7\nCustomer=Somebody");
            try
            {
                LansavexException refused = null;
                TestbusTests.Console(() => refused = Assert.Throws<LansavexException>(() => new Testbus(new[] { "U1:XC7A35T" }, new TestbusController())));
                Assert.Equal("The licence signature does not verify.", refused.Message);
            }
            finally
            {
                // Deleting the file in finally keeps later tests, which expect no licence at all,
                // from finding this one.
                File.Delete(LicenseStore.GetLicensePath("local"));
            }
        }
    }
}
