/*
 * Draws PDN sensor values as bars from zero against a limit line; ChartImage calls Range to size
 * the axes and Draw to paint, and AddMetricValues supplies the text lines it prints.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// Sensor values of the PDN tester as bars, with the limit and the metrics.
    /// </summary>
    internal class PdnPlot : ChartImage
    {
        private readonly int[] x;
        private readonly int[] y;
        private readonly int grid;
        private readonly double limit;

        public PdnPlot(int[] x, int[] y, int grid, double limit)
        {
            this.x = x;
            // y is copied with ToArray while x is kept by reference, so later changes to the
            // caller's x array still show in the picture.
            this.y = y.ToArray();
            this.grid = grid > 0 ? grid : 10;
            this.limit = limit;
        }

        private protected override string Title
        {
            get { return "Sensor / value"; }
        }

        public void AddMetricValues(double worstExcess, double totalExcess, double mean, double standardDeviation, double median, double medianAbsoluteDeviation)
        {
            Metrics = new[]
            {
                "Limit: " + limit.ToString("0.##") + " - " + (worstExcess > 0 ? "FAIL" : "PASS"),
                "Worst excess: " + worstExcess.ToString("0.##") + ", total excess: " + totalExcess.ToString("0.##"),
                "Mean: " + mean.ToString("0.##") + ", standard deviation: " + standardDeviation.ToString("0.##"),
                "Median: " + median.ToString("0.##") + ", median absolute deviation: " + medianAbsoluteDeviation.ToString("0.##"),
            };
        }

        private protected override void Range(out double xMin, out double xMax, out double yMin, out double yMax, out double yGrid)
        {
            xMin = x.Min() - 1;
            xMax = x.Max() + 1;
            yGrid = grid;
            // Rounded down to the grid and never above zero, so a zero line is always in range: a
            // minimum of 23 with grid 10 gives 0, and -7 gives -10.
            yMin = Math.Min(0, Math.Floor(y.Min() / yGrid) * yGrid);
            // Covers the highest bar and the limit, rounded up to the grid, plus one more grid
            // step: values up to 47 with limit 40 and grid 10 give 60.
            yMax = Math.Ceiling(Math.Max(y.Max(), limit) / yGrid) * yGrid + yGrid;
        }

        private protected override void Draw(Graphics graphics, Func<double, float> toX, Func<double, float> toY)
        {
            var barWidth = Math.Max(1, toX(1) - toX(0) - 2);
            for (var i = 0; i < y.Length; i++)
            {
                // Bars strictly above the limit are red and the others blue; each runs from the
                // zero line to its value in either direction, and x must hold at least as many
                // entries as y.
                graphics.FillRectangle(y[i] > limit ? Brushes.Firebrick : Brushes.SteelBlue, toX(x[i]) - barWidth / 2, Math.Min(toY(y[i]), toY(0)), barWidth, Math.Abs(toY(0) - toY(y[i])));
            }
            using (var limitPen = new Pen(Color.DarkOrange, 2))
            {
                graphics.DrawLine(limitPen, toX(x.Min() - 1), toY(limit), toX(x.Max() + 1), toY(limit));
            }
        }
    }
}
