/*
 * Generates and captures RF test signals on one or two FPGA-hosted tester instruments and rates
 * the captured signal by SNR and SFDR. The constructor groups pin locations by device into at most
 * two locators. Initialize must run before any pin call, because PrepareInstrument checks the flag
 * it sets before mapping a location to its locator and channel. The sine path builds a wave at the
 * DAC channel's sample rate, windows it when the rate is not a whole multiple of the tone, encodes
 * it as 16-bit two's complement and writes it. The capture path reads MAX_PATTERN_SIZE ADC
 * samples, decodes them, takes a windowed FFT, bounds the fundamental and computes SNR and SFDR,
 * storing the results in the SFDR and peak properties.
 */
using System;
using System.Linq;
using System.Numerics;
using DSPLib;
using static Lansavex.Testbus;

namespace Lansavex
{
    public class RfTester : LansavexSiInstrument
    {
        // Values of these will be set with test
        public WindowType DacWindowType { get; set; }
        public WindowType AdcWindowType { get; set; }
        public int YAxisGridInterval { get; set; }
        public int FrequencySpan { get; set; }

        // SFDR will consider this number of bins to the right and left
        // of the fundamental signal as fundamental.
        // this is also used to calculate SNR
        public int FundamentalSignalBins { get; set; } = 6;

        // Value computed from measurements.
        public Double SFDR_dBc { get; private set; }

        // Value computed from measurements. Represents distance from 0 to amplitude of the largest spur.
        public Double SFDR_dBFS { get; private set; }

        /// <summary>
        /// Level of the peak bin in dB relative to full scale, and its frequency in Hz; both are
        /// set by each ReturnSNR call.
        /// </summary>
        public Double FS_Peak_dB { get; private set; }

        public Double FS_Peak_Freq { get; private set; }

        //Maximum number of points that can be written in the memory of the pattern generator/checker
        // a.k.a. DAC buffer size
        readonly int MAX_PATTERN_SIZE = 8192;

        private readonly IRfTesterProvider _provider;
        private readonly InstrumentLocator rfTester1Locator;
        private readonly InstrumentLocator rfTester2Locator;
        private const string _rfTesterFeatures = "RFTESTER";

        /// <summary>
        /// The DAC tone amplitude is dacScale times the largest signed 14-bit value: 4 × 8191 =
        /// 32764, which stays inside the signed 16-bit range before encoding.
        /// </summary>
        readonly int dacScale = 4;
        readonly int dacResolution = 14;

        /// <summary>
        /// Decoded ADC samples are divided by adcScale, and adcResolution sets the dB full scale:
        /// 2^14 / 2 = 8192.
        /// </summary>
        readonly int adcScale = 4;
        readonly int adcResolution = 14;

        // scale to ui16
        readonly int converterBitNumber = 16;

        readonly ulong freqSearchDelta = 1_000_000;

        /// <summary>
        /// Caps a non-windowed sine frame at 16 whole periods.
        /// </summary>
        readonly int dacWindowMultiplier = 16;

        private bool _isInitialized;

        /// <summary>
        /// Locations are grouped by the device each one resolves to. With two groups the first
        /// becomes rfTester1Locator and the last rfTester2Locator, so rfTester2Locator stays null
        /// for a single device. Empty input and more than two devices are rejected.
        /// </summary>
        internal RfTester(IRfTesterProvider provider, Testbus testbus, string[] locations) : base(testbus)
        {
            _provider = provider;
            _isInitialized = false;

            if (locations.Length == 0)
            {
                throw new LansavexException("Locations are absent");
            }

            var groupedByFpga = locations
                .GroupBy(location => testbus.GetDeviceLocationByFullLocation(location));

            if (groupedByFpga.Count() > 2)
            {
                throw new LansavexException("This instrument can simultaneously handle at most two FPGAs, but locations refer more than two");
            }

            var firstLocations = groupedByFpga.First().ToArray();
            rfTester1Locator = Testbus.GetInstrumentLocator(firstLocations);

            if (groupedByFpga.Count() > 1)
            {
                var secondLocations = groupedByFpga.Last().ToArray();
                rfTester2Locator = Testbus.GetInstrumentLocator(secondLocations);
            }
        }

