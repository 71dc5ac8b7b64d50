using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lansavex.Properties;
using Convert = System.Convert;

namespace Lansavex
{
    /// <summary>
    /// Bit error tests and eye scans over serial lanes. Each public measurement parses connections
    /// and options, runs Init, measures, and then resets BERT on every device involved.
    /// </summary>
    public class Bert : LansavexInstrument
    {
		private readonly IBertProvider _provider;

		/// <summary>
		/// Initializes the class. Required before any other operation.
		/// </summary>
		/// <param name="testbus">Existing testbus where the test will be executed.</param>
		public Bert(Testbus testbus) : this(new BertProvider(testbus.lc), testbus)
		{
		}

		/// <summary>
		/// Multiplication factor to be applied on the final image before saving to the disk.
		/// Must be of power of 2.
		/// </summary>
		public int EyeScaleFactor { get; set; } = 4;

		internal Bert(IBertProvider provider, Testbus testbus) : base(testbus)
		{
			_provider = provider;
			DrawAxes = true;
			DrawLimit = true;
		}

		internal Bert(IBertProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider)
			: base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
		{
			_provider = provider;
			DrawAxes = true;
			DrawLimit = true;
		}

		/// <summary>
		/// Test/measures a Serial Lanes connection (only one transceiver to one receiver).
		/// </summary>
		/// <param name="connection">Connection in the form: {tileName}[.{tileId}]:{mgtIndex}[->,<-]{tileName}[.{tileId}]:{mgtIndex}.</param>
		/// <param name="options">Array of configuration options in the form: {transceiverType}[##{tileId}]:{transceiverIndex}#{paramId}#{setting}.</param>
		/// <param name="timeMillisecond">Time in milliseconds.</param>
		/// <param name="bitErrors">Total number of bit errors.</param>
		/// <param name="bitsReceived">Total number of bits measured.</param>
		public void Test(
			string connection,
			string[] options,
			int timeMillisecond,
			out long bitErrors,
			out long bitsReceived)
		{
			// Single-connection form of TestMultiple. Index 0 of the result arrays is the only
			// entry.
			long[] bitsErrorsArray;
			long[] bitsReceivedArray;
			TestMultiple(new[] {connection}, options, timeMillisecond, out bitsErrorsArray,
				out bitsReceivedArray);
			bitErrors = bitsErrorsArray[0];
			bitsReceived = bitsReceivedArray[0];
		}

		/// <summary>
		/// Test/measures multiple Serial Lanes connections in parallel. Before starting the test
		/// it configures the connection parameters by the using of the options and the BERT module
		/// (BertInit, BertSetOption, BertApply, BertActivate, BertStart to all ports/mgts...)
		/// </summary>
		/// <param name="connections">Array of connections.</param>
		/// <param name="options">Array of configuration options.</param>
		/// <param name="timeMillisecond">Time in milliseconds.</param>
		/// <param name="bitErrors">Total number bit errors.</param>
		/// <param name="bitsReceived">Total number of bits measured.</param>
		public void TestMultiple(
			string[] connections,
			string[] options,
			int timeMillisecond,
			out long[] bitErrors,
			out long[] bitsReceived)
		{
			var parser = new ConnectionParser();
			parser.ParseConnections(connections);
			parser.ParseOptions(options);
			Init(parser);
			// One wait on the first parsed device covers every connection, because Init started
			// all transmitters beforehand. If connections is empty, First throws
			// InvalidOperationException.
			Wait(parser.Devices.First(), timeMillisecond);
			// Results come back in input connection order, one entry per receiving end.
			IEnumerable<DeviceMgtTuple> receivers = parser.Connections.Select(c => c.RxConnection);
			ICollection<long> errors, received;
			GetResultsAll(receivers, out errors, out received);
			bitErrors = errors.ToArray();
			bitsReceived = received.ToArray();
			ResetBertAll(parser.Devices);
		}

		/// <summary>
		/// Creates eye test image for one connection.
		/// </summary>
		/// <param name="connection">Connection in the form: {tileName}[.{tileId}]:{mgtIndex}[->,<-]{tileName}[.{tileId}]:{mgtIndex}.</param>
		/// <param name="options">Array of configuration options in the form: {transceiverType}[##{tileId}]:{transceiverIndex}#{paramId}#{setting}.</param>
		/// <param name="filepath">Name of the eye image.</param>
		public void Eye(
			string connection,
			string[] options,
			string filepath)
		{
			long eyeError;
			uint maxErrors;
			uint[,] points;
			// Zero margins skip the limit mask. They also make the eye error 0: the centre cell's
			// cutoff test computes 0/0.0, which is NaN, so it never passes.
			EyeMask(connection, options, out eyeError, out maxErrors, out points, 0, 0, filepath);
		}

		/// <summary>
		/// Creates eye test images for multiple connections in parallel.
		/// </summary>
		/// <param name="connections">Array of connections.</param>
		/// <param name="options">Array of configuration options.</param>
		/// <param name="folderpath">Path to the eye images folder.</param>
		public void EyeMultiple(
			string[] connections,
			string[] options,
			string folderpath)
		{
			long eyeErrors;
			uint[] maxErrors;
			uint[][,] pointsArray;
			EyeMaskMultiple(connections, options, out eyeErrors, out maxErrors, out pointsArray, 0, 0,
				folderpath);
		}

		/// <summary>
		/// Creates an eye test image for one connection. The eye width and height is scaled by margin.
		/// If margin is greater than 0 and smaller or equal to 1 outer pixels will be cut off accordingly.
		/// </summary>
		/// <param name="connection">Connection in the form: {tileName}[.{tileId}]:{mgtIndex}[->,<-]{tileName}[.{tileId}]:{mgtIndex}.</param>
		/// <param name="options">Array of configuration options in the form: {transceiverType}[##{tileId}]:{transceiverIndex}#{paramId}#{setting}.</param>
		/// <param name="eyeErrors">Calculated total number of errors of the eye.</param>
		/// <param name="maxErrors">Maximum value of error rate of the eye, used as upper boundary of the color palette.</param>
		/// <param name="points">Error rate values of the eye.</param>
		/// <param name="marginX">Horizontal margin for error calculation (between 0 and 1).</param>
		/// <param name="marginY">Vertical margin for error calculation (between 0 and 1).</param>
		/// <param name="filepath">Path to eye image. If null provided the image won't be saved.</param>
		public void EyeMask(
			string connection,
			string[] options,
			out long eyeErrors,
			out uint maxErrors,
			out uint[,] points,
			double marginX = .25,
			double marginY = .25,
			string filepath = null)
		{
			long errors;
			uint[] maxErrorsArray;
			uint[][,] pointsAggregation;
			// isFolderPath false means filepath is the full image path, not a folder.
			MeasureEyes(new[] {connection}, options, out errors, out maxErrorsArray, out pointsAggregation,
				marginX, marginY, filepath, false);
			eyeErrors = errors;
			maxErrors = maxErrorsArray[0];
			points = pointsAggregation[0];
		}

