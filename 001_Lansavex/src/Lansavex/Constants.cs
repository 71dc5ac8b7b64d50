/*
 * Holds fixed values shared across the library as static read-only properties: numeric defaults,
 * location and connection validation patterns, splitter and prefix strings, format templates,
 * environment and library names, and drawing settings for eye images. Each property evaluates its
 * expression on every get, so the list, brush, font and color-blend properties hand a fresh object
 * to each caller.
 */
namespace Lansavex
{
	/// <summary>
    /// General constants
	/// </summary>
	internal static class Constants
	{
		/// <summary>
		/// Scale factor for parts per million: multiplying a ppm figure by it gives the plain
		/// fraction, e.g. 50 * 0.000001 = 0.00005.
		/// </summary>
		public static double Ppm { get { return 0.000001; } }
		public static int Timeout { get { return 15000; } }
		public static bool DefaultTestbyteState { get { return false; } }
		public static DebugInfoLevel DefaultInfoLevel { get { return DebugInfoLevel.Info; } }
		public static int DefaultTckFrequency { get { return 0; } }
		/// <summary>
		/// I2C defaults in bits: a 7-bit slave address with 8-bit address and data registers, and a
		/// 10-bit register size for ten-bit addressing.
		/// </summary>
		public static int DefaultI2CSlaveAddressSize { get { return 7; } }
		public static int DefaultI2CAddressRegSize { get { return 8; } }
		public static int DefaultI2C10BitAddressRegSize { get { return 10; } }
		public static int DefaultI2CDataRegSize { get { return 8; } }
		public static int DefaultSpiRegSize { get { return 8; } }
		public static int SpiMaxRegSize { get { return 16; } }

		public static string ReporterSrcIdGlobal { get { return "QI"; } }
	}

	/// <summary>
	/// Validation constants
	/// </summary>
	internal static class WildCards
	{
		public static string Any { get { return "*"; } }
		public static string FilenameProhibitedChars { get { return ".:-<>"; } }
		public static string FilenameAllowedChars { get { return "_"; } }
	}

	internal static class DebugLevelsNames
	{
		public static string Error { get { return "ERROR"; } }
		public static string Info { get { return "INFO"; } }
		public static string Debug { get { return "DEBUG"; } }
		public static string Trace { get { return "TRACE"; } }
		public static string Jtag { get { return "JTAG"; } }
		public static string JtagDeep { get { return "JTAGDEEP"; } }
	}

	internal static class Rules
	{
		public static string FullLocation { get { return @"^(([\w\d]+|\d*@\d+)\.(#[\w\d_]+|[A-Z0-9_]+|@[\d]+))|(^[A-Z0-9_]+$|\d*@\d+)$"; } }
		public static string DeviceLocation { get { return @"^([A-Z]+\d+|\d*@\d+)$"; } }
		public static string CellLocation { get { return @"([\w\d@#_]+)|([A-Z0-9_]+)"; } }
		/// <summary>
		/// The whole string must be upper-case letters, digits and underscores, e.g. LANE_0.
		/// </summary>
		public static string AliasName { get { return @"(^[A-Z0-9_]+$)"; } }
		/// <summary>
		/// Two endpoints of upper-case letters, digits and _:#@. joined by -&gt; or &lt;-, captured
		/// as left, arrow and right, e.g. U1.TX-&gt;U2.RX gives U1.TX, -&gt; and U2.RX.
		/// </summary>
		public static string Connection { get { return @"^([A-Z0-9_:#@\.]+)(<-|->)([A-Z0-9_:#@\.]+)$"; } }
		/// <summary>
		/// Name=value pair where the value may also hold . @ #, e.g. MODE=U1.@2 splits into MODE
		/// and U1.@2.
		/// </summary>
		public static string Ddr4Ctm { get { return @"^([A-Za-z0-9_]+)=([A-Za-z0-9_\.@#]+)$"; } }
	}