        public RfTester(Testbus testbus, string[] locations) : this(new RfTesterProvider(), testbus, locations) { }

        public void Initialize()
        {
            InitializeRfTesterInstrument();
        }

        private void InitializeRfTesterInstrument()
        {
            // Both locators go through one multi-instrument initialization before each is resolved
            // separately; the flag is set last, so a failure in either step leaves pin calls
            // refused.
            var instrumentLocators = rfTester2Locator == null ? new InstrumentLocator[] { rfTester1Locator } : new InstrumentLocator[] { rfTester1Locator, rfTester2Locator };
            InitializeMultipleLansavexSiInstruments(_rfTesterFeatures, instrumentLocators);

            ResolveInstrumentLocation(_rfTesterFeatures, rfTester1Locator);

            if (rfTester2Locator != null)
            {
                ResolveInstrumentLocation(_rfTesterFeatures, rfTester2Locator);
            }

            _isInitialized = true;
        }

        public void GenerateSignal(string location, int[] patternData)
        {
            // A pattern longer than the 8192-point generator memory is rejected before any
            // hardware access; shorter patterns are sent with their own length.
            if (patternData.Length > MAX_PATTERN_SIZE)
            {
                throw new LansavexException("patternData size exceeds maximum of " + MAX_PATTERN_SIZE);
            }

            string channel;
            var instrumentLocator = PrepareInstrument(location, out channel);

            var instrumentIndex = GetInstrumentIndexByResolvedLocation(instrumentLocator);

            _provider.InvokeRfTesterWriteDacData(GetLansavexHost(instrumentLocator), instrumentIndex, channel, patternData);
        }

        public void GenerateSineSignal(string location, long testSineFreq)
        {
            int[] UiData = GenerateSineData(location, testSineFreq);

            GenerateSignal(location, UiData);
        }

        public void AcquireSignal(string location, out int[] patternData)
        {
            string channel;
            var instrumentLocator = PrepareInstrument(location, out channel);

            var instrumentIndex = GetInstrumentIndexByResolvedLocation(instrumentLocator);

            // The buffer always has MAX_PATTERN_SIZE entries, and the native call fills it in
            // place.
            var adcData = new int[MAX_PATTERN_SIZE];

            _provider.InvokeRfTesterReceiveAdcData(GetLansavexHost(instrumentLocator), instrumentIndex, channel, adcData);


            // A capture in which every sample is zero is treated as no data and raises an error
            // naming the pin, instead of returning silence.
            bool FoundNonZeroValue = false;

            for (int i = 0; i < MAX_PATTERN_SIZE; i++)
            {
                if (adcData[i] != 0)
                {
                    FoundNonZeroValue = true;
                    break;
                }
            }

            if (FoundNonZeroValue)
                patternData = adcData;
            else
                throw new LansavexException("No ADC data acquired. Check ADC clock associated with pin " + location);
        }

        /// <summary>
        /// Passing 0 as the tone frequency makes ReturnSNR use the frequency of the strongest bin
        /// as the fundamental. The result is true when the measured SNR is at least expectedSnr.
        /// </summary>
        public Boolean AcquireSignalWithSNR(string location, double expectedSnr, out double measuredSnr, string folderPath)
        {
            int[] adcData;
            AcquireSignal(location, out adcData);

            // A null src gives a plot file name built from the ADC location alone.
            String filenameForSNR = getFilenameForSNR(folderPath, null, location);

            measuredSnr = ReturnSNR(adcData, location, 0, expectedSnr, filenameForSNR);

            if (measuredSnr < expectedSnr)
                return false;
            else
                return true;
        }