		/// <summary>
		/// Creates an eye test image for multiple connection. The eye width and height is scaled by margin.
		/// If margin is greater than 0 and smaller or equal to 1 outer pixels will be cut off accordingly.
		/// </summary>
		/// <param name="connections">Array of connections.</param>
		/// <param name="options">Array of configuration options.</param>
		/// <param name="totalEyeErrors">Calculated total number of errors of all eyes.</param>
		/// <param name="maxErrors">Array of maximum error rates used as upper boundary of the color palette.</param>
		/// <param name="pointsArray">Error rate values of the eyes.</param>
		/// <param name="marginX">Horizontal margin for error calculation (between 0 and 1).</param>
		/// <param name="marginY">Vertical margin for error calculation (between 0 and 1).</param>
		/// <param name="folderpath">Path to eye images. If null provided, the images won't be saved.</param>
		public void EyeMaskMultiple(
			string[] connections,
			string[] options,
			out long totalEyeErrors,
			out uint[] maxErrors,
			out uint[][,] pointsArray,
			double marginX = .25,
			double marginY = .25,
			string folderpath = null)
		{
			MeasureEyes(connections, options, out totalEyeErrors, out maxErrors, out pointsArray, marginX,
				marginY, folderpath, true);
		}

		/// <summary>
		/// True if drawing axes is required. Set before the eye is measured.
		/// </summary>
		public bool DrawAxes { get; set; }

		/// <summary>
		/// True if drawing limit mask is required. Set before the eye is measured.
		/// </summary>
		public bool DrawLimit { get; set; }

		/// <summary>
		/// isFolderPath decides what path means. If true, path is a folder that gets one image per
		/// connection, named after the connection. If false, path is the single image file.
		/// </summary>
		private void MeasureEyes(
			string[] connections,
			string[] options,
			out long totalEyeErrors,
			out uint[] maxErrors,
			out uint[][,] pointsArray,
			double marginX,
			double marginY,
			string path,
			bool isFolderPath
			)
		{
			// parse arguments and initiate
			var parser = new ConnectionParser();
			parser.ParseConnections(connections);
			parser.ParseOptions(options);
			Init(parser);
			// ParseConnections adds exactly one Connection per input string or throws, so index
			// stays within pointsAgg and maxErrors.
			int count = connections.Length;
			var pointsAgg = new uint[count][,]; // point arrays for all eye measurements
			var index = 0;
			long eyeError = 0; // accumulated eye error
			ValidateMargin(ref marginX, ref marginY);
			maxErrors = new uint[count]; // max error rates of all eye measurements
			// iterate over rx connection to get eye points

			foreach (Connection con in parser.Connections)
			{
				// get tile to init eyes
				Device dev =
					parser.Devices.Find(
						d => d.Name == con.RxConnection.DeviceName);

				// create eye image file path if needed
				CreateEyeByConnection(con, dev, out maxErrors[index], path, index, marginX, marginY, ref pointsAgg,
					isFolderPath);
				// The total is the sum over all connections. Each term counts only the diamond set
				// by the clamped margins.
				eyeError += GetEyeError(pointsAgg[index], marginX, marginY);
				index++;
			}

			pointsArray = pointsAgg;
			totalEyeErrors = eyeError;
			ResetBertAll(parser.Devices);
		}

		/// <summary>
		/// Clamps each margin into [0, 1]. NaN fails both comparisons and passes through unchanged.
		/// </summary>
		private void ValidateMargin(ref double marginX, ref double marginY)
		{
			if (marginX < 0)
				marginX = 0;
			if (marginX > 1)
				marginX = 1;
			if (marginY < 0)
				marginY = 0;
			if (marginY > 1)
				marginY = 1;
		}

		/// <summary>
		/// Order matters. InitAllHosts must run first because the BertInit loop reads
		/// device.LansavexHost. BertInit precedes the option writes, and apply and receiver
		/// activation precede starting transmitters.
		/// </summary>
		private void Init(ConnectionParser parser)
		{
			EnsureIpLibraryDefined();

			// init connections
			InitAllHosts(parser.Devices);

			// calls binary interface
			foreach (Device device in parser.Devices)
			{
				// Distinct mgts of all tiles, with transmitters and receivers together.
				string[] allMgts = device.GetAllMgts().ToArray();
				_provider.InvokeBertInit(device.LansavexHost, allMgts.Length, allMgts);
			}

			// set all options
			SetAllOptions(parser.BertSetOptions);

			// Apply bert config
			ApplyBertAll(parser.Devices);

			// Activate bert rx
			ActivateReceivers(parser.Devices);

			// Start bert tx
			StartTransmitters(parser.Devices);
		}

		private void CreateEyeByConnection(
			Connection con,
			Device dev,
			out uint maxErrors,
			string path,
			int index,
			double marginX,
			double marginY,
			ref uint[][,] pointsAggregation,
			bool isFolderPath)
		{
			// arrange filename
			string filepath = null;
			// A null or empty path writes no image, but the points are still measured and
			// returned.
			if (!string.IsNullOrEmpty(path))
			{
				// The file name is the connection's ToString (built by Helper.CreateFilename) plus
				// the image extension.
				if (isFolderPath)
				{
					// set unique filename in folder path: path + connection + .png
					filepath = path + Splitters.FolderName + con + EyeImage.Extension;
				}
				else
				{
					// eye measurement of one connection, path is the filepath (directory + filename)
					// if filepath doesn't have extension, insert .png to the end
					filepath = path;
					// The extension check ignores case, so a path ending in ".PNG" is left
					// unchanged.
					if (!filepath.ToLower().EndsWith(EyeImage.Extension.ToLower()))
						filepath += EyeImage.Extension;
				}
			}

			// get (max time in ps, (0,0)-points) to get points of all rx measurements
			int timePs, powerPs;
			bool frequencyOffsetSupported;
			// timePs and powerPs are used as the width and height of the scan matrix in
			// GetEyeResult.
			_provider.InvokeBertEyeInfo(dev.LansavexHost, out timePs, out powerPs, out frequencyOffsetSupported);

			// points (error rates)
			uint[,] points;
			GetEyeResult(dev, con.RxConnection.Mgt, timePs, powerPs, out maxErrors, out points);

			// extrapolating the points (new algorithm imitating the CT's method)
			var scaleFactor = Convert.ToInt32(Math.Log(EyeScaleFactor, 2));

			// The scale factor is log2 of EyeScaleFactor, rounded by Convert.ToInt32. For example,
			// 4 gives 2 doubling passes, 1 gives none, and 6 (log2 ≈ 2.58) gives 3.
			var savepoints = points;
			// Only the saved image uses the extrapolated matrix.
			if (scaleFactor > 0) savepoints = extrapolatePoints(points, maxErrors, scaleFactor);

			if (filepath != null)
				CreateEyeBitmap(
					savepoints.GetLength(0),
					savepoints.GetLength(1),
					savepoints, marginX, marginY, maxErrors,
					filepath,
					DrawAxes,
					DrawLimit);
			// The measured points are stored, not the extrapolated ones, so returned points and
			// the eye error keep the device's resolution.
			pointsAggregation[index] = points;
		}

