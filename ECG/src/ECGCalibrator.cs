/*
 * Tracks the lowest and highest samples passed to Run and turns their spread into a scale factor.
 * Init clears the extremes and loads the saved factor, Run widens the extremes and recomputes the
 * factor, and Stop saves it back to the settings.
 */
using System.Linq;

namespace ECG
{
    internal class ECGCalibrator
    {
        int _minVal;

        int _maxVal;

        double _resolution;

        public double Factor { get; private set; }

        public ECGCalibrator(double resolution)
        {
            Init(resolution);
        }

        public void Init(double resolution)
        {
            _minVal = int.MaxValue;
            _maxVal = int.MinValue;
            _resolution = resolution;

            Factor = Properties.Settings.Default.waveCalFactor;
        }

        /// <summary>
        /// 칼리브레이션
        /// </summary>
        /// <param name="data">유효한 1차 필터 적용 데이터</param>
        public void Run(int[] data)
        {
            int maxVal = data.Max();

            if (maxVal > _maxVal)
            {
                _maxVal = maxVal;
            }

            int minVal = data.Min();

            if (minVal < _minVal)
            {
                _minVal = minVal;
            }

            // With extremes -400 and 600 and a resolution of 1000, the factor is 1000 / 1000 =
            // 1.0. A flat or single-value input gives 0, which falls back to 1.
            Factor = (double)(_maxVal - _minVal) / _resolution;

            if (Factor <= 0)
            {
                Factor = 1;
            }
        }

        public void Stop()
        {
            Properties.Settings.Default.waveCalFactor = Factor;
            Properties.Settings.Default.Save();
        }
    }
}