        public bool TestSnr(string src, string dst, long testSineFreq, double expectedSnr, out double measuredSnr, string folderPath)
        {
            double[] measuredSnrArray;

            // Runs the multi-channel test with a single pair and unwraps its one SNR value.
            var testSnrResult = TestSnrMultiple(new[] { src }, new[] { dst }, testSineFreq, expectedSnr, out measuredSnrArray, folderPath);

            measuredSnr = measuredSnrArray[0];

            return testSnrResult;
        }


        public bool TestSnrMultiple(string[] src, string[] dst, long testSineFreq, double expectedSnr, out double[] measuredSnr, string folderPath)
        {
            // Only the case where both arrays are empty is caught here; one empty and one not is
            // caught by the length check below.
            if (src.Length == 0 && dst.Length == 0)
            {
                throw new LansavexException("No source or destination channels were defined");
            }
            if (src.Length != dst.Length)
            {
                throw new LansavexException("The number of source channels is not equal to the number of destination channels");
            }
            if (HasDuplicates(src))
            {
                throw new LansavexException("Duplicate DAC channels were found");
            }
            if (HasDuplicates(dst))
            {
                throw new LansavexException("Duplicate ADC channels were found");
            }
            if (testSineFreq <= 0)
            {
                throw new LansavexException("Test sine wave frequency cannot be negative or zero");
            }

            int channelsCount = src.Length;
            measuredSnr = new double[channelsCount];

            // Every DAC pattern is written before any ADC is read, so all sources are loaded when
            // each capture starts.
            for (int i = 0; i < channelsCount; i++)
            {
                int[] dacData = GenerateSineData(src[i], testSineFreq);
                GenerateSignal(src[i], dacData);
            }

            bool result = true;
            // All channels are measured even after one fails. result becomes false if any SNR is
            // below expectedSnr, and measuredSnr holds each value in dst order.
            for (int i = 0; i < channelsCount; i++)
            {
                int[] adcData;
                AcquireSignal(dst[i], out adcData);

                String filenameForSNR = getFilenameForSNR(folderPath, src[i], dst[i]);

                measuredSnr[i] = ReturnSNR(adcData, dst[i], testSineFreq, expectedSnr, filenameForSNR);

                if (measuredSnr[i] < expectedSnr)
                {
                    result = false;
                }
            }

            return result;
        }

        // returns null if folderpath = null, else returns filepath.png
        String getFilenameForSNR(string folderPath, String src, String dest)
        {
            // For example folderPath "out", src "A" and dest "B" give out + FolderName + A +
            // RfSocDacAdcDelimiter + B + EyeImage.Extension; a null src drops both src and its
            // delimiter.
            if (folderPath != null)
                return folderPath
                    + Splitters.FolderName
                    + ((src == null) ? "" : (src + Splitters.RfSocDacAdcDelimiter))
                    + dest
                    + EyeImage.Extension;
            else
                return null;
        }

        int[] GenerateSineData(String src_location, long testSineFreq)
        {
            // The DAC channel's own rate is used, so the tone is built in that channel's samples.
            ulong samplingFrequency = GetChannelSampleRate(src_location);

            // A window is needed when the rate is not a whole multiple of the tone. For example
            // 100 MHz over 25 MHz leaves 0 and needs none, while 100 MHz over 30 MHz leaves 10 MHz
            // and is windowed.
            var windowRequired = samplingFrequency % (ulong)testSineFreq != 0;

            var dacData = GenerateSineWave((ulong)testSineFreq, samplingFrequency, windowRequired);

            // The window is applied in double precision, then truncated back to int before
            // encoding.
            if (windowRequired)
                dacData = ConvertDoubleArrayToIntArray(MutipleByWindow(ConvertIntArrayToDoubleArray(dacData)));

            dacData = ConvertToDacFormat(dacData);

            return dacData;
        }
        