		/// <summary>
		/// Imitates the CT's error rate point creation method. The algorithm takes the 
		/// center of the scan matrix to create an imaginary diagonal, and orients the 
		/// estimated points in the matrix looking at the error rate in that diagonal.
		/// The left and upper triangles of the diagonal are oriented horizontally and right
		/// and lower triangles are oriented vertically.
		/// </summary>
		/// <param name="points"></param>
		/// <param name="maxErrors"></param>
		/// <param name="scaleFactor"></param>
		/// <returns></returns>
		private static uint[,] extrapolatePoints(uint[,] points, uint maxErrors, int scaleFactor)
		{
			// One pass maps a w x h matrix to (2w-1) x (2h-1). Measured values land on even
			// coordinates and interpolated ones on odd coordinates. For example, 64 x 64 becomes
			// 127 x 127 after one pass and 253 x 253 after two.
			var width = points.GetLength(0);
			var height = points.GetLength(1);
			var temp = new uint[width * 2 - 1, height * 2 - 1];
			var newpoints = new uint[width * 2 - 1, height * 2 - 1];

			uint currentpoint = 0;
			uint rightpoint = 0;
			uint downpoint = 0;
			uint diagpoint = 0;
			uint rightdelta = 0;
			uint downdelta = 0;
			uint diagdelta = 0;

			// determine diagonal direction (crossing points)
			var centerx = 0;
			var centery = 0;
			var countCenter = 0;
			var centerXSum = 0;
			var centerYSum = 0;
			// The centroid of the cells that differ from maxErrors, using integer division. If
			// every cell equals maxErrors, the geometric centre is used instead.
			for (var y = 0; y < height; y++)
				for (var x = 0; x < width; x++)
					if (points[x, y] != maxErrors)
					{
						centerXSum += x;
						centerYSum += y;
						countCenter++;
					}
			centerx = countCenter > 0 ? centerXSum / countCenter : width / 2;
			centery = countCenter > 0 ? centerYSum / countCenter : height / 2;

			// Creating temporary extrapolated matrix

			for (var y = 0; y < height; y++)
				for (var x = 0; x < width; x++)
				{
					// actual measured point (matrix[x,y])
					currentpoint = points[x, y];
					temp[x * 2, y * 2] = currentpoint;
					// creating point value between (x,y) and (x+1,y)
					if (x != width - 1)
					{
						rightpoint = points[x + 1, y];
						// Half the absolute difference, taken this way because uint subtraction
						// cannot go negative. The result is rounded toward the current point: 10
						// then 3 gives 7, and 3 then 10 gives 6.
						rightdelta = Convert.ToUInt32((currentpoint > rightpoint
							                              ? currentpoint - rightpoint
							                              : rightpoint - currentpoint)/2u);
						temp[x*2 + 1, y*2] = Convert.ToUInt32(currentpoint > rightpoint
							                                      ? currentpoint - rightdelta
							                                      : currentpoint + rightdelta);
					}
					// creating point value between (x,y) and (x,y+1)
					if (y != height - 1)
					{
						downpoint = points[x, y + 1];
						downdelta = Convert.ToUInt32((currentpoint > downpoint
							                              ? currentpoint - downpoint
							                              : downpoint - currentpoint)/2u);
						temp[x*2, y*2 + 1] = (currentpoint > downpoint ? currentpoint - downdelta : currentpoint + downdelta);
					}
					// creating point value between (x,y), (x+1,y), (x,y+1) and (x+1,y+1)
					if (x != width - 1 && y != height - 1)
					{
						// performing Givens rotation to create opposite diagonal
						// x' -> x cos(alpha) - y sin(alpha)
						// y' -> x sin(alpha) + y cos(alpha)
						diagpoint = points[x + 1, y + 1];
						// When x is left of the centroid column or y is past its row, the cell
						// interpolates toward the lower-right neighbour. Otherwise it interpolates
						// between the right and lower neighbours.
						if (x < centerx || y > centery)
						{
							diagdelta = Convert.ToUInt32((currentpoint > diagpoint
								                              ? currentpoint - diagpoint
								                              : diagpoint - currentpoint)/2u);
							temp[x*2 + 1, y*2 + 1] = currentpoint > diagpoint
								                         ? currentpoint - diagdelta
								                         : currentpoint + diagdelta;
						}
						else
						{
							// rightpoint and downpoint were set in this same iteration, because
							// neither x nor y is last here. Removing or reordering the two blocks
							// above would leave stale values.
							diagdelta = Convert.ToUInt32((rightpoint > downpoint
								                              ? rightpoint - downpoint
								                              : downpoint - rightpoint)/2u);
							temp[x*2 + 1, y*2 + 1] = rightpoint > downpoint ? rightpoint - diagdelta : rightpoint + diagdelta;
						}
					}
				}

			// Creating extrapolated matrix from temp matrix creating means between
			// the four corners
			for (var x = 0; x < width*2 - 1; x++)
				for (var y = 0; y < height*2 - 1; y++)
					if (x != width*2 - 2 && y != height*2 - 2)
					{
						currentpoint = temp[x, y];
						rightpoint = temp[x + 1, y];
						downpoint = temp[x, y + 1];
						diagpoint = temp[x + 1, y + 1];
						// Smoothing: each cell becomes the truncated mean of itself and its right,
						// lower and lower-right cells. For example, 4, 5, 6 and 8 give 5. The last
						// row and column are copied unchanged.
						newpoints[x, y] = (currentpoint + rightpoint + downpoint + diagpoint)/4;
					}
					else
						newpoints[x, y] = temp[x, y];

			// recursive call to reiterate
			scaleFactor -= 1;
			// Recursion depth equals the initial scaleFactor.
			if (scaleFactor > 0)
				return extrapolatePoints(newpoints, maxErrors, scaleFactor);
			return newpoints;
		}

		#region drawing eye, axes and legend on a bitmap

		// upper target point (0,-y), left target point (-x,0), lower target point (0,y), right ~ (x,0)

		private static void CreateEyeBitmap(
			int width,
			int height,
			uint[,] points,
			double marginX,
			double marginY,
			uint maxValue,
			string path,
			bool drawAxes,
			bool drawLimit)
		{
			// The palette is maxValue + 1 pixels wide, so counts 0..maxValue each index a pixel. A
			// larger count makes GetPixel throw.
			Bitmap gradientPalette = GetGradientPalette(Convert.ToInt32(maxValue));

			// creating eye image matrix (could be simply width * height, but there is other
			// way to calculate from this point matrix
			var eye = new Bitmap(width, height);
			for (var y = 0; y < height; y++)
				for (var x = 0; x < width; x++)
				{
					var errors = Convert.ToInt32(points[x, y]);
					var color = Color.Black;
					// Zero errors are drawn black, never with the palette's first colour.
					if (errors != 0)
						color = gradientPalette.GetPixel(errors, 0);
					eye.SetPixel(x, y, color);
				}
			gradientPalette.Dispose();

			// draws limit mask onto eye image
			if (drawLimit && marginX > 0 && marginY > 0)
				eye = DrawLimitMask(eye, marginX, marginY);

			// add background if requested
			if (drawAxes)
			{
				// Keeps the bare eye for sizing the grid and legend. CreateBackground returns a
				// new bitmap, and this one is disposed at the end of the block.
				Bitmap eyeOnly = eye;
				// The right margin is twice the left, leaving the area right of the eye where the
				// legend is drawn.
				eye = CreateBackground(eye, EyeImage.MarginX, EyeImage.MarginY, 2*EyeImage.MarginX,
					EyeImage.MarginY);
				// draws grid onto eye image, including mark values for both axes
				int divisions = GetGridDivisionCount(eyeOnly.Width);
				eye = DrawGrid(eye, new Point(EyeImage.MarginX, EyeImage.MarginY),
					new Size(eyeOnly.Width, eyeOnly.Height), divisions);

				// draws legend onto eye image, including percentage values
				var legendPosition= new Point(eyeOnly.Width+EyeImage.MarginX + EyeImage.Padding,
					EyeImage.MarginY+ eyeOnly.Height / 2);
				var legendSize = new Size(EyeImage.LegendWidth,
					(int)Math.Round((eyeOnly.Height*EyeImage.LegendHeightRatio)));
				eye = DrawLegend(eye, legendPosition, legendSize);
				eyeOnly.Dispose();
			}

			// save in PNG format		
			try
			{
				// Any save failure, such as a missing directory, becomes LansavexException with
				// the original exception as inner. The bitmap is disposed either way.
				eye.Save(path, ImageFormat.Png);
			}
			catch (Exception ex)
			{
				throw new LansavexException("Unable to save eye image. Check path.", ex);
			}
			finally
			{
				eye.Dispose();
			}
		}

