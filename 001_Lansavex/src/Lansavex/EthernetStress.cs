/*
 * Runs a frame-based stress test between two Ethernet instrument ports reached through a Testbus,
 * and gives direct access to PHY registers over MDIO. Test resolves both locations to a host and
 * an instrument index, optionally configures each PHY through its control register and polls the
 * receiving PHY's status register, then sets the link speed and optionally sends a wake-up burst.
 * It then starts the receiver before the transmitter and polls until the sender reports done, the
 * receive counter stalls, or a timeout derived from frame count and speed expires. Public
 * properties are configuration read on each run, and the Last* properties hold the latest run's
 * results. Every hardware call goes through the IEthernetStressProvider given to the constructor.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Lansavex
{
	public class EthernetStress : LansavexSiInstrument
	{
		/// <summary>
		/// All native calls, including those made by PhyConfigurator, go through this provider.
		/// </summary>
		private readonly IEthernetStressProvider _provider;

		/// <summary>
		/// TestFrameSizeInBytes enforces the size limits, and calcBytes adds TestFrameOverhead to
		/// every frame when it turns frame counts into bytes, e.g. 64 + 38 = 102 bytes per frame.
		/// </summary>
		private const uint TestFrameSizeDefault = 64;
		private const uint TestFrameSizeMin = 60;
		private const uint TestFrameSizeMax = 1500;
		private const uint TestFrameOverhead = 38;

		/// <summary>
		/// Milliseconds ApplyPhyOptions waits after setting the reset bit before it reads the bit
		/// back.
		/// </summary>
		private const int DefaultSoftResetWaitTime = 100;
		/// <summary>
		/// Feature string passed to instrument initialization and location resolution for every
		/// port this class resolves.
		/// </summary>
		private const string Features = "ETHRT";

		/// <summary>
		/// IEEE 802.3 clause 22 register numbers: basic control, basic status and the two PHY
		/// identifier words.
		/// </summary>
		private const int PHY_CONTROL_REGISTER = 0;
		private const int PHY_STATUS_REGISTER = 1;
		private const int PHY_ID1_REGISTER = 2;
		private const int PHY_ID2_REGISTER = 3;

		/// <summary>
		/// Control-register bits: reset 15, loopback 14, speed LSB 13, auto-negotiation enable 12,
		/// restart auto-negotiation 9, speed MSB 6. Each value equals its mask, so a masked write
		/// sets the bit when the value is OR-ed in and clears it when 0 is used instead.
		/// </summary>
		private const uint MDIO_AUTONEGOTIATION_VALUE = 0x1000;
		private const uint MDIO_AUTONEGOTIATION_MASK = 0x1000;
		private const uint MDIO_SPEED_100_VALUE = 0x2000;
		private const uint MDIO_SPEED_100_MASK = 0x2000;
		private const uint MDIO_LOOPBACK_VALUE = 0x4000;
		private const uint MDIO_LOOPBACK_MASK = 0x4000;
		private const uint MDIO_RESET_VALUE = 0x8000;
		private const uint MDIO_RESET_MASK = 0x8000;
		private const uint MDIO_RESTART_AUTONEG_VALUE = 0x0200;
		private const uint MDIO_RESTART_AUTONEG_MASK = 0x0200;
		private const uint MDIO_SPEED_1000_VALUE = 0x0040;
		private const uint MDIO_SPEED_1000_MASK = 0x0040;

		/// <summary>
		/// Status-register bits for link up (bit 2) and auto-negotiation complete (bit 5), tested
		/// by CheckLinkStatus.
		/// </summary>
		private const uint MDIO_STATUS_LINK_ESTABLISHED = 0x0004;
		private const uint MDIO_STATUS_AUTONEGOTIATION = 0x0020;

		/// <summary>
		/// The public constructor uses the native-backed EthernetStressProvider.
		/// </summary>
		public EthernetStress(Testbus testbus) : this(new EthernetStressProvider(), testbus)
		{
		}

		/// <summary>
		/// Each internal constructor sets the same defaults: 100 Mbps and 10 link-check attempts
		/// 300 ms apart. PhyAddress stays 0 and every bool option stays false unless the caller
		/// sets it.
		/// </summary>
		internal EthernetStress(IEthernetStressProvider provider, Testbus testbus) : base(testbus)
		{
			_provider = provider;

			LinkSpeed = Speed.SPEED_100MBPS;
			LinkCheckAttempts = 10;
			LinkCheckAttemptTimeoutMs = 300;
		}

		/// <summary>
		/// These variants also pass the instrument provider and, in the next overload, the reporter
		/// provider to the base class.
		/// </summary>
		internal EthernetStress(IEthernetStressProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider) : base(
			instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
		{
			_provider = provider;

			LinkSpeed = Speed.SPEED_100MBPS;
			LinkCheckAttempts = 10;
			LinkCheckAttemptTimeoutMs = 300;
		}

		internal EthernetStress(IEthernetStressProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider,
			IReporterProvider reporterProvider) : base(instrumentProvider, testbus,
			new ReportHandler(reporterProvider, testbus.Reporter))
		{
			_provider = provider;

			LinkSpeed = Speed.SPEED_100MBPS;
			LinkCheckAttempts = 10;
			LinkCheckAttemptTimeoutMs = 300;
		}

		public bool Test(string src, string dest, int framesCount)
		{
			// PhyAddress is used for both ends.
			return Test(src, PhyAddress, dest, PhyAddress, framesCount);
		}

		public bool Test(string src, int srcPhyAddress, string dest, int destPhyAddress, int framesCount)
		{
			// The drop and corruption counts are discarded, so only pass or fail is returned.
			int _, __;
			return Test(src, srcPhyAddress, dest, destPhyAddress, framesCount, out _, out __);
		}

		public bool Test(string src, string dest, int framesCount, out int droppedFramesCount,
			out int corruptedFramesCount)
		{
			return Test(src, PhyAddress, dest, PhyAddress, framesCount, out droppedFramesCount, out corruptedFramesCount);
		}

		public bool Test(string src, int srcPhyAddress, string dest, int destPhyAddress,
			int framesCount, out int droppedFramesCount,
			out int corruptedFramesCount)
		{
			// No extra PHY configuration is passed.
			return Test(src, srcPhyAddress, dest, destPhyAddress, framesCount, out droppedFramesCount,
				out corruptedFramesCount, null);
		}

		/// <summary>
		/// Runs the loopback test. Most of the parameters for PHY configuration are taken from public variables
		/// <paramref name="extraConfig"/> provides a method for extra PHY config, which is applied after initial
		/// configuration process.
		/// </summary>
		public bool Test(string src, int srcPhyAddress, string dest, int destPhyAddress,
			int framesCount, out int droppedFramesCount,
			out int corruptedFramesCount, Action<IPhyConfigurator> extraConfig)
		{
			// Clear values of the last test
			LastTestDurationMillis = 0;
			// These are reset before any hardware call. An exception raised before the polling
			// loop therefore leaves them at zero rather than at the previous run's values.
			LastTestPerformanceEstimateMbps = 0;
			LastFramesReceived = 0;
			LastCorruptedFramesReceived = 0;
			LastBytesReceived = 0;

			// Both ends may resolve to the same host. Later steps compare host and index so that a
			// single port is not configured twice.
			var lansavexHostSrc = GetLansavexHostByFullLocation(src);
			var lansavexHostDest = GetLansavexHostByFullLocation(dest);

			var srcInstrumentLocator = Testbus.GetInstrumentLocator(src);
			var destInstrumentLocator = Testbus.GetInstrumentLocator(dest);

			// Both instruments are initialized before either location is resolved to an index.
			InitializeMultipleLansavexSiInstruments(Features, srcInstrumentLocator, destInstrumentLocator);

			ResolveInstrumentLocation(Features, srcInstrumentLocator);
			ResolveInstrumentLocation(Features, destInstrumentLocator);

			// tx is the sending instrument index and rx the receiving one. They are equal when one
			// port on one host loops back to itself.
			var tx = GetInstrumentIndexByResolvedLocation(srcInstrumentLocator);
			var rx = GetInstrumentIndexByResolvedLocation(destInstrumentLocator);

			// Speed enum values are the rate in Mbps.
			var linkSpeedMbps = (int) LinkSpeed;

			// Bits on the wire include TestFrameOverhead for each frame. The long product keeps
			// large runs from overflowing.
			var totalNumberOfBits = calcBytes(framesCount) * 8L;
			// The timeout is twice the ideal transfer time. Example: 1,000,000 frames of 1500
			// bytes give 1,538,000,000 bytes, or 12,304,000,000 bits, which take 123.04 s at 100
			// Mbps, so the timeout is 246080 ms.
			var timeoutMillisCalculated = (int) (totalNumberOfBits / (linkSpeedMbps * 1000 * 1000d) * 2 * 1000);

			// Example: 1000 frames of 64 bytes give 816000 bits, which take 16 ms at 100 Mbps, and
			// the timeout is raised here to 250 ms.
			if (timeoutMillisCalculated <= 250)
			{
				// Small timeout will cause issues for
				// TestRx control task, so this is minimum
				timeoutMillisCalculated = 250;
			}

			// DisableMdio skips all MDIO access, including extraConfig.
			if (!DisableMdio)
			{
				// PHYs are configured before the link check and before the link speed is set on
				// the instruments.
				ApplyPhyOptions(lansavexHostSrc, tx, srcPhyAddress);

				// The second PHY is configured only when it is a different instrument index or
				// host. The decision uses host and index only, not the PHY addresses.
				if (tx != rx || lansavexHostSrc != lansavexHostDest)
				{
					ApplyPhyOptions(lansavexHostDest, rx, destPhyAddress);
				}

				if (extraConfig != null)
				{
					// This runs after the standard configuration, so its writes land on top of
					// what ApplyPhyOptions wrote.
					extraConfig(new PhyConfigurator(this, lansavexHostSrc, lansavexHostDest, tx, rx, srcPhyAddress, destPhyAddress));
				}
			}

			if (!DisableMdio)
			{
				// Only the receiving PHY's status is checked. With LinkCheck off, the status is
				// still read and reported once.
				CheckLinkStatus(lansavexHostDest, rx, destPhyAddress);
			}

			// Sets the rate on the instruments themselves, separately from the PHY speed bits. It
			// is called once when both ends are the same port.
			_provider.InvokeEthernetRealTimeSetLinkSpeed(lansavexHostSrc, tx, (int)LinkSpeed);
			if (tx != rx || lansavexHostSrc != lansavexHostDest)
				_provider.InvokeEthernetRealTimeSetLinkSpeed(lansavexHostDest, rx, (int)LinkSpeed);

			// Wake-up burst. Its timeout comes from calcTimeoutMs with no 250 ms floor, and its
			// results are read and discarded. The Reset calls below then run before the measured
			// test.
			if (PreTestFramesCount > 0)
			{
				var timeoutMillisPretest = calcTimeoutMs(calcBytes(PreTestFramesCount));

				// Run pre-test process to wake up Ethernet link
				var stopWatchPreTest = new Stopwatch();
				stopWatchPreTest.Reset();
				stopWatchPreTest.Start();

				_provider.InvokeEthernetRealTimeStartRx(lansavexHostDest, rx);
				_provider.InvokeEthernetRealTimeStartTx(lansavexHostSrc, tx, (uint)PreTestFramesCount, TestFrameSizeInBytes);

				// Polls every 250 ms until the sender reports done or the time runs out. A timeout
				// here raises no error.
				while (stopWatchPreTest.ElapsedMilliseconds < timeoutMillisPretest)
				{
					if (_provider.InvokeEthernetRealTimePollStatus(lansavexHostSrc, tx))
						break;

					Thread.Sleep(250);
				}

				// Ensure all frames have arrived
				Thread.Sleep(calcTimeoutMs(TestFrameSizeInBytes));

				uint _, __;
				_provider.InvokeEthernetRealTimeGetResults(lansavexHostDest, rx, out _, out __);
			}

			// Each distinct instrument is reset before the measured run.
			_provider.InvokeEthernetRealTimeReset(lansavexHostSrc, tx);
			if (tx != rx || lansavexHostSrc != lansavexHostDest)
				_provider.InvokeEthernetRealTimeReset(lansavexHostDest, rx);
			
			// The receiver is started before the transmitter so it is already listening when the
			// first frame goes out. The stopwatch times the run from just before transmit starts.
			_provider.InvokeEthernetRealTimeStartRx(lansavexHostDest, rx);

			var stopWatch = new Stopwatch();
			stopWatch.Reset();
			stopWatch.Start();

			_provider.InvokeEthernetRealTimeStartTx(lansavexHostSrc, tx, (uint)framesCount, TestFrameSizeInBytes);

			// Receive count from the previous poll, starting at 0, used for stuck detection.
			uint prevFramesReceived = 0;

			// The loop exits early when the sender reports completion. Each iteration sleeps 250
			// ms before reading results.
			while (stopWatch.ElapsedMilliseconds < timeoutMillisCalculated)
			{
				if (_provider.InvokeEthernetRealTimePollStatus(lansavexHostSrc, tx))
					break;

				Thread.Sleep(250);

				// Results are read only when stuck detection or progress reporting needs them.
				if (!DisableTestStuckDetection || ReportTestProgress)
				{
					uint framesReceived, errorFrames;
					_provider.InvokeEthernetRealTimeGetResults(lansavexHostDest, rx, out framesReceived, out errorFrames);

					// checked casts throw OverflowException if a counter exceeds int.MaxValue.
					LastFramesReceived = checked((int)framesReceived);
					LastCorruptedFramesReceived = checked((int)errorFrames);
					LastBytesReceived = calcBytes(framesReceived);

					// If no new frames arrived since the last poll, the run counts as stuck. That
					// includes a first poll that still reads 0 frames after 250 ms. With
					// DisableTestStuckDetection set, the loop just continues.
					if (framesReceived == prevFramesReceived)
					{
						if (!DisableTestStuckDetection)
						{
							// This path returns false without throwing and leaves
							// LastTestDurationMillis at 0.
							corruptedFramesCount = checked((int)errorFrames);
							droppedFramesCount = calcDroppedFrames(framesCount, checked((int)framesReceived));
							return false;
						}
					}
					else
					{
						if (ReportTestProgress)
						{
							// Example: 1234567 frames are reported as 1.23M.
							ReportInfo(Math.Round(framesReceived/1000000.0, 2) + "M frames received");
						}
					}

					prevFramesReceived = framesReceived;
				}
			}

			// Reached both on completion and on timeout. The poll below tells the two apart.
			stopWatch.Stop();

			// A final poll catches a sender that finished during the last sleep.
			if (!_provider.InvokeEthernetRealTimePollStatus(lansavexHostSrc, tx))
			{
				throw new LansavexException("Ethernet stress/real-time test stuck (by timeout)");
			}

			LastTestDurationMillis = stopWatch.ElapsedMilliseconds;
			// Uses the ideal bit count rather than the received one, divided by 1024*1024.
			// Example: 816000 bits over 500 ms give 0.778 / 0.5 = 1.556, truncated to 1.
			LastTestPerformanceEstimateMbps = (int)((totalNumberOfBits / (1024 * 1024.0)) / (LastTestDurationMillis / 1000.0));

			// Ensure all frames have arrived
			Thread.Sleep(calcTimeoutMs(TestFrameSizeInBytes));

			// The final counts overwrite the progress values and decide the result.
			uint frameCountFinalReceived, errorFramesCountFinal;
			_provider.InvokeEthernetRealTimeGetResults(lansavexHostDest, rx, out frameCountFinalReceived,
				out errorFramesCountFinal);

			LastFramesReceived = checked((int)frameCountFinalReceived);
			LastCorruptedFramesReceived = checked((int)errorFramesCountFinal);
			LastBytesReceived = calcBytes(frameCountFinalReceived);

			corruptedFramesCount = checked((int)errorFramesCountFinal);
			droppedFramesCount = calcDroppedFrames(framesCount, checked((int)frameCountFinalReceived));
			// Passes only when no frame was corrupted and none was missing. Extra received frames
			// do not cause a failure.
			return corruptedFramesCount == 0 && droppedFramesCount == 0;
		}

		/// <summary>
		/// Returns 0 when at least as many frames arrived as were sent. Example: 100 sent and 103
		/// received give 0, while 100 sent and 97 received give 3.
		/// </summary>
		private int calcDroppedFrames(int framesCount, int framesReceived)
		{
			if (framesCount <= framesReceived)
			{
				return 0;
			}
			return framesCount - framesReceived;
		}

		/// <summary>
		/// Standalone register write that initializes and resolves this one location on every call.
		/// The default mask covers every bit.
		/// </summary>
		public void WritePhyRegister(string phyLocation, int phyAddress, int regAddress, uint writeValue,
			uint writeMask = 0xFFFFFFFF)
		{
			var lansavexHost = GetLansavexHostByFullLocation(phyLocation);
			var instrumentLocator = Testbus.GetInstrumentLocator(phyLocation);

			InitializeLansavexSiInstrument(Features, instrumentLocator);
			ResolveInstrumentLocation(Features, instrumentLocator);

			var instrumentIndex = GetInstrumentIndexByResolvedLocation(instrumentLocator);

			_provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHost, instrumentIndex, phyAddress, regAddress, writeValue,
				writeMask);
		}

		/// <summary>
		/// Uses the same resolution steps as WritePhyRegister, followed by a single register read.
		/// </summary>
		public void ReadPhyRegister(string phyLocation, int phyAddress, int regAddress, out uint readValue)
		{
			var lansavexHost = GetLansavexHostByFullLocation(phyLocation);
			var instrumentLocator = Testbus.GetInstrumentLocator(phyLocation);

			InitializeLansavexSiInstrument(Features, instrumentLocator);
			ResolveInstrumentLocation(Features, instrumentLocator);

			var instrumentIndex = GetInstrumentIndexByResolvedLocation(instrumentLocator);

			_provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHost, instrumentIndex, phyAddress, regAddress, out readValue);
		}

		/// <summary>
		/// Expected link-speed for both PHYs
		/// </summary>
		/// <remarks>
		/// This is used for PHY initial configuration only.
		/// Test code accesses it in read-only mode and applies on each test run.
		/// </remarks>
		public Speed LinkSpeed { get; set; }

		/// <summary>
		/// Disables all MDIO logic
		/// </summary>
		public bool DisableMdio { get; set; }

		/// <summary>
		/// Check only, requires DisableMdio = false
		/// </summary>
		public bool LinkCheck { get; set; }

		/// <summary>
		/// Try to configure PHYs, how many times
		/// </summary>
		public int LinkCheckAttempts { get; set; }

		/// <summary>
		/// Try to configure PHYs, timeout between attempts (ms)
		/// </summary>
		public int LinkCheckAttemptTimeoutMs { get; set; }

		/// <summary>
		/// Disable check whether register 0 contains the expected configuration
		/// </summary>
		public bool DisablePhyConfCheck { get; set; }

		/// <summary>
		/// A number of register 0 bits depend on this option
		/// </summary>
		public bool AutoNegotiation { get; set; }

		/// <summary>
		/// Do not restart auto-negotiation when <see cref="AutoNegotiation" /> is on
		/// </summary>
		public bool DisableForceAutoNegotiation { get; set; }

		/// <summary>
		/// By default test performs soft reset before applying any PHY settings
		/// </summary>
		public bool DisableSoftReset { get; set; }

		/// <summary>
		/// Apply the PHY configuration together with a soft reset of the PHY.
		/// </summary>
		/// <remarks>
		/// This was necessary for some PHYs, which require some time before make effect.
		/// </remarks>
		public bool SoftResetOnApply { get; set; }

		/// <summary>
		/// A number of register 0 bits depend on this option
		/// </summary>
		public bool Loopback { get; set; }

		/// <summary>
		/// Address of PHY (for both, if not specified separately)
		/// </summary>
		public int PhyAddress { get; set; }

		/// <summary>
		/// Duration of last test run, in milliseconds
		/// </summary>
		public long LastTestDurationMillis { get; private set; }

		/// <summary>
		/// Estimate of speed using test duration (byte-to-byte, Megabits/sec)
		/// </summary>
		public int LastTestPerformanceEstimateMbps { get; private set; }

		/// <summary>
		/// Number of received frames (including erroneous)
		/// </summary>
		public int LastFramesReceived { get; private set; }

		/// <summary>
		/// Number of corrupted frames
		/// </summary>
		public int LastCorruptedFramesReceived { get; private set; }

		/// <summary>
		/// Number of received bytes (including those in erroneous frames)
		/// </summary>
		public long LastBytesReceived { get; private set; }

		/// <summary>
		/// Size of frame to be used
		/// </summary>
		public uint TestFrameSizeInBytes
		{
			get { return TestFrameSize; }
			set
			{
				// The range 60..1500 is inclusive. An out-of-range value throws and leaves the
				// current size unchanged.
				if (value < TestFrameSizeMin || value > TestFrameSizeMax)
				{
					throw new LansavexException("Invalid test frame size, should be between " + TestFrameSizeMin + " and " + TestFrameSizeMax);
				}

				TestFrameSize = value;
			}
		}

		/// <summary>
		/// Backing field, starting at 64 bytes.
		/// </summary>
		private uint TestFrameSize = TestFrameSizeDefault;

		/// <summary>
		/// Number of frames sent before the test to wake up the link
		/// </summary>
		public int PreTestFramesCount { get; set; }

		/// <summary>
		/// Disable stuck detection
		/// </summary>
		public bool DisableTestStuckDetection { get; set; }

		/// <summary>
		/// Enables more real-time polling for test results
		/// </summary>
		public bool ReportTestProgress { get; set; }

		/// <summary>
		/// Bytes on the wire for a frame count. Example: 1000 frames of 64 bytes, plus 38 bytes
		/// each, give 102000 bytes.
		/// </summary>
		private long calcBytes(long frames)
		{
			return frames*(TestFrameSizeInBytes + TestFrameOverhead);
		}

		/// <summary>
		/// Twice the ideal time to send the given bytes, with a 1 ms floor. Example: when called
		/// with TestFrameSizeInBytes, 64 bytes at 100 Mbps give 0.01 ms, which truncates to 0 and
		/// is raised to 1.
		/// </summary>
		private int calcTimeoutMs(long bytes)
		{
			var linkSpeedMbps = (int) LinkSpeed;
			var timeoutMillisCalculated = (int) ((bytes*8)/(linkSpeedMbps*1000*1000d)*2*1000);
			if (timeoutMillisCalculated <= 0)
				return 1;
			return timeoutMillisCalculated;
		}

		/// <summary>
		/// Checks that a PHY answers at phyAddress, optionally soft-resets it, writes the
		/// control-register bits derived from the properties, and reads the register back to verify
		/// them.
		/// </summary>
		private void ApplyPhyOptions(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int phyAddress)
		{
			uint id1, id2;
			_provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_ID1_REGISTER, out id1);
			_provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_ID2_REGISTER, out id2);
			// ID2 is printed first, then ID1.
			ReportInfo(string.Format("Ethernet PHY has ID: 0x{0:X4}:{1:X4}", id2, id1));

			// When both ID words read as all ones, the code treats it as no PHY at this address.
			if ((id1 & 0xFFFF) == 0xFFFF && (id2 & 0xFFFF) == 0xFFFF)
			{
				// Invalid PHY IDs
				throw new LansavexException(string.Format("Invalid ID of PHY (0x{0:X4}:{1:X4}) with address {2}. Check PHY address!", id2, id1, phyAddress));
			}

			// The reset bit is expected to clear itself within DefaultSoftResetWaitTime. If it is
			// still set on read-back, the run aborts.
			if (!DisableSoftReset)
			{
				_provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_CONTROL_REGISTER,
					MDIO_RESET_VALUE, MDIO_RESET_MASK);
				Thread.Sleep(DefaultSoftResetWaitTime);

				// Check the reg, it must pass
				{
					uint readResetEnabledRes;
					_provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_CONTROL_REGISTER, out readResetEnabledRes);
					if ((readResetEnabledRes & MDIO_RESET_MASK) != 0)
					{
						throw new LansavexException(string.Format("Soft reset failed for PHY (0x{0:X4}:{1:X4}) with address {2}. Control register value: 0x{3:X4}",
							id2, id1, phyAddress, readResetEnabledRes));
					}
				}
			}

			// Builds a value and a mask so that only the listed bits are touched. Each option bit
			// is always in the mask, so an option that is false clears its bit.
			uint controlRegValue = 0;
			uint controlRegMask = 0;

			controlRegValue |= (uint) (Loopback ? MDIO_LOOPBACK_VALUE : 0);
			controlRegMask |= MDIO_LOOPBACK_MASK;
			controlRegValue |= (uint) (AutoNegotiation ? MDIO_AUTONEGOTIATION_VALUE : 0);
			controlRegMask |= MDIO_AUTONEGOTIATION_MASK;
			// Speed is encoded in bits 13 and 6: 100 Mbps sets 13, 1000 Mbps sets 6, and 10 Mbps
			// leaves both clear.
			controlRegValue |= (uint) (LinkSpeed == Speed.SPEED_100MBPS ? MDIO_SPEED_100_VALUE : 0);
			controlRegMask |= MDIO_SPEED_100_MASK;
			controlRegValue |= (uint)(LinkSpeed == Speed.SPEED_1000MBPS ? MDIO_SPEED_1000_VALUE : 0);
			controlRegMask |= MDIO_SPEED_1000_MASK;
			// Reset is in the mask with value 0, so the write clears it and verification expects
			// it to be clear.
			controlRegMask |= MDIO_RESET_MASK;

			// This snapshot is taken before the restart bit is added, so verification ignores
			// restart auto-negotiation, a self-clearing bit in IEEE 802.3. Example with
			// auto-negotiation at 100 Mbps and no loopback: value 0x3200, full mask 0xF240,
			// verified mask 0xF040.
			var controlRegMaskUnverified = controlRegMask;

			if (AutoNegotiation && !DisableForceAutoNegotiation)
			{
				controlRegValue |= (uint) (MDIO_RESTART_AUTONEG_VALUE);
				controlRegMask |= (uint) (MDIO_RESTART_AUTONEG_MASK);
			}

			// Writes the configuration, then the same configuration with reset set. The regular
			// write below then applies it a third time.
			if (SoftResetOnApply)
			{
				_provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_CONTROL_REGISTER,
					controlRegValue, controlRegMask);
				_provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_CONTROL_REGISTER,
					(uint)(controlRegValue | MDIO_RESET_VALUE), (uint)(controlRegMask | MDIO_RESET_MASK));
			}

			_provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_CONTROL_REGISTER,
				controlRegValue, controlRegMask);

			// The read-back compares only the verified bits. It is skipped when
			// DisablePhyConfCheck or SoftResetOnApply is set.
			uint ctrlCheckRead = 0;
			_provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_CONTROL_REGISTER,
				out ctrlCheckRead);

			// But the configuration may not take effect with some PHYs or they require some time before
			// applying the configuration.
			if (!DisablePhyConfCheck && !SoftResetOnApply &&
				(ctrlCheckRead & controlRegMaskUnverified) != (controlRegValue & controlRegMaskUnverified))
			{
				throw new LansavexException(
					string.Format(
						"The applied PHY config is not matching to the actual one (applied: 0x{0:X4}, mask: 0x{1:X4}, actual 0x{2:X4})",
						controlRegValue, controlRegMask, ctrlCheckRead));
			}
		}

		/// <summary>
		/// Polls the status register up to LinkCheckAttempts times, sleeping
		/// LinkCheckAttemptTimeoutMs after each failed attempt. If LinkCheckAttempts is 0 or less,
		/// no read happens.
		/// </summary>
		private void CheckLinkStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int phyAddress)
		{
			for (var attempt = 0; attempt < LinkCheckAttempts; attempt++)
			{
				uint statusRead = 0;
				_provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHost, instrumentIndex, phyAddress, PHY_STATUS_REGISTER,
					out statusRead);

				ReportInfo(string.Format("Fetched status of RX PHY: 0x{0:X4}", statusRead));

				var isLinkUp = (statusRead & MDIO_STATUS_LINK_ESTABLISHED) != 0;
				var isAutoNegotiationCompleted = (statusRead & MDIO_STATUS_AUTONEGOTIATION) != 0;
				var isLastAttempt = attempt + 1 >= LinkCheckAttempts;

				var success = true;

				// With LinkCheck off, the loop stops after one read whose only effect is the
				// report above.
				if (!LinkCheck)
				{
					break;
				}

				// Loopback skips the link-up requirement. Auto-negotiation completion is still
				// required when it is enabled.
				if (!Loopback)
				{
					if (!isLinkUp)
					{
						success = false;

						// A failure throws only on the last attempt. Earlier failures fall through
						// to the sleep and retry.
						if (isLastAttempt)
						{
							throw new LansavexException("Status: link is not established - FAIL");
						}
					}
					else
					{
						ReportInfo("Status: link is up");
					}
				}

				if (AutoNegotiation)
				{
					if (!isAutoNegotiationCompleted)
					{
						success = false;

						if (isLastAttempt)
						{
							throw new LansavexException("Status: auto-negotiation is not completed - FAIL");
						}
					}
					else
					{
						ReportInfo("Status: auto-negotiation completed");
					}
				}

				// Success needs every enabled check to pass on the same read.
				if (success)
					break;

				Thread.Sleep(LinkCheckAttemptTimeoutMs);
			}
		}

		/// <summary>
		/// Values are in Mbps. They are passed directly as the instrument link speed and used in
		/// the timeout arithmetic.
		/// </summary>
		public enum Speed
		{
			SPEED_100MBPS = 100,
			SPEED_10MBPS = 10,
			SPEED_1000MBPS = 1000,
		}

		/// <summary>
		/// Handed to the extraConfig callback of Test. Tx means the source PHY and Rx the
		/// destination PHY.
		/// </summary>
		public interface IPhyConfigurator
		{
			void WriteTxPhyRegister(int regAddress, uint writeValue, uint writeMask);
			void ReadTxPhyRegister(int regAddress, out uint readValue);
			void WriteRxPhyRegister(int regAddress, uint writeValue, uint writeMask);
			void ReadRxPhyRegister(int regAddress, out uint readValue);
		}

		/// <summary>
		/// Holds one run's hosts, instrument indices and PHY addresses, so the callback can address
		/// either PHY without resolving locations again.
		/// </summary>
		private class PhyConfigurator : IPhyConfigurator
		{
			private readonly EthernetStress parent;
			private readonly LansavexInstrument.LansavexHost lansavexHostSrc;
			private readonly LansavexInstrument.LansavexHost lansavexHostDest;
			private readonly int tx;
			private readonly int rx;
			private readonly int srcPhyAddress;
			private readonly int destPhyAddress;

			internal PhyConfigurator(EthernetStress parent, LansavexInstrument.LansavexHost lansavexHostSrc, LansavexInstrument.LansavexHost lansavexHostDest, int tx, int rx, int srcPhyAddress, int destPhyAddress)
			{
				this.parent = parent;
				this.lansavexHostSrc = lansavexHostSrc;
				this.lansavexHostDest = lansavexHostDest;
				this.tx = tx;
				this.rx = rx;
				this.srcPhyAddress = srcPhyAddress;
				this.destPhyAddress = destPhyAddress;
			}

			public void ReadTxPhyRegister(int regAddress, out uint readValue)
			{
				parent._provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHostSrc, tx, srcPhyAddress, regAddress,
					out readValue);
			}

			public void ReadRxPhyRegister(int regAddress, out uint readValue)
			{
				parent._provider.InvokeEthernetRealTimeReadPhyRegister(lansavexHostDest, rx, destPhyAddress, regAddress,
					out readValue);
			}

			public void WriteTxPhyRegister(int regAddress, uint writeValue, uint writeMask)
			{
				parent._provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHostSrc, tx, srcPhyAddress, regAddress,
					writeValue, writeMask);
			}

			public void WriteRxPhyRegister(int regAddress, uint writeValue, uint writeMask)
			{
				parent._provider.InvokeEthernetRealTimeWritePhyRegister(lansavexHostDest, rx, destPhyAddress, regAddress,
					writeValue, writeMask);
			}
		}
	}
}