        double ReturnSNR(int[] adcData, String ADC_location, long testSineFreq, double expectedSnr, String filenameForSNR)
        {
            // Decoding comes first so the FFT works on signed sample values.
            double[] adcData_converted = ConvertFromAdcFormat(adcData);

            ulong samplingFrequency = GetChannelSampleRate(ADC_location);

            double[] spectrum, frequencies;
            
            ComputeSpectrum(samplingFrequency, adcData_converted, out spectrum, out frequencies);

            // index starts as the strongest bin of the full spectrum.
            int index = (int)DSP.Analyze.FindMaxPosition(spectrum);
            // The DC end is found by walking up from bin 2 while each bin is lower than the one
            // before, stopping at the first bin that does not drop. This bound is taken from the
            // full spectrum even if the spectrum is cut below.
            int DcEndIndex = 2;
            
            while (DcEndIndex < spectrum.Length && spectrum[DcEndIndex] < spectrum[DcEndIndex - 1])
                DcEndIndex++;

            int absDcEndIndex = DcEndIndex;

            // With a span set, the spectrum is cut to the bins around peak ± span MHz, and index
            // moves to the middle of the cut part. For example a 30 MHz peak with FrequencySpan 5
            // keeps the bins from the first one above 25 MHz up to two bins short of the first one
            // above 35 MHz.
            if (FrequencySpan != 0)
            {
                // cut off spectrum
                ulong leftSpanFreq = (ulong)(frequencies[index] - FrequencySpan * 1000000);
                ulong rightSpanFreq = (ulong)(frequencies[index] + FrequencySpan * 1000000);

                // A span that reaches past the last frequency bin is rejected.
                if (rightSpanFreq > frequencies[frequencies.Length - 1])
                    throw new LansavexException("FrequencySpan is out of spectrum range!");

                int leftFreqSampleNum = GetSampleNumberFromFrequency(leftSpanFreq, frequencies);
                int rightFreqSampleNum = GetSampleNumberFromFrequency(rightSpanFreq, frequencies) - leftFreqSampleNum - 1;

                double[] frequencies_cut = new double[rightFreqSampleNum];
                double[] spectrum_cut = new double[rightFreqSampleNum];
                Array.Copy(frequencies, leftFreqSampleNum, frequencies_cut, 0, rightFreqSampleNum);
                Array.Copy(spectrum, leftFreqSampleNum, spectrum_cut, 0, rightFreqSampleNum);

                frequencies = frequencies_cut;
                spectrum = spectrum_cut;

                index = rightFreqSampleNum / 2;
            }

            // compute the index of the left freq
            int fLeftFreqIndex = Math.Max(0, index - FundamentalSignalBins);
            // The left edge starts FundamentalSignalBins below the peak and moves down while the
            // bins keep rising toward the peak, then steps back one, landing on the first local
            // minimum. For example with peak 100 and 6 bins the search starts at 94; if bin 93 is
            // the first minimum, the loop stops at 92 and the edge becomes 93.
            while (fLeftFreqIndex > 0 && spectrum[fLeftFreqIndex] < spectrum[fLeftFreqIndex + 1])
                fLeftFreqIndex--;
            fLeftFreqIndex = fLeftFreqIndex + 1;

            // compute the index of the right freq
            int fRightFreqIndex = Math.Min(spectrum.Length - 1, index + FundamentalSignalBins);
            // This mirrors the left search. The right edge starts FundamentalSignalBins above the
            // peak, moves up while the bins keep falling, and ends on the first local minimum or
            // on the last bin.
            while (fRightFreqIndex < spectrum.Length && spectrum[fRightFreqIndex] < spectrum[fRightFreqIndex - 1])
                fRightFreqIndex++;
            fRightFreqIndex = fRightFreqIndex - 1;

            double[] spectrumDb = ConvertSpectrumToDb(spectrum);

            // With testSineFreq 0, the rounded frequency of the peak bin is used as the tone for
            // the harmonic search.
            double snr = ComputeSnr(frequencies, spectrum, (ulong)((testSineFreq == 0) ? Convert.ToInt64(frequencies[index]) : testSineFreq), samplingFrequency, index, fLeftFreqIndex, fRightFreqIndex, absDcEndIndex);
            // SFDR works on the dB spectrum, so its results are differences in dB.
            ComputeSfdr(spectrumDb, fLeftFreqIndex, fRightFreqIndex);

            FS_Peak_dB = spectrumDb[index];
            FS_Peak_Freq = frequencies[index];


            // A null file name skips the plot. Otherwise frequencies are given in whole MHz and
            // levels in whole dB, both truncated, together with the fundamental edges.
            if (filenameForSNR != null)
            {
                int[] roundedDoubles = ConvertDoubleArrayToIntArray(spectrumDb);

                Plot plot = new Plot(
                    ConvertDoubleArrayToIntArray(frequencies.Select(f => f / 1000000).ToArray()),
                    roundedDoubles,
                    YAxisGridInterval,
                    fLeftFreqIndex,
                    fRightFreqIndex);
                plot.AddMetricValues(testSineFreq, samplingFrequency, snr, expectedSnr, FS_Peak_Freq, FS_Peak_dB);
                plot.saveToBitMap(filenameForSNR);
            }

            return snr;
        }

