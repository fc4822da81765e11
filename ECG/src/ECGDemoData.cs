using System;

namespace ECG
{
    /// <summary>
    /// The demo mode's signal: an 8-lead ECG (I, II, V1..V6, 1 µV per unit) computed sample by sample at 500 samples/s and 60 bpm.
    /// </summary>
    internal class ECGDemoData
    {
        const int _SamplingRate = 500;

        const int _BeatSamples = _SamplingRate;

        /// <summary>
        /// Gain of the P, QRS and T waves in each lead: I, II, V1, V2, V3, V4, V5, V6.
        /// </summary>
        static readonly double[] _leadGains = { 0.6, 1.0, -0.4, 0.2, 0.6, 1.0, 1.1, 0.9 };

        long _sample = 0;

        /// <summary>
        /// Fills the buffer with the next samples, 8 leads per sample: [8 * sample + lead].
        /// </summary>
        public void Read(ref int[] buffer)
        {
            for (int i = 0; i < buffer.Length / 8; i++)
            {
                double t = (double)(_sample++ % _BeatSamples) / _SamplingRate;
                double p = 150 * Wave(t, 0.20, 0.025);
                double qrs = 1000 * Wave(t, 0.36, 0.010) - 100 * Wave(t, 0.335, 0.008) - 150 * Wave(t, 0.385, 0.008);
                double tw = 300 * Wave(t, 0.62, 0.045);
                for (int lead = 0; lead < 8; lead++)
                {
                    buffer[8 * i + lead] = (int)(_leadGains[lead] * (p + qrs + tw));
                }
            }
        }

        static double Wave(double t, double center, double width)
        {
            return Math.Exp(-(t - center) * (t - center) / (2 * width * width));
        }
    }
}