		// target mask to filter the eye
		private static Bitmap DrawLimitMask(Bitmap bmp, double marginX, double marginY)
		{
			// Draws on the given bitmap and returns that same instance.
			var eye = bmp;
			using (var brush = new SolidBrush(EyeImage.LimitColor))
			using (var path = new GraphicsPath())
			using (Graphics gr = Graphics.FromImage(eye))
			using (var pen = new Pen(EyeImage.LimitBorderColor)) // draw limit mask
			{
				int width = eye.Width, height = eye.Height;
				var zero = new Point(width/2, height/2);
				gr.SmoothingMode = SmoothingMode.AntiAlias;
				// A diamond centred on the image. Its half-width is (int)(width*marginX)/2: for
				// example, 255 px with 0.25 gives 63 / 2 = 31 px.
				path.AddLines(new[]
				{
					new Point(zero.X, zero.Y - (int) (height*marginY)/2),
					new Point(zero.X - (int) (width*marginX)/2, zero.Y),
					new Point(zero.X, zero.Y + (int) (height*marginY)/2),
					new Point(zero.X + (int) (width*marginX)/2, zero.Y),
					new Point(zero.X, zero.Y - (int) (height*marginY)/2)
				});
				gr.FillPolygon(brush, path.PathPoints, FillMode.Winding);
				gr.DrawPath(pen, path);
			}
			return eye;
		}

		private static Bitmap DrawLegend(Bitmap bmp, Point startlocation, Size size)
		{
			// startlocation marks the legend's vertical middle. markZero is its top-left corner.
			var markZero = new Point(startlocation.X, startlocation.Y - size.Height/2);
			Bitmap eye = bmp;
			int divcount = EyeImage.LegendDivCount;

			// legend colors
			double percentstep = EyeImage.Percent/divcount;
			double stepheight = (size.Height - 1.0)/divcount;

			// initialize text font and color
			Font font = EyeImage.TextFont;
			Brush brush = EyeImage.TextBrush;
			using (Graphics gr = Graphics.FromImage(eye))
			{
				// creating legend
				ColorBlend legendcolors = EyeImage.EyeLegendColors;

				using (var legendbrush = new LinearGradientBrush(
					new Point(markZero.X, markZero.Y - 1), // y - 1: the legend is a little bit higher to avoid ugly legend border
					new Point(markZero.X, markZero.Y + size.Height),
					Color.Yellow,
					Color.Green)
				{
					InterpolationColors = legendcolors
				})

				// drawing legend
				gr.FillRectangle(legendbrush, markZero.X, markZero.Y, size.Width, size.Height);

				// drawing label
				var textpos = new Point(markZero.X + size.Width + EyeImage.Padding, markZero.Y - font.Height - EyeImage.Padding);
				gr.DrawString(EyeImage.Ber, font, brush, textpos);

				// drawing legend divisions values
				for (var i = 0; i <= divcount; i++)
				{
					// Labels run from Percent at the top down to exactly 0 at the bottom, in
					// divcount equal steps.
					int percent = (int) Math.Round(EyeImage.Percent - i*percentstep);
					int x = markZero.X + size.Width + EyeImage.Padding;
					int y = (int) Math.Round(markZero.Y + i*stepheight - font.Height/2.0);
					gr.DrawString(percent.ToString(), font, brush, new Point(x, y));
				}
			}
			return eye;
		}

		/// <summary>
		/// divisions below 0 returns the bitmap without a grid. GetGridDivisionCount only yields
		/// values from 1 to 10.
		/// </summary>
		private static Bitmap DrawGrid(Bitmap bmp, Point zero, Size size, int divisions)
		{
			// create sizes, mark positions, colors
			int width = size.Width;
			int height = size.Height;
			var heightD = (double) height;
			Bitmap eye = bmp;
			int markZeroX = zero.X;
			int markZeroY = zero.Y;
			Color gridcolor = EyeImage.GridColor;

			// check whether grid should be drawed
			if (divisions < 0) return eye;

			// The step uses the height for both axes, so the first and last lines fall on pixel
			// rows 0 and height-1. For example, height 255 with 4 divisions gives a step of 63.5.
			var step = (heightD - 1)/divisions; // -1: (width-1, height-1) is the last pixel of the eye image
			// initialize text font and color			
			Font font = EyeImage.TextFont;
			Brush brush = EyeImage.TextBrush;
			using (Graphics gr = Graphics.FromImage(eye))
			using (var gridPen = new Pen(gridcolor))
			{
				// getting mark size
				SizeF unitXsize = gr.MeasureString(EyeImage.AxisUnitX, font);
				SizeF unitYsize = gr.MeasureString(EyeImage.AxisUnitY, font);

				// y-axis unit value
				var unitXPos = new Point(markZeroX - EyeImage.MarkMarginX - (int) unitXsize.Width,
					markZeroY - EyeImage.MarkMarginY - (int) unitXsize.Height);
				gr.DrawString(EyeImage.AxisUnitX, font, brush, unitXPos);

				// x-axis unit value
				var unitYPos = new Point(
					markZeroX + width - (int) unitYsize.Width/2,
					markZeroY + height + (int) unitYsize.Height);
				gr.DrawString(EyeImage.AxisUnitY, font, brush, unitYPos);

				// draw vertical lines and their y-axis values
				for (var div = 0; div <= divisions; div++)
				{
					// Draws horizontal lines down the eye, labelled from LimitX to -LimitX. The
					// integer division keeps the labels whole numbers.
					int unitCount = EyeImage.LimitX*2/divisions;
					var value = (EyeImage.LimitX - div*unitCount).ToString(CultureInfo.InvariantCulture);
					SizeF textSize = gr.MeasureString(value, font);
					int x = markZeroX;
					int y = (int) Math.Round(((double) markZeroY) + div*step);
					var start = new Point(x, y);
					var end = new Point(x + width - 1, y);
					gr.DrawLine(gridPen, start, end);
					start.X -= EyeImage.MarkMarginX;
					start.X -= (int) textSize.Width;
					start.Y -= font.Height/2;
					gr.DrawString(value, font, brush, start);
				}

				// draws horizontal lines and their x-axis values
				for (var div = 0; div <= divisions; div++)
				{
					// Draws vertical lines across the eye, labelled from LimitY to -LimitY. This
					// division is floating point, so labels can be fractional. InvariantCulture
					// keeps '.' as the decimal separator.
					double unitCount = EyeImage.LimitY*2.0/divisions;
					var value = (EyeImage.LimitY - div*unitCount).ToString(CultureInfo.InvariantCulture);
					SizeF textSize = gr.MeasureString(value, font);
					int x = (int) Math.Round(((double) markZeroX) + div*(width - 1.0)/divisions);
					int y = markZeroY;
					var start = new Point(x, y);
					var end = new Point(x, y + height - 1);
					gr.DrawLine(gridPen, start, end);
					end.X -= (int) textSize.Width/2;
					end.Y += EyeImage.MarkMarginY;
					gr.DrawString(value, font, brush, end);
				}
			}
			return eye;
		}