        ulong GetChannelSampleRate(string location)
        {
            string channel;
            var instrumentLocator = PrepareInstrument(location, out channel);

            var instrumentIndex = GetInstrumentIndexByResolvedLocation(instrumentLocator);

            int sampleRateKHz;

            _provider.InvokeRfTesterGetSampleRate(GetLansavexHost(instrumentLocator), instrumentIndex, channel, out sampleRateKHz);

            // The native side reports kHz; for example 245760 kHz becomes 245,760,000 Hz.
            return (ulong)sampleRateKHz * 1000;
        }

        static int[] ConvertDoubleArrayToIntArray(double[] doubleArray)
        {
            // The cast truncates toward zero, so -3.7 becomes -3 and 3.7 becomes 3.
            return doubleArray.Select(d => (int)d).ToArray();
        }

        static double[] ConvertIntArrayToDoubleArray(int[] intArray)
        {
            return intArray.Select(d => (double)d).ToArray();
        }

        //Applying of filtering window to generated data
        double[] MutipleByWindow(double[] data)
        {
            // Coefficients come from the DacWindowType setting, are as long as the data, and are
            // multiplied element by element.
            double[] window = DSP.Window.Coefficients(GetWindowType(DacWindowType), (uint)data.Length);
            return DSP.Math.Multiply(data, window);
        }

        /// <summary>
        /// Translate the spectrum to dB
        /// </summary>
        /// <param name="spectrum">Spectrum to translate</param>
        /// <returns>Spectrum in dBs</returns>
        private double[] ConvertSpectrumToDb(double[] spectrum)
        {
            // Full scale is half the 14-bit code range, 8192, so a magnitude of 8192 gives 0 dB
            // and 819.2 gives -20 dB; a zero bin gives negative infinity.
            double fullScale = Math.Pow(2, adcResolution) / 2;
            double[] spectrumDb = new double[spectrum.Length];

            for (int i = 0; i < spectrum.Length; ++i)
            {
                spectrumDb[i] = 20 * Math.Log10(Math.Abs(spectrum[i]) / fullScale);
            }

            return spectrumDb;
        }

        private bool freqRatioIsPowerOfTwo(ulong testWaveFreq, ulong samplingFreq)
        {
            // A ratio is a power of two when it has one set bit: 100/25 = 4 gives 4 & 3 = 0 and
            // true, while 100/20 = 5 gives 5 & 4 = 4 and false.
            if (samplingFreq % testWaveFreq == 0)
            {
                ulong ratio = samplingFreq / testWaveFreq;
                return ((ratio & (ratio - 1)) == 0);
            }

            return false;
        }

