/*
 * Runs JTAG testbus auto-detection through native handles held by a provider. The constructor
 * creates a JTAG manager, registers every TAP of the controller's driver with it, creates one
 * empty scanchain, and then builds one testbus checker per TAP from both. Detect(i) runs
 * autodetection on checker i at TckFrequency and copies the device count, IDCODEs and
 * comma-separated name guesses into a TestbusDetectResult, or returns null on a negative status.
 * The other query methods call Detect again and reshape its result. Dispose frees the checkers
 * before the scanchain and manager they were built from.
 */
using System;

using System.Linq;
using System.Text;

namespace Lansavex
{
    public class TestbusDetector : IDisposable
    {
        /// <summary>
        /// Uses a new TestbusProvider; a tckFrequency of 0 is passed unchanged to every autodetect
        /// call.
        /// </summary>
        public TestbusDetector(TestbusController testbusController, int tckFrequency = 0)
            : this(new TestbusProvider(), testbusController, tckFrequency)
        {
        }

        /// <summary>
        /// The provider parameter lets another ITestbusProvider be supplied, and null falls back to
        /// TestbusProvider. The order matters: the manager must exist before TAPs are added to it,
        /// and both the manager and the scanchain must exist before any checker is created.
        /// </summary>
        internal TestbusDetector(ITestbusProvider provider, TestbusController testbusController, int tckFrequency)
        {
            TckFrequency = tckFrequency;
            if (provider != null)
            {
                this.provider = provider;
            }
            else
            {
                var h = new TestbusProvider();
                this.provider = h;
            }
            jtagManager = this.provider.InvokeCreateJtagManager();
            for (int i = 0; i < testbusController.TapCount; i++)
            {
                // Every TAP index from 0 to TapCount-1 is registered on the same driver object.
                this.provider.InvokeJtagManagerAddDriverTap(jtagManager, testbusController.GetDriverObject(), i);
            }
            // No devices are added to this scanchain here, and all checkers share it.
            dummyScanchain = this.provider.InvokeCreateScanchain();
            // The array length is fixed to TapCount at construction, so slot i always holds the
            // checker for TAP i.
            tbCheckers = new IntPtr[testbusController.TapCount];
            for (int i = 0; i < testbusController.TapCount; i++)
            {
                tbCheckers[i] = this.provider.InvokeCreateTestbusChecker(dummyScanchain, jtagManager, i);
            }
        }

        /// <summary>
        /// Detect reads this on every call, so a change applies from the next detection on.
        /// </summary>
        public int TckFrequency { get; set; }

        // an entry is null if its device fails test or can't read IDs
        public TestbusDetectResult[] DetectAll()
        {
            // There is one slot per checker. A slot stays null when that TAP's autodetection
            // returns a negative status.
            var results = new TestbusDetectResult[tbCheckers.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = Detect(i);
            }
            return results;
        }

        public TestbusDetectResult[] DetectAll(out string detectionReport)
        {
            var results = DetectAll();
            StringBuilder report = new StringBuilder();
            report.AppendLine("------ Testbus detection report: ------");
            if (results == null)
            {
                report.AppendLine("Cannot detect scan-chain devices");
            }
            else
            {
                for (int j = 0; j < results.Length; j++)
                {
                    if (results[j] == null)
                    {
                        report.AppendLine("Detection failed");
                        continue;
                    }
                    // Scanchains are numbered from 1 in the report, and devices (next loop) from
                    // 0.
                    report.AppendFormat("Scanchain {0}: \n", j + 1, results[j].DeviceCount);
                    for (int i = 0; i < results[j].DeviceCount; i++)
                    {
                        report.AppendFormat("\tDevice {0}: \n", i);
                        // An IDCODE of 0 is reported as a device without an IDCODE. Otherwise it
                        // is printed as uppercase hex without leading zeros, e.g. 0x00ABC123
                        // prints "0x ABC123" with no gap, i.e. "0xABC123".
                        if (results[j].idcodes[i] != 0)
                        {
                            report.AppendFormat("\t\tIDCODE: 0x{0:X}\n", results[j].idcodes[i]);
                            if (results[j].names[i].Length > 0)
                            {
                                report.AppendFormat("\t\tPossible devices: \n");
                                for (int k = 0; k < results[j].names[i].Length; k++)
                                {
                                    report.AppendFormat("\t\t\t{0}\n", results[j].names[i][k]);
                                }
                                report.AppendLine("");
                            }
                        }
                        else
                        {
                            report.AppendLine("<device without idcode>");
                        }
                    }
                    report.AppendLine("---------------------------------------");
                }
            }
            detectionReport = report.ToString();
            return results;
        }

