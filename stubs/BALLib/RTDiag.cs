// Stand-in for the maker's managed analysis assembly "BALLib" (class BALLib.RTDiag), which the
// program references but which is not part of this repository. It is written only from how the
// program calls it (ECG/src/ECGAnalyzer.cs, ECGRecorder.cs, FileFormat/LongtermFile.cs) and
// from the layouts the program's parsers read (FileFormat/ECGDiagnosis.cs, HRVParameter.cs).
//
// It is a plain interpretation engine. Everything it reports is computed from the samples handed
// in (one lead, 500 samples/s, about 1 uV per unit after the program's calibration):
// - QRS detection after Pan and Tompkins: 20 ms moving average (low-pass with a zero at 50 Hz),
//   8 ms difference, squaring, 150 ms moving-window integration, adaptive signal and noise peak
//   levels learnt over 2 s, a 200 ms refractory period, T-wave rejection and search-back.
// - Heart rate: the mean rate over all detected beats.
// - Arrhythmia codes: only two plain rate-based ones, a pause (PB: an RR interval of 2 s or more)
//   and asystole (ASY: no beat for 4 s after at least one beat). There is no morphology
//   analysis, so no beat is classed as ventricular and the VE count is always 0. The code values
//   are those of CommonLibs.ArrhythmiaEnum (PB = 2, ASY = 12).
// - HRV from the normal-to-normal (NN) intervals: mean RR, mean heart rate, SDNN, RMSSD, and the
//   VLF/LF/HF powers of a Welch periodogram of the NN series resampled at 4 Hz. There is no
//   screening grade: Level is 1 (analysis not possible) or 0 (not graded).
// The pacemaker flag handed to process is accepted and not used.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace BALLib
{
    /// <summary>
    /// Analysis of one ECG lead. Samples are handed to <see cref="process"/> in blocks of any size
    /// and the state carries over between calls, so a live stream can be fed 5 samples at a time
    /// (ECGAnalyzer) and a recording all at once on a new instance (ECGRecorder, LongtermFile).
    /// </summary>
    public class RTDiag
    {
        /// <summary>Samples per second of the input.</summary>
        private const int SampleRate = 500;

        /// <summary>Length of the low-pass moving average: 20 ms, which cancels 50 Hz.</summary>
        private const int LowPassLength = 10;

        /// <summary>Lag of the difference that follows the low-pass: 8 ms.</summary>
        private const int DerivativeLag = 4;

        /// <summary>Length of the moving-window integration: 150 ms.</summary>
        private const int IntegrationLength = 75;

        /// <summary>Delay of the squared slope behind the input, in samples (4.5 + 2, rounded).</summary>
        private const int FilterDelay = 7;

        /// <summary>How far before an integration peak the steepest slope of its QRS is searched.</summary>
        private const int FiducialSearch = 80;

        /// <summary>Shortest time between two beats: 200 ms, at most 300 beats/min.</summary>
        private const int Refractory = 100;

        /// <summary>A peak this soon after a beat (360 ms) and under half its size is a T wave.</summary>
        private const int TWaveWindow = 180;

        /// <summary>Length of the learning phase that sets the peak levels: 2 s.</summary>
        private const int LearningLength = 1000;

        /// <summary>An RR interval this long (2 s) or longer is reported as a pause.</summary>
        private const int PauseLength = 1000;

        /// <summary>No beat for this long (4 s) is reported as asystole and starts a new learning phase.</summary>
        private const int AsystoleLength = 2000;

        /// <summary>
        /// Lowest detection threshold of the integrated squared slope, about the peak that a
        /// 0.07 mV QRS gives (0.1 mV gives about 300, 1 mV about 30000). White noise gives a mean
        /// of about 8 at 10 uV RMS and 32 at 20 uV RMS.
        /// </summary>
        private const double MinimumThreshold = 150.0;

        /// <summary>
        /// A learning window sets the signal level only if its highest integration value is at
        /// least this many times its mean: beats are peaky, noise is not.
        /// </summary>
        private const double PeakinessRatio = 2.5;

        /// <summary>Samples of squared slope kept for locating the QRS of a peak (2 s).</summary>
        private const int HistoryLength = 1024;

        /// <summary>Beats kept; a longer stream drops its oldest half (only the realtime stream gets there).</summary>
        private const int MaxBeats = 1 << 18;

        /// <summary>Code slots of the arrhythmia buffer.</summary>
        private const int MaxCodes = 15;

        /// <summary>CommonLibs.ArrhythmiaEnum.PB (pause).</summary>
        private const int CodePause = 2;

        /// <summary>CommonLibs.ArrhythmiaEnum.ASY (asystole).</summary>
        private const int CodeAsystole = 12;

        /// <summary>Text of the 10-byte version field of the arrhythmia buffer.</summary>
        private const string VersionText = "STAND-IN";

        // Filter state.
        private readonly double[] _lowPassRing = new double[LowPassLength];
        private double _lowPassSum;
        private readonly double[] _lowPassOut = new double[DerivativeLag + 1];
        private readonly double[] _integrationRing = new double[IntegrationLength];
        private double _integrationSum;
        private readonly double[] _energy = new double[HistoryLength];

        /// <summary>Index of the next sample of the stream.</summary>
        private long _sampleIndex;

        // Peak finder on the integrated signal.
        private bool _rising;
        private double _peakValue;
        private long _peakIndex;
        private double _previousValue;

        // Learning phase.
        private bool _learning = true;
        private bool _learnedOnce;
        private long _learnStart;
        private long _learnEnd;
        private double _learnMax;
        private double _learnSum;
        private bool _beatDuringLearning;

        // Adaptive levels.
        private double _signalLevel;
        private double _noiseLevel;

        // Beats.
        private readonly List<long> _beats = new List<long>();
        private bool _hasBeat;
        private long _lastBeat;
        private double _lastBeatPeak;
        private readonly int[] _recentRR = new int[8];
        private int _recentCount;
        private int _recentNext;

        // Search-back candidate: the largest peak above half the threshold within the search-back
        // limit after the last beat.
        private bool _hasCandidate;
        private long _candidateIndex;
        private double _candidateValue;

        // Findings.
        private bool _asystoleReported;
        private int _pendingCode = -1;
        private readonly List<int> _codes = new List<int>();
        private bool _hrvRequested;

        /// <summary>
        /// Creates an engine with empty state; the first 2 s handed in are used for learning.
        /// </summary>
        public RTDiag()
        {
        }

        /// <summary>
        /// Analyses the next <paramref name="count"/> samples of the lead.
        /// </summary>
        /// <param name="data">Samples of one lead, 500 samples/s.</param>
        /// <param name="count">Number of samples at <paramref name="data"/>.</param>
        /// <param name="hrv">True to have HRV results available from <see cref="getHRVResult"/>.</param>
        /// <param name="pace">Pacemaker pulses were seen; accepted and not used.</param>
        public unsafe void process(int* data, int count, bool hrv, bool pace)
        {
            if (hrv)
            {
                _hrvRequested = true;
            }
            if (data == null || count <= 0)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                ProcessSample(data[i]);
            }
        }

        /// <summary>
        /// Returns the code of the latest finding since the previous call, or -1 if there is none.
        /// Each finding is returned once.
        /// </summary>
        public int getArrhythmia()
        {
            int code = _pendingCode;
            _pendingCode = -1;
            return code;
        }

        /// <summary>
        /// Writes the findings of everything processed so far into an 82-byte buffer:
        /// @0 Int32 count, @4 Int32[15] codes (distinct, in order of first occurrence, unused
        /// slots 0), @64 Int32 VE count, @68 Int32 heart rate, @72 10 ASCII bytes of version text
        /// padded with NUL.
        /// </summary>
        public unsafe void getArrhythmiaAll(void* buffer)
        {
            if (buffer == null)
            {
                return;
            }
            byte* bytes = (byte*)buffer;
            new Span<byte>(bytes, 82).Clear();
            Unsafe.WriteUnaligned(bytes, _codes.Count);
            for (int i = 0; i < _codes.Count; i++)
            {
                Unsafe.WriteUnaligned(bytes + 4 + 4 * i, _codes[i]);
            }
            Unsafe.WriteUnaligned(bytes + 64, getVEcount());
            Unsafe.WriteUnaligned(bytes + 68, getHeartRate());
            byte[] version = Encoding.ASCII.GetBytes(VersionText);
            for (int i = 0; i < version.Length && i < 10; i++)
            {
                bytes[72 + i] = version[i];
            }
        }

        /// <summary>
        /// Returns the number of ventricular ectopic beats: always 0, as beats are not classified.
        /// </summary>
        public int getVEcount()
        {
            return 0;
        }

        /// <summary>
        /// Returns the mean heart rate in beats/min over all detected beats (the number of RR
        /// intervals over the time from the first to the last beat), or 0 with fewer than 2 beats.
        /// </summary>
        public int getHeartRate()
        {
            if (_beats.Count < 2)
            {
                return 0;
            }
            long span = _beats[_beats.Count - 1] - _beats[0];
            if (span <= 0)
            {
                return 0;
            }
            return (int)Math.Round(60.0 * SampleRate * (_beats.Count - 1) / span);
        }

        /// <summary>
        /// Writes the HRV results into a 64-byte buffer: @0 Int32 Level, then Single values
        /// @4 TP, @8 VLF, @12 LF, @16 HF (ms²), @20 logTP, @24 logVLF, @28 logLF, @32 logHF
        /// (log10, 0 when the power is 0), @36 normLF, @40 normHF (%), @44 LF/HF, @48 mean heart
        /// rate (beats/min), @52 mean NN interval (ms), @56 SDNN (ms), @60 RMSSD (ms). If no
        /// process call asked for HRV, the buffer is zeroed.
        /// </summary>
        public unsafe void getHRVResult(void* buffer)
        {
            if (buffer == null)
            {
                return;
            }
            byte* bytes = (byte*)buffer;
            new Span<byte>(bytes, 64).Clear();
            if (!_hrvRequested)
            {
                return;
            }

            Hrv result = ComputeHrv();
            Unsafe.WriteUnaligned(bytes, result.Level);
            float[] values =
            {
                (float)result.TotalPower, (float)result.VeryLowPower, (float)result.LowPower, (float)result.HighPower,
                (float)Log10OrZero(result.TotalPower), (float)Log10OrZero(result.VeryLowPower),
                (float)Log10OrZero(result.LowPower), (float)Log10OrZero(result.HighPower),
                (float)result.NormalizedLow, (float)result.NormalizedHigh, (float)result.LowHighRatio,
                (float)result.HeartRate, (float)result.MeanNN, (float)result.Sdnn, (float)result.Rmssd,
            };
            for (int i = 0; i < values.Length; i++)
            {
                Unsafe.WriteUnaligned(bytes + 4 + 4 * i, values[i]);
            }
        }

        /// <summary>
        /// Runs one sample through the filters, the peak finder and the rate rules.
        /// </summary>
        private void ProcessSample(int sample)
        {
            long n = _sampleIndex;
            double x = sample;

            // Start the filters from the first sample so that its offset is not seen as a step.
            if (n == 0)
            {
                Array.Fill(_lowPassRing, x);
                _lowPassSum = x * LowPassLength;
                Array.Fill(_lowPassOut, x);
            }

            int lowPassSlot = (int)(n % LowPassLength);
            _lowPassSum += x - _lowPassRing[lowPassSlot];
            _lowPassRing[lowPassSlot] = x;
            if (lowPassSlot == LowPassLength - 1)
            {
                _lowPassSum = Sum(_lowPassRing);
            }
            double lowPass = _lowPassSum / LowPassLength;

            double lagged = _lowPassOut[(int)((n + 1) % (DerivativeLag + 1))];
            _lowPassOut[(int)(n % (DerivativeLag + 1))] = lowPass;
            double slope = lowPass - lagged;
            double energy = slope * slope;
            _energy[(int)(n % HistoryLength)] = energy;

            int integrationSlot = (int)(n % IntegrationLength);
            _integrationSum += energy - _integrationRing[integrationSlot];
            _integrationRing[integrationSlot] = energy;
            if (integrationSlot == IntegrationLength - 1)
            {
                _integrationSum = Sum(_integrationRing);
            }
            double value = Math.Max(0.0, _integrationSum / IntegrationLength);

            if (_learning)
            {
                Learn(value, n);
            }

            FindPeak(value, n);
            CheckRate(n);

            _sampleIndex = n + 1;
        }

        /// <summary>
        /// Collects the highest and mean integration value of a learning window and sets the
        /// signal and noise levels from them at its end.
        /// </summary>
        private void Learn(double value, long n)
        {
            _learnMax = Math.Max(_learnMax, value);
            _learnSum += value;
            if (n - _learnStart + 1 < LearningLength)
            {
                return;
            }

            // A re-learning window in which beats were still found keeps the levels it had.
            if (!_learnedOnce || !_beatDuringLearning)
            {
                double mean = _learnSum / LearningLength;
                bool peaky = _learnMax >= MinimumThreshold && _learnMax >= PeakinessRatio * mean;
                _signalLevel = peaky ? 0.5 * _learnMax : 0.0;
                _noiseLevel = mean;
            }
            _learning = false;
            _learnedOnce = true;
            _learnEnd = n;
        }

        /// <summary>
        /// Finds peaks of the integrated signal: a peak starts when the signal rises and ends when
        /// it falls below half of its highest value.
        /// </summary>
        private void FindPeak(double value, long n)
        {
            if (_rising)
            {
                if (value > _peakValue)
                {
                    _peakValue = value;
                    _peakIndex = n;
                }
                else if (value < 0.5 * _peakValue)
                {
                    _rising = false;
                    ClassifyPeak(_peakValue, _peakIndex, n);
                }
            }
            else if (value > _previousValue)
            {
                _rising = true;
                _peakValue = value;
                _peakIndex = n;
            }
            _previousValue = value;
        }

        /// <summary>
        /// Decides whether a finished peak is a QRS or noise. Peaks of the first learning phase
        /// are not classified.
        /// </summary>
        private void ClassifyPeak(double peak, long peakIndex, long n)
        {
            if (!_learnedOnce)
            {
                return;
            }

            long fiducial = Fiducial(peakIndex, n);
            bool tooSoon = _hasBeat && fiducial - _lastBeat < Refractory;
            bool tWave = _hasBeat && fiducial - _lastBeat < TWaveWindow && peak < 0.5 * _lastBeatPeak;
            double threshold = Threshold();

            if (peak > threshold && !tooSoon && !tWave)
            {
                AcceptBeat(fiducial, peak, 0.125);
                return;
            }

            _noiseLevel = 0.125 * peak + 0.875 * _noiseLevel;
            bool expected = _hasBeat && fiducial - _lastBeat <= SearchBackLimit();
            if (expected && peak > 0.5 * threshold && !tooSoon && !tWave && peak > _candidateValue)
            {
                _hasCandidate = true;
                _candidateIndex = fiducial;
                _candidateValue = peak;
            }
        }

        /// <summary>
        /// The beat's time: the steepest slope of the QRS, searched before the integration peak
        /// and corrected for the filter delay.
        /// </summary>
        private long Fiducial(long peakIndex, long n)
        {
            long from = Math.Max(Math.Max(0, peakIndex - FiducialSearch), n - HistoryLength + 1);
            long best = Math.Max(from, Math.Min(peakIndex, n));
            for (long k = from; k <= peakIndex && k <= n; k++)
            {
                if (_energy[(int)(k % HistoryLength)] > _energy[(int)(best % HistoryLength)])
                {
                    best = k;
                }
            }
            return Math.Max(0, best - FilterDelay);
        }

        /// <summary>
        /// Detection threshold: a quarter of the way from the noise level to the signal level, or
        /// three times the noise level before any signal level is known, never below the minimum.
        /// </summary>
        private double Threshold()
        {
            if (_signalLevel <= 0.0)
            {
                return Math.Max(MinimumThreshold, 3.0 * _noiseLevel);
            }
            return Math.Max(MinimumThreshold, _noiseLevel + 0.25 * (_signalLevel - _noiseLevel));
        }

        /// <summary>
        /// Records a beat, updates the signal level and the RR average, and reports a pause if
        /// the RR interval it ends is 2 s or longer (and was not already reported as asystole).
        /// </summary>
        private void AcceptBeat(long fiducial, double peak, double weight)
        {
            _signalLevel = _signalLevel <= 0.0 ? peak : weight * peak + (1.0 - weight) * _signalLevel;

            if (_hasBeat)
            {
                long rr = fiducial - _lastBeat;
                if (rr >= PauseLength && !_asystoleReported)
                {
                    Report(CodePause);
                }
                if (rr < PauseLength)
                {
                    _recentRR[_recentNext] = (int)rr;
                    _recentNext = (_recentNext + 1) % _recentRR.Length;
                    _recentCount = Math.Min(_recentCount + 1, _recentRR.Length);
                }
            }

            if (_beats.Count >= MaxBeats)
            {
                _beats.RemoveRange(0, MaxBeats / 2);
            }
            _beats.Add(fiducial);
            _hasBeat = true;
            _lastBeat = fiducial;
            _lastBeatPeak = peak;
            _asystoleReported = false;
            _hasCandidate = false;
            _candidateValue = 0.0;
            if (_learning)
            {
                _beatDuringLearning = true;
            }
        }

        /// <summary>
        /// Rules that run on every sample: search-back for a missed beat, asystole, and a new
        /// learning phase when no beat has been found for 4 s.
        /// </summary>
        private void CheckRate(long n)
        {
            if (_hasBeat && _hasCandidate && n - _lastBeat > SearchBackLimit())
            {
                AcceptBeat(_candidateIndex, _candidateValue, 0.25);
            }

            if (_hasBeat && !_asystoleReported && n - _lastBeat >= AsystoleLength)
            {
                Report(CodeAsystole);
                _asystoleReported = true;
            }

            long quietSince = _hasBeat ? Math.Max(_lastBeat, _learnEnd) : _learnEnd;
            if (!_learning && n - quietSince >= AsystoleLength)
            {
                _learning = true;
                _learnStart = n + 1;
                _learnMax = 0.0;
                _learnSum = 0.0;
                _beatDuringLearning = false;
            }
        }

        /// <summary>
        /// Time after a beat (1.66 mean RR intervals) by which the next beat is expected. If none
        /// has come by then, the largest peak above half the threshold found up to then is taken
        /// as the missed beat; later peaks are not searched back.
        /// </summary>
        private double SearchBackLimit()
        {
            return 1.66 * AverageRR();
        }

        /// <summary>
        /// Mean of the last 8 RR intervals shorter than a pause, in samples (1 s before any).
        /// </summary>
        private double AverageRR()
        {
            if (_recentCount == 0)
            {
                return SampleRate;
            }
            double sum = 0.0;
            for (int i = 0; i < _recentCount; i++)
            {
                sum += _recentRR[i];
            }
            return sum / _recentCount;
        }

        /// <summary>
        /// Makes a code the pending realtime finding and adds it to the record's findings.
        /// </summary>
        private void Report(int code)
        {
            _pendingCode = code;
            if (!_codes.Contains(code) && _codes.Count < MaxCodes)
            {
                _codes.Add(code);
            }
        }

        /// <summary>
        /// HRV results, in the units of the HRV buffer.
        /// </summary>
        private struct Hrv
        {
            public int Level;
            public double TotalPower;
            public double VeryLowPower;
            public double LowPower;
            public double HighPower;
            public double NormalizedLow;
            public double NormalizedHigh;
            public double LowHighRatio;
            public double HeartRate;
            public double MeanNN;
            public double Sdnn;
            public double Rmssd;
        }

        /// <summary>
        /// Computes the HRV results from the RR intervals of all detected beats. An interval is
        /// normal (NN) if it lies within 300..2000 ms and within 20 % of the median of the 9
        /// intervals around it. Level is 1 with fewer than 100 NN intervals or when under 80 % of
        /// the intervals are normal, otherwise 0.
        /// </summary>
        private Hrv ComputeHrv()
        {
            Hrv result = new Hrv { Level = 1 };
            int count = _beats.Count - 1;
            if (count < 1)
            {
                return result;
            }

            double msPerSample = 1000.0 / SampleRate;
            double[] rr = new double[count];
            for (int i = 0; i < count; i++)
            {
                rr[i] = (_beats[i + 1] - _beats[i]) * msPerSample;
            }

            bool[] normal = new bool[count];
            List<double> nnValues = new List<double>();
            List<double> nnTimes = new List<double>();
            double[] window = new double[9];
            for (int i = 0; i < count; i++)
            {
                int from = Math.Max(0, i - 4);
                int to = Math.Min(count - 1, i + 4);
                int length = to - from + 1;
                Array.Copy(rr, from, window, 0, length);
                Array.Sort(window, 0, length);
                double median = length % 2 == 1
                    ? window[length / 2]
                    : 0.5 * (window[length / 2 - 1] + window[length / 2]);
                normal[i] = rr[i] >= 300.0 && rr[i] <= 2000.0 && Math.Abs(rr[i] - median) <= 0.2 * median;
                if (normal[i])
                {
                    nnValues.Add(rr[i]);
                    nnTimes.Add((double)_beats[i + 1] / SampleRate);
                }
            }

            int nnCount = nnValues.Count;
            if (nnCount >= 100 && nnCount >= 0.8 * count)
            {
                result.Level = 0;
            }
            if (nnCount == 0)
            {
                return result;
            }

            double mean = 0.0;
            foreach (double v in nnValues)
            {
                mean += v;
            }
            mean /= nnCount;
            result.MeanNN = mean;
            result.HeartRate = 60000.0 / mean;

            if (nnCount >= 2)
            {
                double squares = 0.0;
                foreach (double v in nnValues)
                {
                    squares += (v - mean) * (v - mean);
                }
                result.Sdnn = Math.Sqrt(squares / (nnCount - 1));
            }

            double successive = 0.0;
            int pairs = 0;
            for (int i = 1; i < count; i++)
            {
                if (normal[i] && normal[i - 1])
                {
                    double d = rr[i] - rr[i - 1];
                    successive += d * d;
                    pairs++;
                }
            }
            if (pairs > 0)
            {
                result.Rmssd = Math.Sqrt(successive / pairs);
            }

            BandPowers(nnTimes, nnValues, out result.VeryLowPower, out result.LowPower, out result.HighPower);
            result.TotalPower = result.VeryLowPower + result.LowPower + result.HighPower;
            double lowPlusHigh = result.LowPower + result.HighPower;
            if (lowPlusHigh > 0.0)
            {
                result.NormalizedLow = 100.0 * result.LowPower / lowPlusHigh;
                result.NormalizedHigh = 100.0 * result.HighPower / lowPlusHigh;
            }
            if (result.HighPower > 0.0)
            {
                result.LowHighRatio = result.LowPower / result.HighPower;
            }
            return result;
        }

        /// <summary>
        /// Powers (ms²) of the NN series in the bands VLF 0.0033-0.04 Hz, LF 0.04-0.15 Hz and
        /// HF 0.15-0.4 Hz: the series is resampled at 4 Hz by linear interpolation, cut into
        /// segments of at most 1024 samples (256 s) overlapping by at least half, each detrended
        /// and Hann windowed; the one-sided power spectral densities are averaged and summed over
        /// each band. Series shorter than 16 s give 0.
        /// </summary>
        private static void BandPowers(List<double> times, List<double> values, out double veryLow, out double low, out double high)
        {
            const double rate = 4.0;
            veryLow = 0.0;
            low = 0.0;
            high = 0.0;
            if (times.Count < 2)
            {
                return;
            }

            int n = (int)Math.Floor((times[times.Count - 1] - times[0]) * rate) + 1;
            if (n < 64)
            {
                return;
            }
            double[] series = new double[n];
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                double t = times[0] + i / rate;
                while (j < times.Count - 2 && times[j + 1] < t)
                {
                    j++;
                }
                double span = times[j + 1] - times[j];
                double f = span > 0.0 ? (t - times[j]) / span : 0.0;
                series[i] = values[j] + Math.Clamp(f, 0.0, 1.0) * (values[j + 1] - values[j]);
            }

            int length = Math.Min(n, 1024);
            int segments = n == length ? 1 : (int)Math.Ceiling((n - length) / (length / 2.0)) + 1;
            int maxBin = (int)Math.Floor(0.4 * length / rate);

            double[] hann = new double[length];
            double windowPower = 0.0;
            for (int i = 0; i < length; i++)
            {
                hann[i] = 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (length - 1)));
                windowPower += hann[i] * hann[i];
            }
            double[] cos = new double[length];
            double[] sin = new double[length];
            for (int i = 0; i < length; i++)
            {
                cos[i] = Math.Cos(2.0 * Math.PI * i / length);
                sin[i] = Math.Sin(2.0 * Math.PI * i / length);
            }

            double[] power = new double[maxBin + 1];
            double[] segment = new double[length];
            for (int s = 0; s < segments; s++)
            {
                int start = segments == 1 ? 0 : (int)Math.Round((double)s * (n - length) / (segments - 1));
                Array.Copy(series, start, segment, 0, length);
                Detrend(segment);
                for (int i = 0; i < length; i++)
                {
                    segment[i] *= hann[i];
                }
                for (int k = 1; k <= maxBin; k++)
                {
                    double re = 0.0;
                    double im = 0.0;
                    int index = 0;
                    for (int i = 0; i < length; i++)
                    {
                        re += segment[i] * cos[index];
                        im -= segment[i] * sin[index];
                        index += k;
                        if (index >= length)
                        {
                            index -= length;
                        }
                    }
                    power[k] += re * re + im * im;
                }
            }

            double binWidth = rate / length;
            for (int k = 1; k <= maxBin; k++)
            {
                double density = 2.0 * power[k] / (segments * rate * windowPower);
                double frequency = k * binWidth;
                double band = density * binWidth;
                if (frequency >= 0.0033 && frequency < 0.04)
                {
                    veryLow += band;
                }
                else if (frequency >= 0.04 && frequency < 0.15)
                {
                    low += band;
                }
                else if (frequency >= 0.15 && frequency <= 0.4)
                {
                    high += band;
                }
            }
        }

        /// <summary>
        /// Removes the least-squares straight line from a segment.
        /// </summary>
        private static void Detrend(double[] segment)
        {
            int n = segment.Length;
            double meanX = (n - 1) / 2.0;
            double meanY = 0.0;
            for (int i = 0; i < n; i++)
            {
                meanY += segment[i];
            }
            meanY /= n;
            double sxy = 0.0;
            double sxx = 0.0;
            for (int i = 0; i < n; i++)
            {
                sxy += (i - meanX) * (segment[i] - meanY);
                sxx += (i - meanX) * (i - meanX);
            }
            double slope = sxx > 0.0 ? sxy / sxx : 0.0;
            for (int i = 0; i < n; i++)
            {
                segment[i] -= meanY + slope * (i - meanX);
            }
        }

        /// <summary>
        /// Sum of an array, used to refresh the running sums exactly once per ring turn.
        /// </summary>
        private static double Sum(double[] values)
        {
            double sum = 0.0;
            foreach (double v in values)
            {
                sum += v;
            }
            return sum;
        }

        /// <summary>
        /// Common logarithm, or 0 for a power of 0.
        /// </summary>
        private static double Log10OrZero(double value)
        {
            return value > 0.0 ? Math.Log10(value) : 0.0;
        }
    }
}
