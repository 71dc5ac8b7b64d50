/*
 * Renders measurement series to 1000 × 600 PNG files. ChartImage owns the layout: saveToBitMap
 * asks the subclass's Range for axis limits and builds toX and toY mappings from values to pixels.
 * It then draws the grid, labels and frame, hands the mappings to the subclass's Draw, writes the
 * title and Metrics lines, and saves. Plot draws a spectrum as a line with a shaded band over the
 * fundamental's bins.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// Picture of a measured series: values over an x axis with a grid, a marked range,
    /// a horizontal limit and lines of metrics, saved as PNG.
    /// </summary>
    internal abstract class ChartImage
    {
        /// <summary>
        /// These margins leave a plot area of 910 × 530 pixels starting at (70, 20); the left
        /// margin holds the y labels and the bottom one the x labels and title.
        /// </summary>
        private const int Width = 1000, Height = 600, Left = 70, Right = 20, Top = 20, Bottom = 50;

        private protected string[] Metrics = new string[0];

        private protected abstract string Title { get; }

        private protected abstract void Draw(Graphics graphics, Func<double, float> toX, Func<double, float> toY);

        private protected abstract void Range(out double xMin, out double xMax, out double yMin, out double yMax, out double yGrid);

        public void saveToBitMap(string filename)
        {
            Range(out var xMin, out var xMax, out var yMin, out var yMax, out var yGrid);
            // Widens an empty or reversed range to one unit so the mappings below never divide by
            // zero.
            if (xMax <= xMin) xMax = xMin + 1;
            if (yMax <= yMin) yMax = yMin + 1;
            Func<double, float> toX = x => (float)(Left + (x - xMin) / (xMax - xMin) * (Width - Left - Right));
            // Higher values map to smaller pixel rows, and values are clamped into [yMin, yMax]
            // first: with yMin -100 and yMax 0, -50 lands at row 20 + 265 = 285 and -300 at the
            // bottom edge, row 550.
            Func<double, float> toY = y => (float)(Top + (yMax - Math.Max(yMin, Math.Min(yMax, y))) / (yMax - yMin) * (Height - Top - Bottom));

            using (var bitmap = new Bitmap(Width, Height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 9))
            using (var gridPen = new Pen(Color.LightGray))
            {
                graphics.Clear(Color.White);
                // Starts at the first grid multiple at or above yMin; PdnPlot and Plot keep yGrid
                // positive by defaulting a non-positive grid to 10, as a zero step would never end
                // this loop.
                for (var y = Math.Ceiling(yMin / yGrid) * yGrid; y <= yMax; y += yGrid)
                {
                    graphics.DrawLine(gridPen, Left, toY(y), Width - Right, toY(y));
                    graphics.DrawString(y.ToString("0.##"), font, Brushes.Black, 2, toY(y) - 7);
                }
                for (var i = 0; i <= 10; i++)
                {
                    var x = xMin + (xMax - xMin) * i / 10;
                    graphics.DrawLine(gridPen, toX(x), Top, toX(x), Height - Bottom);
                    graphics.DrawString(x.ToString("0.##"), font, Brushes.Black, toX(x) - 15, Height - Bottom + 4);
                }
                graphics.DrawRectangle(Pens.Black, Left, Top, Width - Left - Right, Height - Top - Bottom);
                Draw(graphics, toX, toY);
                graphics.DrawString(Title, font, Brushes.Black, Left, Height - 20);
                for (var i = 0; i < Metrics.Length; i++)
                {
                    // Metric lines sit in a column 330 pixels left of the right margin, 16 pixels
                    // apart from row 26.
                    graphics.DrawString(Metrics[i], font, Brushes.Black, Width - Right - 330, Top + 6 + 16 * i);
                }
                bitmap.Save(filename, ImageFormat.Png);
            }
        }
    }

    /// <summary>
    /// Spectrum of the RF tester: level in dB over frequency in MHz, the fundamental's bins marked.
    /// </summary>
    internal class Plot : ChartImage
    {
        private readonly int[] xMHz;
        private readonly int[] yDb;
        private readonly int gridDb;
        private readonly int fundamentalLeft;
        private readonly int fundamentalRight;

        public Plot(int[] xMHz, int[] yDb, int gridDb, int fundamentalLeft, int fundamentalRight)
        {
            this.xMHz = xMHz;
            this.yDb = yDb;
            this.gridDb = gridDb > 0 ? gridDb : 10;
            this.fundamentalLeft = Math.Max(0, fundamentalLeft);
            // Both indices are clamped into xMHz's index range, so a fundamental reaching past
            // either end is cut there.
            this.fundamentalRight = Math.Min(xMHz.Length - 1, fundamentalRight);
        }

        private protected override string Title
        {
            get { return "Frequency [MHz] / level [dBFS]"; }
        }

        public void AddMetricValues(long testFrequency, ulong samplingFrequency, double snr, double expectedSnr, double peakFrequency, double peakDb)
        {
            Metrics = new[]
            {
                "Test frequency: " + (testFrequency / 1e6).ToString("0.###") + " MHz",
                "Sampling frequency: " + (samplingFrequency / 1e6).ToString("0.###") + " MHz",
                "SNR: " + snr.ToString("0.00") + " dB, expected " + expectedSnr.ToString("0.00") + " dB: " + (snr >= expectedSnr ? "PASS" : "FAIL"),
                "Peak: " + peakDb.ToString("0.00") + " dBFS at " + (peakFrequency / 1e6).ToString("0.###") + " MHz",
            };
        }

        private protected override void Range(out double xMin, out double xMax, out double yMin, out double yMax, out double yGrid)
        {
            xMin = xMHz.First();
            xMax = xMHz.Last();
            yGrid = gridDb;
            // Never below 0, so the top of the axis is at least 0 dBFS.
            yMax = Math.Max(0, Math.Ceiling(yDb.Max() / yGrid) * yGrid);
            // Entries equal to int.MinValue are left out, and -200 is used when nothing else
            // remains; the minimum is floored to the grid and held at -200 or above, so -87 with
            // grid 10 gives -90 and -253 gives -200.
            yMin = Math.Max(-200, Math.Floor(yDb.Where(y => y > int.MinValue).DefaultIfEmpty(-200).Min() / yGrid) * yGrid);
        }

        private protected override void Draw(Graphics graphics, Func<double, float> toX, Func<double, float> toY)
        {
            // bins lie evenly over the span; their MHz values are rounded
            Func<int, float> binX = i => toX(xMHz.First() + (xMHz.Last() - xMHz.First()) * (double)i / Math.Max(1, yDb.Length - 1));
            using (var fundamental = new SolidBrush(Color.FromArgb(60, Color.OrangeRed)))
            {
                // toY(double.MaxValue) and toY(double.MinValue) clamp to the top and bottom of the
                // plot area, so the translucent band fills the full height, one pixel wider than
                // the fundamental's bins on each side.
                graphics.FillRectangle(fundamental, binX(fundamentalLeft) - 1, toY(double.MaxValue), binX(fundamentalRight) - binX(fundamentalLeft) + 2, toY(double.MinValue) - toY(double.MaxValue));
            }
            // Points use binX, so bin i is placed at first + span × i / (count − 1): for 0 to 100
            // MHz and 201 bins, bin 100 is at 50 MHz; int.MinValue entries are clamped by toY to
            // the bottom edge.
            graphics.DrawLines(Pens.Blue, yDb.Select((y, i) => new PointF(binX(i), toY(y))).ToArray());
        }
    }
}