		/// <summary>
		/// Returns the number of grid divisions. The step (distance between two lines) is always 
		/// greater than the minimum grid step. 
		/// </summary>
		/// <param name="length">x or y size of the matrix.</param>
		/// <returns>The number of grid divisions.</returns>
		private static int GetGridDivisionCount(int length)
		{
			// With m = MinimumGridStep: lengths up to 2m give 1 division, up to 4m give 2, up to
			// 8m give 4, up to 10m give 8, and anything longer gives 10.
			var divisions = 1; // 1/2 div, but (i<=divisions) -> 2 grid lines
			if (length > 2*EyeImage.MinimumGridStep && length <= 4*EyeImage.MinimumGridStep) divisions = 2;
			if (length > 4*EyeImage.MinimumGridStep && length <= 8*EyeImage.MinimumGridStep) divisions = 4;
			if (length > 8*EyeImage.MinimumGridStep && length <= 10*EyeImage.MinimumGridStep) divisions = 8;
			if (length > 10*EyeImage.MinimumGridStep) divisions = 10;
			return divisions;
		}

		#endregion

		#region legend and palette creation

		private static Bitmap CreateBackground(Image eye, int marginLeft, int marginTop, int marginRight,
			int marginBottom)
		{
			var bg = new Bitmap(eye.Width + marginLeft + marginRight, eye.Height + marginTop + marginBottom);
			Color bgcolor = EyeImage.EyeBackground;
			using (Graphics gr = Graphics.FromImage(bg))
			using (var bgbrush = new SolidBrush(bgcolor))
			{
				var rect = new Rectangle(0, 0, bg.Width, bg.Height);
				gr.FillRectangle(bgbrush, rect);
				// SourceCopy writes the eye pixels, alpha included, over the fill instead of
				// blending them.
				gr.CompositingMode = CompositingMode.SourceCopy;
				gr.DrawImage(eye, marginLeft, marginTop);
			}

			return bg;
		}

		private static Bitmap GetGradientPalette(int maxMeasuredValue)
		{
			// One pixel per possible error count, from 0 to maxMeasuredValue.
			var bmp = new Bitmap(maxMeasuredValue + 1, 1);
			using (Graphics gr = Graphics.FromImage(bmp))
			{
				ColorBlend ceyeBlend = EyeImage.EyePaletteColors;
                
				using (var b = new LinearGradientBrush(new Point(0, 0), new Point(maxMeasuredValue, 0), Color.Red,
					Color.Blue)
				{
					InterpolationColors = ceyeBlend
				})
				using (var pen = new Pen(b))

				gr.DrawLine(pen, 0, 0, maxMeasuredValue, 0);
			}
			return bmp;
		}

		#endregion

		private long GetEyeError(uint[,] points, double marginX, double marginY)
		{
			long eyeError = 0;
			int width = points.GetLength(0);
			int height = points.GetLength(1);

			// Counts errors inside the diamond |x-xZero|/deltaX + |y-yZero|/deltaY <= 1. For
			// example, a 64 x 64 matrix with margins 0.25 gives a centre of 32 and half-widths of
			// 8.
			int xZero = width/2;
			int yZero = height/2;
			double deltaX = xZero*marginX;
			double deltaY = yZero*marginY;

			for (var y = 0; y < height; y++)
			{
				if (y < yZero - deltaY || y > yZero + deltaY)
					continue;
				for (var x = 0; x < width; x++)
				{
					if (x < xZero - deltaX || x > xZero + deltaX)
						continue;
					var proportionalCutOff = (1 - Math.Abs(xZero - x)/deltaX)*deltaY;
					if (proportionalCutOff >= Math.Abs(yZero - y)) // between the cutoff values
						eyeError += points[x, y];
				}
			}
			return eyeError;
		}

		private void GetEyeResult(
			Device device,
			string rxId,
			int width,
			int height,
			out uint maxErrors,
			out uint[,] points
			)
		{
			_provider.InvokeBertEyeStart(device.LansavexHost, rxId);
			_provider.InvokeBertEyeWait(device.LansavexHost, rxId, Constants.Timeout);
			// The fetched buffer holds point (i, j) at index i*height + j. For example, with
			// height 64, point (2, 5) is at index 133.
			var buffer = new uint[width*height];
			_provider.InvokeBertEyeFetch(device.LansavexHost, rxId, out maxErrors, buffer);
			points = new uint[width,height];
			for (var i = 0; i < width; i++)
				for (var j = 0; j < height; j++)
					points[i, j] = buffer[i*height + j];
		}

		/// <summary>
		/// The host is looked up by name again rather than read from device.LansavexHost.
		/// </summary>
		private void ResetBertAll(IEnumerable<Device> devices)
		{
			foreach (Device device in devices)
				_provider.InvokeBertReset(GetLansavexHost(device.Name));
		}

		private void GetResultsAll(
			IEnumerable<DeviceMgtTuple> connections,
			out ICollection<long> bitErrorsList,
			out ICollection<long> bitsReceivedList)
		{
			bitErrorsList = new List<long>();
			bitsReceivedList = new List<long>();
			foreach (DeviceMgtTuple connection in connections)
			{
				long bitErrors, bitsReceived;
				_provider.InvokeBertGetResult(GetLansavexHost(connection.DeviceName), connection.Mgt, out bitErrors,
					out bitsReceived);
				bitErrorsList.Add(bitErrors);
				bitsReceivedList.Add(bitsReceived);
			}
		}

		private void ApplyBertAll(IEnumerable<Device> devices)
		{
			foreach (Device device in devices)
				_provider.InvokeBertApply(GetLansavexHost(device.Name));
		}

		private void StartTransmitters(IEnumerable<Device> devices)
		{
			foreach (Device device in devices)
			{
				string[] mgts = device.GetAllTransmitters().Select(t => t.Mgt).ToArray();
				// Devices with no transmitters are skipped, so the provider never gets an empty
				// list.
				if (mgts.Length > 0)
					_provider.InvokeBertStart(GetLansavexHost(device.Name), mgts.Length, mgts);
			}
		}

