/*
 * Runs a PDN test on a Lansavex instrument and renders the per-sensor results as a PNG diagram
 * with summary statistics. Init resolves the host for a device name and initializes the native
 * side through the provider. RunTest needs that host, has the provider fill a 100-entry buffer,
 * and hands the buffer to drawDiagram. drawDiagram computes worst and total excess, mean, standard
 * deviation, median and median absolute deviation, then saves the plot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lansavex
{
    public class PdnTester : LansavexInstrument
    {
        /// <summary>
        /// Native calls go through this provider; the public constructor uses the real
        /// PdnTesterProvider, while the internal ones accept a substitute.
        /// </summary>
        private readonly IPdnTesterProvider _provider;
        /// <summary>
        /// Null until Init runs; RunTest checks it to detect a missing Init.
        /// </summary>
        private LansavexInstrument.LansavexHost lansavexHost;

        public PdnTester(Testbus testbus)
            : this(new PdnTesterProvider(), testbus)
        { }

        internal PdnTester(IPdnTesterProvider provider, Testbus testbus)
            : base(testbus)
        {
            _provider = provider;
        }

        internal PdnTester(IPdnTesterProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider)
            : base(instrumentProvider, testbus, new ReportHandler(testbus.Reporter))
        {
            _provider = provider;
        }

        internal PdnTester(IPdnTesterProvider provider, Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider)
            : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
        {
            _provider = provider;
        }

        /// <summary>
        /// Initializes the PdnTester instrument
        /// </summary>
        /// <param name="masterDeviceName">device name of instrument (for example: TD0_P4)</param>
        public void Init(string masterDeviceName)
        {
            lansavexHost = GetLansavexHost(masterDeviceName);
            _provider.InvokePdnTesterInit(lansavexHost);
        }

        public void RunTest(int stressLevel, int switchingDir, int iterNum, int samplinStespsNum, string board_id, string def_id, string path, double limit)
        {
            if (lansavexHost != null)
            {
                // The provider writes one value per sensor into points, so this length fixes how
                // many readings are analysed.
                int sensorNum = 100;
                int[] points = new int[sensorNum];
                _provider.InvokePdnRunTest(lansavexHost, stressLevel, switchingDir, iterNum, samplinStespsNum, board_id, def_id, path, points);
                // path is concatenated without a separator, so it must end with one; e.g. path
                // "out/", board "B1", def "D2" at 14:05:09 gives "out/B1_D2_14_05_09.png".
                string filename = path + board_id + "_" + def_id + "_" + DateTime.Now.ToString("HH_mm_ss") + ".png";
                drawDiagram(points, limit, sensorNum, filename);
                return;
            }
            throw new LansavexException("PdnTester has not yet been initialized. Call \"Init()\" function before!");
        }
        /// <summary>
        /// Takes the largest reading, starting from 0, and subtracts the limit: a peak of 130 with
        /// limit 100 gives 30, and a peak below the limit gives a negative value.
        /// </summary>
        private double calcWorstExcess(int[] data, double limit)
        {
            double worst = 0;
            foreach (int d in data)
            {
                double temp = d;
                worst = (temp > worst) ? temp : worst;
            }
            return worst - limit;
        }
        /// <summary>
        /// Sums only the amounts by which readings exceed the limit: 120, 90 and 105 against a
        /// limit of 100 give 20 + 5 = 25.
        /// </summary>
        private double calcTotalExcess(int[] data, double limit)
        { 
            double totalExcess = 0;
            foreach (int d in data)
            {
                double temp = d;
               totalExcess = (temp > limit) ? totalExcess + temp - limit : totalExcess;
            }
            return totalExcess;
        }
        private void drawDiagram(int[] data, double limit, int sensorNum, string filename)
        {
            PdnPlot plot = new PdnPlot(Enumerable.Range(0, 100).ToArray<int>(), data, 10, limit);
            double worstExcess = calcWorstExcess(data, limit);
            double totalExcess = calcTotalExcess(data, limit);
            double sum = 0;
            foreach (int d in data)
            {
                double temp = d;
                sum = sum + temp;
            }
            double mean = sum / sensorNum;
            double sqrSum = 0;
            foreach (int d in data)
            {
                double temp = d;
                sqrSum = sqrSum + Math.Pow(temp - mean, 2.0);
            }
            // Sample standard deviation, dividing by n - 1, which is 99 for 100 sensors.
            double sd = Math.Sqrt(sqrSum / (sensorNum - 1.0));
            // Sorting reorders the caller's points array in place; the median below depends on
            // this order, while the earlier sums do not.
            Array.Sort(data);
            // For 100 sensors this reads index 49, the lower of the two middle values.
            double median = data[sensorNum / 2 - 1];
            List<double> sub = new List<double>();
            foreach (int d in data)
            {
                double temp = d;
                // Absolute distance of each reading from the median; sorting these and taking the
                // same index yields the median absolute deviation.
                sub.Add((temp > median) ? temp - median : median - temp);
            }
            sub.Sort();
            double medianAbsoluteDeviation = sub.ElementAt(sensorNum / 2 - 1);
            plot.AddMetricValues(worstExcess, totalExcess, mean, sd, median, medianAbsoluteDeviation);
            plot.saveToBitMap(filename);
        }
    }
}