        private int GetDftSamplingNumber(ulong testWaveFreq, ulong samplingFreq)
        {
            // Gives the largest whole number of tone periods that fits MAX_PATTERN_SIZE: 100 MHz
            // over 3 MHz is 33 samples per period, 248 periods and 8184 samples.
            int samplesInPeriod = (int)(samplingFreq / testWaveFreq);
            int numberOfPeriods = MAX_PATTERN_SIZE / samplesInPeriod;
            return numberOfPeriods * samplesInPeriod;
        }

        /// <summary>
        /// Computes the spectrum and frequency vectors using DFT.
        /// </summary>
        /// <param name="samplingFreq">Sampling frequency in Hz</param>
        /// <param name="adcData">ADC waveform converted to double</param>
        /// <param name="spectrum">Output spectrum</param>
        /// <param name="frequencies">Output frequency vector</param>
        private void ComputeSpectrum(ulong samplingFreq, double[] adcData, out double[] spectrum, out double[] frequencies)
        {
            // The window is as long as the capture and comes from AdcWindowType; its signal scale
            // factor corrects the amplitude for the windowing.
            var window = DSP.Window.Coefficients(GetWindowType(AdcWindowType), (uint)adcData.Length);
            double scalingFactor = DSP.Window.ScaleFactor.Signal(window);

            double[] windowedAdcData = DSP.Math.Multiply(adcData, window);

            FFT fft = new FFT();
            // The FFT is sized to MAX_PATTERN_SIZE with no zero padding, matching the fixed
            // capture length.
            fft.Initialize((UInt32)MAX_PATTERN_SIZE, (UInt32)0);
            Complex[] cSpectrum = fft.Execute(windowedAdcData);

            spectrum = DSP.ConvertComplex.ToMagnitude(cSpectrum);
            spectrum = DSP.Math.Multiply(spectrum, scalingFactor);
            frequencies = fft.FrequencySpan(samplingFreq);
        }

        private int GetSampleNumberFromFrequency(ulong searchFreq, double[] frequencies)
        {

            // Returns the first bin strictly above searchFreq; a frequency at or above the last
            // bin gives 0.
            for (int i = 0; i < frequencies.Length; ++i)
            {
                if (frequencies[i] > searchFreq)
                {
                    return i;
                }
            }

            return 0;
        }

        private int GetMaxFreqIndex(double[] spectrum, int start, int end)
        {
            // Returns the index of the largest value in start..end, keeping the first one on ties;
            // an empty range returns 0.
            double max = -1e300;
            int freqIndex = 0;

            for (int i = start; i <= end; ++i)
            {

                if (spectrum[i] > max)
                {
                    max = spectrum[i];
                    freqIndex = i;
                }

            }

            return freqIndex;
        }

        /// <summary>
        /// Method that converts Nx16bit samples into 16bit 2's complement (using .NET arithmetic)
        /// </summary>
        /// <param name="value">Input value to be converted</param>
        /// <returns>Converted value</returns>
        private int TwosCompl(int value, int bits)
        {
            // Maps a negative value to its unsigned bit pattern. With 16 bits, -1 has bit 15 set
            // and becomes 65536 - 1 = 65535, while values from 0 to 32767 pass unchanged.
            if ((value & (1 << (bits - 1))) != 0)
            {
                value = (int)Math.Pow(2, bits) + value;
            }
            return value;
        }

        private int TwosComplBack(int value, int bits)
        {
            // Reverses TwosCompl: 65535 has bit 15 set and becomes 65535 - 65536 = -1, while
            // values below 32768 are returned as they are.
            if ((value & (1 << (bits - 1))) != 0)
            {
                value -= (int)Math.Pow(2, bits);
            }
            return value;
        }