		private void ActivateReceivers(IEnumerable<Device> devices)
		{
			foreach (Device device in devices)
			{
				string[] mgts = device.GetAllReceivers().Select(t => t.Mgt).ToArray();
				if (mgts.Length > 0)
					_provider.InvokeBertActivate(GetLansavexHost(device.Name), mgts.Length, mgts);
			}
		}

		private void SetAllOptions(IEnumerable<OptionSetTuple> bertSetOptions)
		{
			// Distinct uses OptionSetTuple equality, so identical (device, option, value) triples
			// are sent once. The same option with different values is sent each time, in input
			// order.
			foreach (OptionSetTuple set in bertSetOptions.Distinct())
				_provider.InvokeBertSetOption(GetLansavexHost(set.DeviceName), set.Option, set.Value);
		}

		private void InitAllHosts(IEnumerable<Device> devices)
		{
			foreach (Device device in devices)
				device.LansavexHost = GetLansavexHost(device.Name);
		}

		private void Wait(Device device, int timeMs)
		{
			_provider.InvokeBertWait(GetLansavexHost(device.Name), timeMs);
		}

		/// <summary>
		/// "A.B" gives device A and mgt B, and any part after a second dot is dropped. Without a
		/// dot, the device is "0@0" and the whole string is the mgt.
		/// </summary>
		private static DeviceMgtTuple GetDeviceTuple(string device)
		{
			string tileName;
			string tileId;
			if (device.Contains('.'))
			{
				string[] array = device.Split('.');
				tileName = array[0];
				tileId = array[1];
			}
			else
			{
				tileName = "0@0";
				tileId = device;
			}

			return new DeviceMgtTuple(tileName, tileId);
		}

		/// <summary>
		/// IsMatch succeeds on a match anywhere in the string unless the rule itself is anchored.
		/// </summary>
		private static bool Validate(string connection, string rule)
		{
			return Regex.IsMatch(connection, rule);
		}

		internal class OptionTuple
		{
			public OptionTuple(string tr, string comp, string name, string value)
			{
				Transceiver = tr;
				Component = comp;
				Name = name;
				Value = value;
			}

			public string Transceiver { get; set; } // tile id
			public string Component { get; set; } // tx or rx
			public string Name { get; set; } // config parameter id
			public string Value { get; set; } // config parameter setting

			public string GetOption()
			{
				return string.Format(Templates.Option, Transceiver, Component, Name);
			}
		}

		internal class Device
		{
			public Device(string name)
			{
				Name = name;
				Tiles = new List<Tile>();
			}

			public List<Tile> Tiles { get; private set; }
			public LansavexHost LansavexHost { get; set; }
			public string Name { get; private set; }

			public List<string> GetAllTileNames()
			{
				var result = new List<string>();
				foreach (Tile tile in Tiles)
					result.Add(tile.Id);
				return result;
			}

			public List<DeviceMgtTuple> GetAllTransmitters()
			{
				var result = new List<DeviceMgtTuple>();
				foreach (Tile tile in Tiles)
				{
					List<string> mgts = tile.GetTransmitters();
					foreach (string mgt in mgts)
						result.Add(new DeviceMgtTuple(Name, mgt));
				}
				return result;
			}

			public List<DeviceMgtTuple> GetAllReceivers()
			{
				var result = new List<DeviceMgtTuple>();
				foreach (Tile tile in Tiles)
				{
					List<string> mgts = tile.GetReceivers();
					foreach (string mgt in mgts)
						result.Add(new DeviceMgtTuple(Name, mgt));
				}
				return result;
			}

			public List<DeviceMgtTuple> GetAllTransceivers()
			{
				List<DeviceMgtTuple> result = GetAllTransmitters();
				result.AddRange(GetAllReceivers());
				return result;
			}

			public List<string> GetAllMgts()
			{
				var result = new List<string>();
				foreach (Tile tile in Tiles)
					result.AddRange(tile.GetTransceivers());
				return result.Distinct().ToList();
			}

			public bool ContainsMgt(string mgt)
			{
				return Tiles.Count(tile => tile.GetTransceivers().Contains(mgt)) > 0;
			}

			public bool ContainsMgt(IList<string> mgts)
			{
				var result = true;
				// An empty list yields true.
				foreach (string mgt in mgts)
					result = result && Tiles.Count(tile => tile.GetTransceivers().Contains(mgt)) > 0;
				return result;
			}

			public override string ToString()
			{
				return Name;
			}
		}

		internal class Tile
		{
			public Tile(string id)
			{
				Id = id;
				StandardComponents = new List<StandardComponent>();
			}

			public string Id { get; private set; }
			public List<StandardComponent> StandardComponents { get; private set; }

			public void AddStandardComponent(string index, TransceiverType type)
			{
				// Each (index, type) pair is kept once per tile.
				if (
					!StandardComponents.Exists(
						c => (c.Type == type) && c.Index == index))
					StandardComponents.Add(new StandardComponent(index, type));
			}

			public List<string> GetTransmitters()
			{
				var result = new List<string>();
				foreach (StandardComponent component in StandardComponents)
					if (component.Type == TransceiverType.Tx)
						result.Add(String.Format(Templates.Mgt, Id, component.Index));
				return result;
			}

			public List<string> GetReceivers()
			{
				var result = new List<string>();
				foreach (StandardComponent component in StandardComponents)
					if (component.Type == TransceiverType.Rx)
						result.Add(String.Format(Templates.Mgt, Id, component.Index));
				return result;
			}

			public List<string> GetTransceivers()
			{
				var result = new List<string>();
				foreach (StandardComponent component in StandardComponents)
					result.Add(String.Format(Templates.Mgt, Id, component.Index));
				return result;
			}

			public override string ToString()
			{
				return Id;
			}
		}

		internal class StandardComponent
		{
			public StandardComponent(string index, TransceiverType type)
			{
				Index = index;
				Type = type;
			}

			public string Index { get; private set; }
			public TransceiverType Type { get; private set; }

			public override string ToString()
			{
				return (Type == TransceiverType.Rx) ? "RX" : "TX";
			}
		}

		internal class OptionSetTuple : IEquatable<OptionSetTuple>
		{
			public OptionSetTuple(string device, string option, string value)
			{
				DeviceName = device;
				Option = option;
				Value = value;
			}

			public string DeviceName { get; set; } // device name
			public string Option { get; set; } // external option - {tileName[:tileId]}:{index}:{option}
			public string Value { get; set; }

			public bool Equals(OptionSetTuple other)
			{
				return other.DeviceName == DeviceName
					   && other.Option == Option
					   && other.Value == Value;
			}

			/// <summary>
			/// XOR of the three field hashes. All three fields must be non-null when hashed.
			/// </summary>
			public override int GetHashCode()
			{
				int hashDevice = DeviceName.GetHashCode();
				int hashOption = Option.GetHashCode();
				int hashValue = Value.GetHashCode();
				return hashDevice ^ hashOption ^ hashValue;
			}

			public override string ToString()
			{
				return String.Format(Templates.OptionValue, Option, Value);
			}
		}