        // returns null if device fails test or can't read IDs
        public TestbusDetectResult Detect(int tapIndex = 0)
        {
            // A negative status means failure and yields null; 0 or more continues. A tapIndex
            // outside 0..TapCount-1 throws IndexOutOfRangeException on the array access.
            if (provider.InvokeTestbusAutodetect(tbCheckers[tapIndex], TckFrequency) < 0)
            {
                return null;
            }
            int count;
            provider.InvokeTestbusAutodetectGetDeviceCount(tbCheckers[tapIndex], out count);
            // The native count sizes both the IDCODE and the name arrays.
            var results = new TestbusDetectResult(count);
            for (int i = 0; i < count; i++)
            {
                provider.InvokeTestbusAutodetectGetDeviceIdcode(tbCheckers[tapIndex], i, out results.idcodes[i]);
                string namesCsv;
                provider.InvokeTestbusAutodetectGetGuessedDeviceNamesCsv(tbCheckers[tapIndex], i, out namesCsv);
                // A null CSV becomes an empty array. Otherwise the text is split on commas without
                // trimming, so "A,B" gives ["A","B"] and "A, B" keeps the leading space in " B".
                results.names[i] = namesCsv != null ? namesCsv.Split(',') : new string[] { };
            }
            return results;
        }

        // returns null if device fails test or can't read IDs
        public uint[] DetectIdcodes(int tapIndex = 0)
        {
            // Each of these helpers performs a full new autodetection, so calling two of them
            // scans the chain twice.
            var result = Detect(tapIndex);
            return result != null ? result.idcodes : null;
        }

        // returns null if device fails test or can't read IDs
        public string[][] DetectDevicesNames(int tapIndex = 0)
        {
            var result = Detect(tapIndex);
            return result != null ? result.names : null;
        }

        // returns null if device fails test or can't read IDs
        public string[] DetectDevicesNamesCsv(int tapIndex = 0)
        {
            var result = Detect(tapIndex);
            if (result == null)
            {
                return null;
            }
            // Joins each device's names back with commas, e.g. [["A","B"],[]] becomes ["A,B",""].
            return result.names.Select(names => string.Join(",", names)).ToArray();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases handles in reverse order of creation. Each handle is zeroed after release, so a
        /// second call skips it. The flag only controls SuppressFinalize.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            for (int i = 0; i < tbCheckers.Length; i++)
            {
                if (tbCheckers[i] != IntPtr.Zero)
                {
                    provider.InvokeDisposeTestbusChecker(tbCheckers[i]);
                    tbCheckers[i] = IntPtr.Zero;
                }
            }
            if (dummyScanchain != IntPtr.Zero)
            {
                provider.InvokeDisposeScanchain(dummyScanchain);
                dummyScanchain = IntPtr.Zero;
            }
            if (jtagManager != IntPtr.Zero)
            {
                provider.InvokeDisposeJtagManager(jtagManager);
                jtagManager = IntPtr.Zero;
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Index i of idcodes and of names describes the same detected device.
        /// </summary>
        public class TestbusDetectResult
        {
            public readonly uint[] idcodes;
            public readonly string[][] names;

            internal TestbusDetectResult(int deviceCount)
            {
                idcodes = new uint[deviceCount];
                names = new string[deviceCount][];
            }

            /// <summary>
            /// Equals names.Length, because both arrays are sized from the same count.
            /// </summary>
            public int DeviceCount
            {
                get { return idcodes.Length; }
            }
        }

        /// <summary>
        /// These two handles are not readonly because Dispose sets them to IntPtr.Zero.
        /// </summary>
        private System.IntPtr jtagManager;
        private System.IntPtr dummyScanchain;
        /// <summary>
        /// The array is readonly, but Dispose zeroes its elements.
        /// </summary>
        private readonly System.IntPtr[] tbCheckers;
        private readonly ITestbusProvider provider;
    }
}
