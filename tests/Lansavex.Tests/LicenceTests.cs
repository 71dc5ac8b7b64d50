using System;
using System.Collections.Generic;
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
            var gate = new A.A((isError, text) => messages.Add(Tuple.Create(isError, text)));
            Assert.False(gate.IsGranted);
            Assert.Equal(Tuple.Create(true, ba.cw.c()), messages[0]);

            gate.gb(mask => Assert.Fail("no device library mask without a licence"), (id, ids) => Assert.Fail("no host globals"));
            Assert.Equal(Tuple.Create(true, ba.cw.d()), messages[1]);
            string targetDevs = "unset";
            gate.gb(typeof(Utils), devices => { targetDevs = devices; return new IntPtr(1); });
            Assert.Null(targetDevs);

            messages.Clear();
            new A.A((isError, text) => messages.Add(Tuple.Create(isError, text)), true);
            Assert.Equal(new[] { Tuple.Create(false, ba.cw.C()) }, messages);
        }

        [Fact]
        public void SdkStandInRefusesEveryLicenceRequestAndResponse()
        {
            var record = new LicenseRecord();
            Assert.False(record.IsStored());
            Assert.False(record.Refresh());
            Assert.Equal(9200, record.LastError.ErrorNumber);
            Assert.Equal("Not licensed", record.GetStatusText(false));

            Assert.False(record.SaveAndValidateLicense("LicenseID=7\nFeature.QIS8100="));
            Assert.Equal(9201, record.LastError.ErrorNumber);
            Assert.False(record.IsStored());

            record.ResetSessionCode();
            var request = record.GetActivationInstallationLicenseFileRequest(42, "secret");
            Assert.Contains("LicenseID=42", request);
            Assert.Contains("ComputerName=" + Environment.MachineName, request);
            Assert.DoesNotContain("secret", request);
            string licenseText = null;
            Assert.False(record.ProcessActivateInstallationLicenseFileResponse(request, ref licenseText));
            Assert.Equal(9204, record.LastError.ErrorNumber);

            Assert.False(record.Update(new LicenseStore()));
            Assert.Equal(9102, record.LastError.ErrorNumber);
            Assert.Equal("The licence service cannot be reached.", com.garravan.Client.Licensing.LicenseError.GetWebServiceErrorMessage(record.LastError.ExtendedErrorNumber));
        }
    }
}