        private int[] GenerateSineWave(ulong testWaveFreq, ulong samplingFreq, bool windowRequired)
        {
            int frameLength;

            // A windowed tone fills all 8192 points. Otherwise the frame holds a whole number of
            // periods, at most 16; for example 100 MHz over 10 MHz is 10 samples per period and
            // 160 samples.
            if (windowRequired)
            {
                frameLength = MAX_PATTERN_SIZE;
            }
            else
            {
                int samplesInPeriod = (int)(samplingFreq / testWaveFreq);
                frameLength = Math.Min(dacWindowMultiplier, MAX_PATTERN_SIZE / samplesInPeriod) * samplesInPeriod;
            }

            double pulsation = 2 * Math.PI;
            int amplitude = dacScale * ((int)Math.Pow(2, dacResolution - 1) - 1);

            int[] dacData = new int[(int)frameLength];

            for (int sample = 0; sample < frameLength; ++sample)
            {
                // Each sample is the amplitude times sin(2π·n·f/fs), truncated to int.
                dacData[sample] = (int)(amplitude * Math.Sin(pulsation * sample * testWaveFreq / samplingFreq));
            }

            return dacData;
        }

        private int[] ConvertToDacFormat(int[] dacData)
        {
            for (int sample = 0; sample < dacData.Length; ++sample)
            {
                dacData[sample] = TwosCompl(dacData[sample], (int)this.converterBitNumber);
            }

            return dacData;
        }

        private double[] ConvertFromAdcFormat(int[] adcData)
        {
            double[] dataConverted = new double[adcData.Length];
            for (int sample = 0; sample < adcData.Length; ++sample)
            {
                dataConverted[sample] = TwosComplBack(adcData[sample], converterBitNumber) / adcScale;
            }

            return dataConverted;
        }

        /// <summary>
        /// Returns 0, 1, ..., sampleCount - 1.
        /// </summary>
        private int[] GenerateXAxisData(int sampleCount)
        {
            int[] xAxisData = new int[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                xAxisData[i] = i;
            }

            return xAxisData;
        }
        private void ComputeSfdr(double[] spectrum, int fLeftEdgeIndex, int fRightEdgeIndex)
        {
            // The overall maximum is taken as the carrier, and the spur is the higher of the
            // largest bins left and right of the fundamental edges; an empty side range yields bin
            // 0. For example a -1 dB peak with a -71 dB spur gives SFDR_dBc 70 and SFDR_dBFS 71.
            double maxAmplitude = DSP.Analyze.FindMaxAmplitude(spectrum);

            int maxAmplitudeLeftIndex = GetMaxFreqIndex(spectrum, 0, fLeftEdgeIndex - 1);

            int maxAmplitudeRightIndex = GetMaxFreqIndex(spectrum, fRightEdgeIndex + 1, spectrum.Length - 1);

            double maxAmplitudeSub = (spectrum[maxAmplitudeLeftIndex] > spectrum[maxAmplitudeRightIndex]) ? spectrum[maxAmplitudeLeftIndex] : spectrum[maxAmplitudeRightIndex];

            SFDR_dBc = maxAmplitude - maxAmplitudeSub;
            SFDR_dBFS = Math.Abs(0 - maxAmplitudeSub);
        }