		internal class DeviceMgtTuple
		{
			public DeviceMgtTuple(string device, string mgt)
			{
				DeviceName = device;
				Mgt = mgt;
				// "T:3" gives TileName T and TileId 3. Without a colon, both are the whole mgt.
				// With two colons, the middle part is dropped.
				TileName = mgt.Split(':').First();
				TileId = mgt.Split(':').Last();
			}

			public string DeviceName { get; set; }
			public string TileName { get; set; }
			public string TileId { get; set; }

			public string Mgt { get; set; } // {tileName[:tileId]}:{index}

			public override string ToString()
			{
				return DeviceName + Splitters.OptionDevice + Mgt;
			}

			public bool Equals(DeviceMgtTuple other)
			{
				return other.DeviceName == DeviceName
					   && other.TileName == TileName
					   && other.TileId == TileId
					   && other.Mgt == Mgt;
			}

			public override int GetHashCode()
			{
				int hashDevice = DeviceName.GetHashCode();
				int hashTileName = TileName.GetHashCode();
				int hashTileId = TileId.GetHashCode();
				int hashMgt = Mgt.GetHashCode();
				return hashDevice ^ hashTileName ^ hashTileId ^ hashMgt;
			}
		}

		internal class Connection
		{
			private readonly string _name;

			public Connection(string connection)
			{
				// Group 1 is the left end, group 2 the arrow and group 3 the right end. For a
				// reverse arrow, the ends swap so that TxConnection is always the sending side.
				if (!Bert.Validate(connection, Rules.Connection))
					throw new LansavexException(Resources.ConnectionNameError);

				// The name from Helper.CreateFilename is returned by ToString and used as the eye
				// image file name.
				_name = Helper.CreateFilename(connection);

				Match m = Regex.Match(connection, Rules.Connection);
				string direction = m.Groups[2].Value;
				string tx = m.Groups[1].Value;
				string rx = m.Groups[3].Value;

				if (direction == Splitters.ConnectionForward)
				{
					TxConnection = GetDeviceTuple(tx);
					RxConnection = GetDeviceTuple(rx);
					Direction = Direction.Forward;
				}
				else if (direction == Splitters.ConnectionReverse)
				{
					TxConnection = GetDeviceTuple(rx);
					RxConnection = GetDeviceTuple(tx);
					Direction = Direction.Reverse;
				}
			}

			public DeviceMgtTuple RxConnection { get; private set; }
			public DeviceMgtTuple TxConnection { get; private set; }
			public Direction Direction { get; private set; }

			public override string ToString()
			{
				return _name;
			}
		}

		internal class ConnectionParser
		{
			public ConnectionParser()
			{
				BertSetOptions = new List<OptionSetTuple>();
				Connections = new List<Connection>();
				Devices = new List<Device>();
				Receivers = new Dictionary<string, List<string>>();
				Transceivers = new Dictionary<string, List<string>>();
				Transmitters = new Dictionary<string, List<string>>();
			}

			public List<OptionSetTuple> BertSetOptions { get; set; }
			public List<Connection> Connections { get; set; }
			public List<Device> Devices { get; set; }

			public Dictionary<string, List<string>> Receivers { get; set; }
			public Dictionary<string, List<string>> Transceivers { get; set; }
			public Dictionary<string, List<string>> Transmitters { get; set; }

			public void ParseConnections(IEnumerable<string> connections)
			{
				// Inputs are upper-cased, so device names and mgts compare case-insensitively from
				// here on.
				foreach (string connection in connections.Select(c => c.ToUpper()))
					ParseConnection(connection);
			}

			/// <summary>
			/// Must run after ParseConnections, because options are resolved against the parsed
			/// Devices.
			/// </summary>
			public void ParseOptions(string[] options)
			{
				foreach (string option in options)
				{
					string opt = option;
					var devices = new List<Device>();

					// iterate all devices
					if (HasDevice(opt))
					{
						// device needed
						string[] tokens = opt.Split(Splitters.OptionDevice.ToCharArray(), 2);
						string deviceName = tokens[0];
						// Devices are stored with upper-case names, hence the ToUpper. For an
						// unknown name, Find yields null.
						devices.Add(Devices.Find(d => d.Name == deviceName.ToUpper()));
						opt = tokens[1];
					}
					else
					{
						// device is needed only if * selected and more than one device defined
						if (!opt.Contains("*") && Devices.Count > 1)
							throw new LansavexException("option invalid: " + option);
						// An option without a device prefix applies to every device. Without '*',
						// that is allowed only when at most one device exists.
						devices.AddRange(Devices);
					}

					// get option parts
					OptionTuple tuple = GetOptionParameters(opt);

					// generate all options for all devices
					IEnumerable<OptionSetTuple> setTuples = GenerateSetOptions(devices, tuple);

					// add options to all
					BertSetOptions.AddRange(setTuples);
				}
			}

			private void ParseConnection(string connection)
			{
				connection = connection.ToUpper();

				if (!Bert.Validate(connection, Rules.Connection))
					throw new LansavexException(Resources.ConnectionNameError);

				Match m = Regex.Match(connection, Rules.Connection);
				string direction = m.Groups[2].Value;
				string tx = m.Groups[1].Value;
				string rx = m.Groups[3].Value;

				// Transceivers accepts repeats, since one mgt may appear in several connections.
				// Transmitters and Receivers reject a mgt used twice in the same role.
				AddTransceiver(Transceivers, tx, false);

				AddTransceiver(Transceivers, rx, false);

				Connections.Add(new Connection(connection));

				if (direction == Splitters.ConnectionForward)
				{
					AddDevice(tx, TransceiverType.Tx);
					AddDevice(rx, TransceiverType.Rx);
					AddTransceiver(Transmitters, tx, true);
					AddTransceiver(Receivers, rx, true);
					return;
				}
				if (direction == Splitters.ConnectionReverse)
				{
					AddDevice(tx, TransceiverType.Rx);
					AddDevice(rx, TransceiverType.Tx);
					AddTransceiver(Receivers, tx, true);
					AddTransceiver(Transmitters, rx, true);
					return;
				}

				throw new LansavexException(Resources.ConnectionNameError);
			}

			private void AddTransceiver(
				IDictionary<string, List<string>> transceivers,
				string device,
				bool checkDuplicates)
			{
				DeviceMgtTuple deviceTuple = GetDeviceTuple(device);
				string deviceName = deviceTuple.DeviceName;
				string mgt = deviceTuple.Mgt;
				if (transceivers.ContainsKey(deviceName))
				{
					bool contains = transceivers[deviceName].Contains(mgt);
					if (contains && checkDuplicates)
						throw new LansavexException("Transceiver already in use");
					if (!contains)
						transceivers[deviceName].Add(mgt);
				}
				else
				{
					transceivers.Add(deviceName, new List<string> {mgt});
				}
			}

			/// <summary>
			/// The mgt must contain ':', otherwise parameters[1] throws IndexOutOfRangeException.
			/// </summary>
			private void AddDevice(string device, TransceiverType type)
			{
				DeviceMgtTuple deviceTuple = GetDeviceTuple(device);
				string[] parameters = deviceTuple.Mgt.Split(':');
				string tileId = parameters[0];
				string index = parameters[1];
				var inDevice = new Device(deviceTuple.DeviceName);
				var tile = new Tile(tileId);
				tile.AddStandardComponent(index, type);
				// Merges into an existing device and tile so that each name appears once.
				Device dev = Devices.Find(d => d.Name == deviceTuple.DeviceName);
				if (dev == null)
				{
					inDevice.Tiles.Add(tile);
					Devices.Add(inDevice);
				}
				else
				{
					Tile tl = dev.Tiles.Find(t => t.Id == tileId);
					if (tl == null)
						dev.Tiles.Add(tile);
					else
						tl.AddStandardComponent(index, type);
				}
			}

