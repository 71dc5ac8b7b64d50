// Stand-in for the outside single-file library DSPLib (no registry serves it): the members the
// RF tester calls. The windows are computed from their definitions (DFT-even form); the Fourier
// transform is handed on to MathNet.Numerics.
using System;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace DSPLib
{
    /// <summary>Single-sided amplitude spectrum of a real signal, zero padded to the set length.</summary>
    public class FFT
    {
        private uint dataLength;
        private uint totalLength;

        public void Initialize(uint inputDataLength, uint zeroPaddingLength = 0)
        {
            dataLength = inputDataLength;
            totalLength = inputDataLength + zeroPaddingLength;
        }

        /// <summary>N/2+1 bins, scaled so that a bin's magnitude is the amplitude of its tone.</summary>
        public Complex[] Execute(double[] timeSeries)
        {
            if (timeSeries.Length != dataLength)
                throw new ArgumentException("Expected " + dataLength + " samples, got " + timeSeries.Length);
            var samples = new Complex[totalLength];
            for (int i = 0; i < timeSeries.Length; i++)
                samples[i] = timeSeries[i];
            Fourier.Forward(samples, FourierOptions.NoScaling);
            var spectrum = new Complex[totalLength / 2 + 1];
            for (int k = 0; k < spectrum.Length; k++)
                spectrum[k] = samples[k] * ((k == 0 || 2 * k == totalLength) ? 1.0 : 2.0) / totalLength;
            return spectrum;
        }

        public double[] FrequencySpan(double samplingFrequency)
        {
            return Enumerable.Range(0, (int)(totalLength / 2 + 1)).Select(k => k * samplingFrequency / totalLength).ToArray();
        }
    }

    public static class DSP
    {
        public static class Window
        {
            /// <summary>
            /// The stub's Type lists only eight windows, whereas DSPLib's own enum also includes
            /// others, such as Bartlett.
            /// </summary>
            public enum Type { Rectangular, Welch, Hanning, Hamming, BH92, SFT3F, HFT95, HFT223D }

            private static readonly double[][] CosineTerms =
            {
                new[] { 0.5, -0.5 },
                new[] { 0.54, -0.46 },
                new[] { 0.35875, -0.48829, 0.14128, -0.01168 },
                new[] { 0.26526, -0.5, 0.23474 },
                new[] { 1, -1.9383379, 1.3045202, -0.4028270, 0.0350665 },
                new[] { 1, -1.98298997309, 1.75556083063, -1.19037717712, 0.56155440797, -0.17296769663, 0.03233247087, -0.00324954578, 0.00013801040, -0.00000132725 },
            };

            public static double[] Coefficients(Type type, uint points)
            {
                var window = new double[points];
                for (int j = 0; j < points; j++)
                {
                    double z = 2 * System.Math.PI * j / points;
                    switch (type)
                    {
                        case Type.Rectangular:
                            window[j] = 1;
                            break;
                        case Type.Welch:
                            window[j] = 1 - System.Math.Pow(2.0 * j / points - 1, 2);
                            break;
                        default:
                            double[] terms = CosineTerms[(int)type - (int)Type.Hanning];
                            window[j] = terms.Select((c, k) => c * System.Math.Cos(k * z)).Sum();
                            break;
                    }
                }
                return window;
            }

            public static class ScaleFactor
            {
                /// <summary>Corrects a windowed tone's amplitude: the inverse of the window's mean.</summary>
                public static double Signal(double[] window)
                {
                    return window.Length / window.Sum();
                }
            }
        }

        public static class Math
        {
            public static double[] Multiply(double[] a, double[] b)
            {
                return a.Zip(b, (x, y) => x * y).ToArray();
            }

            public static double[] Multiply(double[] a, double factor)
            {
                return a.Select(x => x * factor).ToArray();
            }

            public static double[] Square(double[] a)
            {
                return a.Select(x => x * x).ToArray();
            }

            /// <summary>Sum of the values from start to end, both included.</summary>
            public static double Add(double[] a, int start, int end)
            {
                double sum = 0;
                for (int i = start; i <= end; i++)
                    sum += a[i];
                return sum;
            }
        }

        public static class ConvertComplex
        {
            public static double[] ToMagnitude(Complex[] values)
            {
                return values.Select(c => c.Magnitude).ToArray();
            }
        }

        public static class Analyze
        {
            public static uint FindMaxPosition(double[] values)
            {
                int position = 0;
                for (int i = 1; i < values.Length; i++)
                    if (values[i] > values[position])
                        position = i;
                return (uint)position;
            }

            public static double FindMaxAmplitude(double[] values)
            {
                return values.Max();
            }
        }
    }
}