	/// <summary>
	/// Several splitters share a character: . separates both cell and option device, and = both
	/// option value and mode location, so the caller's context decides the meaning.
	/// </summary>
	internal static class Splitters
	{
		public static string DeviceAlias { get { return ":"; } }
		public static string CellLocation { get { return "."; } }
		public static string DeviceLocation { get { return "@"; } }
		public static string ConnectionForward { get { return "->"; } }
		public static string ConnectionReverse { get { return "<-"; } }
		public static string OptionValue { get { return "="; } }
		public static string OptionDevice { get { return "."; } }
		public static string OptionMgtEnumeration { get { return ","; } }
		public static string FolderName { get { return System.IO.Path.DirectorySeparatorChar.ToString(); } }
		public static string FilenameExtension { get { return "."; } }
		public static string Ddr4CtModeLocation { get { return "="; } }
		public static string RfSocDacAdcDelimiter { get { return "__"; } }
	}

	internal static class Prefixes
	{
		public static string PinNumber { get { return "#"; } }
		public static string CellNumber { get { return "@"; } }
		public static string InstrumentIndex { get { return "@"; } }
	}

	internal static class StandardComponents
	{
		public static string Tx { get { return "TX"; } }
		public static string Rx { get { return "RX"; } }
		public static string BertTx { get { return "BERTTX"; } }
		public static string BertRx { get { return "BERTRX"; } }
		public static string Tr { get { return "TR"; } }

		/// <summary>
		/// Built anew on each get, so a caller may change the returned list without affecting
		/// others; All holds TX, RX, TR, BERTTX, BERTRX in that order.
		/// </summary>
		public static System.Collections.Generic.List<string> All { get { return new System.Collections.Generic.List<string>() { Tx, Rx, Tr, BertTx, BertRx }; } }
		public static System.Collections.Generic.List<string> Transmitters { get { return new System.Collections.Generic.List<string>() { Tx, BertTx }; } }
		public static System.Collections.Generic.List<string> Receivers { get { return new System.Collections.Generic.List<string>() { Rx, BertRx }; } }
	}

	internal static class Templates
	{
		/// <summary>
		/// Format strings for string.Format, e.g. Option with U1, TX and 3 gives U1:TX#3, and
		/// OptionValue with A and 5 gives A=5.
		/// </summary>
		public static string Option { get { return "{0}:{1}#{2}"; } }
		public static string OptionValue { get { return "{0}={1}"; } }
		public static string Mgt { get { return "{0}:{1}"; } }
	}

	internal static class Names
	{
		public static string LansavexDir { get { return "LANSAVEX_DIR"; } }
		public static string Path { get { return "PATH"; } }
		public static string DefaultPath { get { return ".\\"; } }
		public static string PathSplitter { get { return System.IO.Path.PathSeparator.ToString(); } }
		public static string IpLibrary { get { return "tesac.ipl"; } }
		public static string SocLibrary { get { return "virtual.fbl"; } }
		/// <summary>
		/// Prepended to a controller type to form the native driver name, so Mesh becomes
		/// DriverMesh.
		/// </summary>
		public static string DriverPrefix { get { return "Driver"; } }
	}