			private OptionTuple GetOptionParameters(string option)
			{
				// assumes that device name, tile id and index are in the first parameter, format:
				// {device.tileName[.tileId]]#?}:{tileName[:tileId]}:{index}#{pid}#{value}
				// returns tuple = ({tileName[:tileId],{component},{pid},{value})
				int commaIndex = option.LastIndexOf(":", StringComparison.InvariantCulture);
				int componentIndex = option.LastIndexOf(":", StringComparison.InvariantCulture) + 1;
				int transLength = option.IndexOf("#", StringComparison.InvariantCulture) - componentIndex;
				int paramIndex = option.LastIndexOf("#", StringComparison.InvariantCulture) + 1;
				int paramLength = option.IndexOf("=", StringComparison.InvariantCulture) - paramIndex;
				int valueIndex = option.LastIndexOf("=", StringComparison.InvariantCulture) + 1;

				string transceiver = option.Substring(0, commaIndex);
				string comp = option.Substring(componentIndex, transLength);
				string name = option.Substring(paramIndex, paramLength);
				string value = option.Substring(valueIndex);

				return new OptionTuple(transceiver, comp, name, value);
			}

			private IEnumerable<OptionSetTuple> GenerateSetOptions(
				IEnumerable<Device> devices,
				OptionTuple option
				)
			{
				var result = new List<OptionSetTuple>();
				var tiles = new List<DeviceMgtTuple>();
				if (option.Transceiver.Contains("*"))
				{
					// * - selects all transmitters, receivers, transceivers on every tile, if Rx/Tx is defined
					if (IsStandardComponent(option.Component))
					{
						// select all mgts
						if (IsTransmitterOption(option.Component))
						{
							foreach (Device mgt in devices)
								tiles.AddRange(mgt.GetAllTransmitters());
						}
						else if (IsReceiverOption(option.Component))
						{
							foreach (Device mgt in devices)
								tiles.AddRange(mgt.GetAllReceivers());
						}
						else
						{
							foreach (Device mgt in devices)
								tiles.AddRange(mgt.GetAllTransceivers());
						}

						// create every value
						foreach (DeviceMgtTuple tile in tiles.Distinct())
						{
							// When a tile part is given, this keeps only mgts whose TileId occurs
							// as a substring of the transceiver text.
							if (option.Transceiver.Contains(':') && !option.Transceiver.Contains(tile.TileId))
								continue; // only select mgt to this tile id

							// create option parameter
							string transceiver = option.Transceiver.Replace("*",
								option.Transceiver.Contains(':') ? tile.TileName : tile.Mgt);
							// '*' becomes the tile name when the text has ':', otherwise the whole
							// mgt. For mgt T:3, both "*:3" and "*" become "T:3".
							OptionSetTuple tuple = GetOptionSet(tile.DeviceName, transceiver, option);
							result.Add(tuple);
						}
					}
					else
					{
						// all tiles on all requested devices
						foreach (Device mgt in devices)
							foreach (string tileName in mgt.GetAllTileNames())
							{
								// create option parameter
								string newOption = option.Transceiver.Replace("*", tileName);
								OptionSetTuple tuple = GetOptionSet(mgt.Name, newOption, option);
								result.Add(tuple);
							}
					}
				}
				else
				{
					// transceiver has got a specific value
					var mgts = new List<string>();
					// The check looks for ',' but the split uses the OptionMgtEnumeration
					// characters. Empty entries are dropped.
					if (option.Transceiver.Contains(","))
						mgts.AddRange(option.Transceiver.Split(Splitters.OptionMgtEnumeration.ToCharArray(),
							StringSplitOptions.RemoveEmptyEntries).ToList());
					else
						mgts.Add(option.Transceiver);

					foreach (List<OptionSetTuple> subset in devices.Select(device => GetOptionSet(device, mgts, option)))
						result.AddRange(subset);
				}

				// Duplicates from overlapping wildcards collapse by OptionSetTuple equality.
				return result.Distinct();
			}

			private OptionSetTuple GetOptionSet(string deviceName, string mgt, OptionTuple tuple)
			{
				// create external option name (distinct value is based on this)
				string external = GetExternalOption(mgt, tuple.Component, tuple.Name);
				return new OptionSetTuple(deviceName, external, tuple.Value);
			}

			private List<OptionSetTuple> GetOptionSet(
				Device device,
				IEnumerable<string> mgts,
				OptionTuple tuple
				)
			{
				var subresult = new List<OptionSetTuple>();
				// check whether transceiver really exists
				if (IsStandardComponent(tuple.Component))
				{
					var deviceTuples = new List<DeviceMgtTuple>();
					if (IsTransmitterOption(tuple.Component))
						deviceTuples.AddRange(device.GetAllTransmitters());
					else if (IsReceiverOption(tuple.Component))
						deviceTuples.AddRange(device.GetAllReceivers());
					else
						deviceTuples.AddRange(device.GetAllTransceivers());

					foreach (string mgt in mgts)
					{
						// Every listed mgt must exist on every selected device in the requested
						// role, otherwise the whole option throws.
						if (!deviceTuples.Exists(t => t.Mgt == mgt))
							throw new LansavexException(string.Format("Unable to apply option [{2}] to transceiver [{0}] within device [{1}]",
								mgt, device.Name, tuple.GetOption()));
						// create tuple and add
						subresult.Add(GetOptionSet(device.Name, mgt, tuple));
					}
				}
				else
				{
					// just tile id
					foreach (string mgt in mgts)
					{
						// For tile-level options, a mgt only has to start with some tile's Id.
						if (!device.Tiles.Exists(t => mgt.StartsWith(t.Id)))
							throw new LansavexException(string.Format("Unable to apply option [{2}] to transceiver [{0}] within device [{1}]",
								mgt, device.Name, tuple.GetOption()));
						// create tuple and add
						subresult.Add(GetOptionSet(device.Name, mgt, tuple));
					}
				}
				return subresult;
			}

			private string GetExternalOption(string mgt, string component, string name)
			{
				return string.Format(Templates.Option, mgt, component, name);
			}

			private bool HasDevice(string option)
			{
				// Only the text before the first '#' is checked for a device prefix.
				return option.Split('#').First().Contains(Splitters.OptionDevice);
			}

			private bool IsStandardComponent(string component)
			{
				return StandardComponents.All.Contains(component);
			}

			private bool IsTransmitterOption(string component)
			{
				return StandardComponents.Transmitters.Contains(component);
			}

			private bool IsReceiverOption(string component)
			{
				return StandardComponents.Receivers.Contains(component);
			}
		}

		internal enum Direction
		{
			Forward,
			Reverse
		};

		internal enum TransceiverType
		{
			Tx,
			Rx
		};
	}
}