        private double ComputeSnr(double[] frequencies, double[] spectrum, ulong testSineFreq, ulong samplingFreq, int peakIndex, int fLeftEdgeIndex, int fRightEdgeIndex, int dcEndIndex)
        {

            // Power is the squared magnitude. DC is the sum over bins 0 to dcEndIndex, and Nyquist
            // is the last bin.
            double[] amplitudeSquared = DSP.Math.Square(spectrum);

            double dcComponent = DSP.Math.Add(amplitudeSquared, 0, dcEndIndex);

            double nyquistComponent = amplitudeSquared[spectrum.Length - 1]; // last index in data

            double fundamentalComponent = DSP.Math.Add(amplitudeSquared, fLeftEdgeIndex, fRightEdgeIndex);

            double harmonicsComponent = 0;

            // DC, Nyquist and harmonic power are taken out of the noise only when the spectrum has
            // MAX_PATTERN_SIZE bins; a cut spectrum counts everything outside the fundamental as
            // noise.
            if (frequencies.Length == MAX_PATTERN_SIZE)
            {
                ulong nextPeriodSample = testSineFreq * 2;

                int halfofBins = 1;

                // Harmonics are 2f, 3f and so on below half the sampling rate. Each is summed over
                // the first bin above it ±1, so a 10 MHz tone at 100 MHz takes 20, 30 and 40 MHz.
                while (nextPeriodSample < samplingFreq / 2)
                {
                    // get the harmonic's sample index
                    var leftHalfHarmonicsComponent = GetSampleNumberFromFrequency(nextPeriodSample, frequencies);
                    // use half +/- bins for right and left edge harmonics calc
                    harmonicsComponent += DSP.Math.Add(amplitudeSquared,
                        leftHalfHarmonicsComponent - halfofBins,
                        leftHalfHarmonicsComponent + halfofBins);

                    nextPeriodSample += testSineFreq;
                }
            }

            double signalComponent = DSP.Math.Add(amplitudeSquared, 0, amplitudeSquared.Length - 1);

            double noiseComponent = 0;
            if (frequencies.Length == MAX_PATTERN_SIZE)
            {
                noiseComponent = signalComponent - harmonicsComponent - dcComponent - fundamentalComponent - nyquistComponent;
            }
            else
            {
                noiseComponent = signalComponent - fundamentalComponent;
            }

            // For example fundamental power 1000 times the noise gives 30 dB.
            return 10 * Math.Log10(fundamentalComponent / noiseComponent);
        }

        private int FindPeak(double[] frequencies, double[] spectrum)
        {
            // Returns the index of the largest positive bin, or 0 when no bin is above zero.
            double max = 0;
            int index = 0;
            for (int i = 0; i < spectrum.Length; ++i)
            {
                if (spectrum[i] > max)
                {
                    max = spectrum[i];
                    index = i;
                }
            }

            return index;
        }

        private InstrumentLocator PrepareInstrument(string location, out string channel)
        {
            // Every pin call passes through here, so none works before Initialize.
            if (!_isInitialized)
            {
                throw new LansavexException("Instrument is not initialized");
            }

            DeviceLocation deviceLocation;
            string rightsideLocation;
            Testbus.GetDeviceAndTargetByFullLocation(location, out deviceLocation, out rightsideLocation);

            // use below to determine if the rf tester lives on the bottom fpga or top fpga

            InstrumentLocator instrumentLocator = null;

            // The device part of the location picks the locator: the first tester is checked
            // first, and the second only if it exists.
            if (rfTester1Locator.IsDeviceLocation(deviceLocation))
            {
                instrumentLocator = rfTester1Locator;
            }
            else if (rfTester2Locator != null && rfTester2Locator.IsDeviceLocation(deviceLocation))
            {
                instrumentLocator = rfTester2Locator;
            }
            else
            {
                throw new LansavexException("This instrument was not initialized to work with the location: " + location);
            }

            if (!rightsideLocation.StartsWith(Prefixes.PinNumber))
            {
                throw new LansavexException("Location should refer a pin: " + location);
            }

            // The channel is what follows the pin prefix; TrimStart removes any leading characters
            // that appear in the prefix.
            channel = rightsideLocation.TrimStart(Prefixes.PinNumber.ToCharArray());

            return instrumentLocator;
        }

        private DSPLib.DSP.Window.Type GetWindowType(WindowType type)
        {
            // Windows are matched by enum name, so each WindowType value needs a DSPLib window
            // type with the same name, or Enum.Parse throws.
            string typeStr = type.ToString();
            return (DSPLib.DSP.Window.Type)Enum.Parse(typeof(DSPLib.DSP.Window.Type), typeStr);
        }

        /* Examines the specified sequence and returns a value indicating whether duplicate elements exist.
         */
        private bool HasDuplicates(string[] pins)
        {
            // True when any pin occurs more than once; the comparison is exact and case-sensitive.
            return pins.GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key).ToList().Count > 0;
        }

        public enum WindowType
        {
            Rectangular,
            Welch,
            Hanning,
            Hamming,
            BH92,
            SFT3F,
            HFT95,
            HFT223D
        }
    }
}