	internal static class EyeImage
	{
		public static double Percent { get { return 100.0; } }
		/// <summary>
		/// Seven colors at seven matching positions from 0 to 1, so the count given to ColorBlend
		/// equals both array lengths and the ends sit at 0 and 1 as GDI+ interpolation expects; the
		/// low end is dark blue and the top red.
		/// </summary>
		public static System.Drawing.Drawing2D.ColorBlend EyePaletteColors
		{
			get
			{
				System.Drawing.Color[] palette = new System.Drawing.Color[]
				{
                    System.Drawing.Color.MidnightBlue,
                    System.Drawing.Color.Cyan,
                    System.Drawing.Color.LimeGreen,
                    System.Drawing.Color.Yellow,
                    System.Drawing.Color.Orange,
                    System.Drawing.Color.OrangeRed,
                    System.Drawing.Color.Red,
				};
				float[] palettePositions = new float[]
				{
					0.0f,
					0.1f,
					0.2f,
					0.5f,
					0.75f,
					0.95f,
					1.0f,
				};

				return new System.Drawing.Drawing2D.ColorBlend(palette.Length)
				{
					Colors = palette,
					Positions = palettePositions,
				};
			}
		}
		/// <summary>
		/// Runs the other way, red at 0 to black at 1, over eight stops; the second stop at 0.001
		/// makes the change from red to orange-red almost immediate.
		/// </summary>
		public static System.Drawing.Drawing2D.ColorBlend EyeLegendColors
		{
			get
			{
				System.Drawing.Color[] palette = new System.Drawing.Color[]
				{
					System.Drawing.Color.Red,
					System.Drawing.Color.OrangeRed,
					System.Drawing.Color.Orange,
					System.Drawing.Color.Yellow,
					System.Drawing.Color.LimeGreen,
					System.Drawing.Color.Cyan,
					System.Drawing.Color.Blue,
					System.Drawing.Color.Black,
				};
				float[] palettePositions = new float[]
				{
					0.0f,
					0.001f,
					0.1f,
					0.2f,
					0.5f,
					0.75f,
					0.95f,
					1.0f,
				};

				return new System.Drawing.Drawing2D.ColorBlend(palette.Length)
				{
					Colors = palette,
					Positions = palettePositions,
				};
			}
		}
		public static System.Drawing.Color EyeBackground { get { return System.Drawing.Color.FromArgb(0xff, 0xff, 0xff, 128); } }
		public static System.Drawing.Color GridColor { get { return System.Drawing.Color.FromArgb(100, System.Drawing.Color.Gray); } }
		public static System.Drawing.Color LimitColor { get { return System.Drawing.Color.FromArgb(100, 0, 200, 0); } }
		public static System.Drawing.Color LimitBorderColor { get { return GridColor; } }
		/// <summary>
		/// A new brush and font are created on each get; both are disposable GDI+ objects owned by
		/// the caller.
		/// </summary>
		public static System.Drawing.Brush TextBrush { get { return new System.Drawing.SolidBrush(System.Drawing.Color.Black); } }
		public static System.Drawing.Font TextFont { get { return new System.Drawing.Font("Consolas", 10); } }
		public static int MinimumGridStep { get { return 50; } }
		public static int MarginX { get { return 50; } }
		public static int MarginY { get { return 50; } }
		public static int MaxScaleFactor { get { return 20; } }
		public static int LegendWidth { get { return 20; } }
		public static int LegendDivCount { get { return 4; } }
		public static int Padding { get { return 5; } }
		public static int LimitX { get { return 100; } }
		public static int MarkMarginX { get { return 5; } }
		public static int MarkMarginY { get { return 5; } }
		public static double LimitY { get { return -0.5; } }
		public static double LegendHeightRatio { get { return 0.6f; } }
		public static string AxisUnitX { get { return "U[%]"; } }
		public static string AxisUnitY { get { return "t[UI]"; } }
		public static string Ber { get { return "BER [%]"; } }
		public static string Extension { get { return ".png"; } }

		public static System.Drawing.Color MemEyeMaskPassColor { get { return System.Drawing.ColorTranslator.FromHtml("#31809F"); } }
		public static System.Drawing.Color MemEyeMaskFailColor { get { return System.Drawing.ColorTranslator.FromHtml("#D55121"); } }
		public static System.Drawing.Color MemEyeFailColor { get { return System.Drawing.ColorTranslator.FromHtml("#FB9C6C"); } }
		public static System.Drawing.Color MemEyePassColor { get { return System.Drawing.ColorTranslator.FromHtml("#CFE990"); } }
		public static System.Drawing.Color MemEyeMeasuredMaskEdgeColor { get { return System.Drawing.ColorTranslator.FromHtml("#184D68"); } }
	}
}
