/*
 * Detects QRS beats from two lead samples and keeps a running heart rate, all in static state
 * shared by every caller. Calculate is meant to be called once per sample pair and cycles a
 * counter so that storing the samples, computing the slope value and running detection each happen
 * on one call in five. Detection accepts a beat when the slope value rises to an adaptive
 * threshold and falls back soon enough, turns the beat spacing into a rate, and every 100
 * detection steps publishes an averaged rate in HR. GetQRSDetected lets a caller poll for newly
 * accepted beats.
 */
using System;

namespace ECG.BAL
{
    public class CalcHR
    {
        private static bool _QRSDetected = false;
        /// <summary>
        /// Read-and-clear: returns true once after tHR_Detection accepts a beat, then resets the
        /// flag, so a second call without a new beat returns false and several beats between polls
        /// still give a single true.
        /// </summary>
        public static bool GetQRSDetected()
        {
            if (_QRSDetected)
            {
                SetQRSDetected(false);
                return true;
            }
            return false;
        }

        private static void SetQRSDetected(bool value)
        {
            _QRSDetected = value;
        }

        /// <summary>
        /// Assigned only in tHR_Detection, once every 100 detection steps; it stays 0 before that
        /// and whenever the rate history holds only zeros.
        /// </summary>
        public static int HR { get; private set; } = 0;

        #region Private Member Variables
        private static int _hrInCnt = 0;
        private static int _xpHRleadI;
        private static int _xpHRleadII;
        private static int _xpHRasv;

        /// <summary>
        /// Element 1 holds the last stored sample and element 2 the one before it, which
        /// tHR_ASV_Calculate compares with the new sample.
        /// </summary>
        private static int[] _prevLeadI = new int[3];
        private static int[] _prevLeadII = new int[3];

        /* << HR_Detection() 함수 전역변수 정의 ----*/
        private static int _globalPeakWin = 0; // 2초마다 전역최고치를 구하기 위한 Timer
        private static int _globalPeak = 100; // 00BC 2초마다 구한 전역최고치
        private static int _localPeak = 0; // 00C0 2초마다 구한 지역최고치
        private static int _threshold = 80; // 00C2 기준레벨
        private static bool _learnFlag = true; // 00BA 최초 시작은 Hr_Learning에서 시작한다.     1== Hr_Learning, 0 == Hr_value를 구할수 있는 상태
        private static int _prevHRptr = 0; // 00BE Hr_Learning에서 MW Algorithm을 사용할수 있도록 하기 위하여 Array Ptr ==> 0,1,2,3
        private static int _beatInterval = 0; // 00C6 ECG Beat간의 Interval을 구한다 3초(3*100 msec)가 넘어가면 0에서 부터 다시 검출 한다
        private static int _peakSequence = 0; // 00C8 Beat 순서를 파악하여 Peak을 파악 하기 위한 순서
        private static int _peakInterval = 0; // 00C9 _hr_peak_sequence 가 0에서 1로 변한 후 시간을 카운트하여 200msec(BPM=300)보다 짧은 QRS는 무시한다.
        private static int _HRvalue = 0; // 00CA HR Detection HR값을 구한다.
        private static int _timeCount = 0; // 00CC 1초 Timer 체크한다HR Detection HR값을 구한다.

        /// <summary>
        /// Rate history used as a four-slot ring: every write and read masks its index with &amp;
        /// 3, so slots 0 to 3 are the ones filled and averaged.
        /// </summary>
        private static int[] _prevHR = new int[8];

        private const int HR_BEAT = 3;
        private const int BPM300 = 20; // QRS와 다른 Artifact의 구분을 위한 것이다. 200msec

        private const int TIME3SEC = 300; // 3000ms
        private const int TIME2SEC = 200; // 2000msec
        #endregion

        /// <summary>
        /// Each call moves _hrInCnt through 1, 2, 3, 4, 0; counts 4 and 0 do nothing, so the sample
        /// pair passed on four calls out of five is ignored. The steps must keep this order because
        /// each reads what the previous one stored.
        /// </summary>
        public static void Calculate(int leadI, int leadII)
        {
            _hrInCnt++;
            _hrInCnt %= 5;

            if (_hrInCnt == 1) tHR_DSP_Process(leadI, leadII);
            else if (_hrInCnt == 2) tHR_ASV_Calculate();
            else if (_hrInCnt == 3) tHR_Detection();
        }

        private static void tHR_DSP_Process(int leadI, int leadII)
        {
            _xpHRleadI = leadI;
            _xpHRleadII = leadII;
        }

        private static void tHR_ASV_Calculate()
        {
            _xpHRasv = Math.Abs(_prevLeadI[2] - _xpHRleadI) + Math.Abs(_prevLeadII[2] - _xpHRleadII);
            _prevLeadI[2] = _prevLeadI[1];
            _prevLeadI[1] = _xpHRleadI;
            _prevLeadII[2] = _prevLeadII[1];
            _prevLeadII[1] = _xpHRleadII;
        } // end of function HR_ASV_Calc

        private static void tHR_Detection()
        {
            // Every counter advances once per detection step, which is once per five Calculate
            // calls; the time constants count these steps.
            _timeCount++;
            _peakInterval++;
            _beatInterval++;
            _globalPeakWin++;
            
            // For the first 199 steps of each window the largest ASV is kept, and a new maximum is
            // raised to at least 125; the step on which the window reaches 200 is not included.
            if (_globalPeakWin < TIME2SEC)
            {
                if (_xpHRasv > _localPeak)
                {
                    _localPeak = _xpHRasv;
                    if (_localPeak < 125) _localPeak = 125;
                }
            }

            if (_globalPeakWin == TIME2SEC)
            {
                // The global peak is replaced only if the window's peak exceeds half of it.
                // Example: global 300 and local 200 (> 150) give global 200 and threshold 80;
                // local 140 keeps 300 and threshold 120.
                if (_localPeak > _globalPeak >> 1)
                {
                    _globalPeak = _localPeak;
                    _threshold = (int)(_globalPeak * 0.4);
                }
                _localPeak = 0;
                _globalPeakWin = 0;
                // Learning ends with the 2 s window.
                _learnFlag = false;
            }

            // More than 300 steps without an accepted beat restart detection; outside learning the
            // history is cleared and the global peak halved, dropping to 0 below 100 (300 becomes
            // 150, 180 becomes 90 and then 0), which stops detection until a later window lifts it
            // above 125.
            if (_beatInterval > TIME3SEC)
            {
                if (!_learnFlag)
                {
                    for (var i = 0; i < 8; i++) _prevHR[i] = 0;
                    _prevHRptr = 0;
                    _learnFlag = true;
                    _globalPeak >>= 1;
                    if (_globalPeak < 100) _globalPeak = 0;
                }
                _beatInterval = 0;
                _peakInterval = 0;
                _peakSequence = 0;
            }
            
            // A candidate starts on the first step ASV reaches the threshold while the global peak
            // is above 125; further steps above threshold only let _peakInterval grow.
            if (_globalPeak > 125 && (_xpHRasv >= _threshold))
            {
                if (_peakSequence == 0)
                {
                    _peakInterval = 0;
                    _peakSequence = 1;
                }
            }
            else if (_peakSequence == 1)
            {
                // On falling below threshold the candidate is a beat only if it stayed above for
                // at most 20 steps and at least 20 steps have passed since the last accepted beat;
                // otherwise it is dropped while _beatInterval keeps running.
                if (_peakInterval <= BPM300)
                {
                    if (_beatInterval >= BPM300)
                    {
                        // Rate from the spacing in steps: 75 steps gives 6000/75 = 80. Spacings
                        // 21, 22, 27, 28 and 29 get fixed values instead (21 would give 285, set
                        // to 280), and results 157-162, 29 and 59 become 160, 30 and 60.
                        _HRvalue = (short)(6000 / _beatInterval);
                        switch (_beatInterval)
                        {
                            case 21: _HRvalue = 280; break;
                            case 22: _HRvalue = 270; break;
                            case 27: _HRvalue = 220; break;
                            case 28: _HRvalue = 210; break;
                            case 29: _HRvalue = 210; break;
                            default:
                                if (_HRvalue >= 157 && _HRvalue <= 162) _HRvalue = 160;
                                if (_HRvalue == 29) _HRvalue = 30;
                                if (_HRvalue == 59) _HRvalue = 60;
                                break;
                        }

                        _QRSDetected = true;

                        if (!_learnFlag)
                        {
                            _prevHR[_prevHRptr] = _HRvalue;

                            var ptr1 = _prevHRptr;
                            // ptr2, ptr3 and ptr4 are the slots one, two and three places before
                            // the one just written, so ptr4 is the oldest.
                            var ptr2 = (ptr1 + HR_BEAT) & 3;
                            var ptr3 = (ptr1 + HR_BEAT - 1) & 3;
                            var ptr4 = (ptr1 + HR_BEAT - 2) & 3;

                            // A lone previous value between agreeing ones is overwritten with the
                            // newest. Example: slots 0 to 3 holding 80, 80, 120 and a new 80 in
                            // slot 3 turn slot 2 into 80.
                            if ((_prevHR[ptr1] != _prevHR[ptr2]) &&
                                (_prevHR[ptr1] == _prevHR[ptr3]) &&
                                (_prevHR[ptr1] == _prevHR[ptr4]))
                            {
                                _prevHR[ptr2] = _prevHR[ptr1];
                            }
                            _prevHRptr++;
                            _prevHRptr &= 3;
                        }
                        _peakSequence = 0;
                        _beatInterval = 0;
                    }
                    else
                    {
                        _peakSequence = 0;
                        _peakInterval = 0;
                    }
                }
                else
                {
                    _peakSequence = 0;
                    _peakInterval = 0;
                }
            }

            if (_timeCount >= 100)
            {
                _timeCount = 0;

                // ptr1 is the slot written last (slot 3 when the write pointer has wrapped to 0);
                // ptr2 and ptr3 are the two before it.
                var ptr1 = _prevHRptr == 0 ? HR_BEAT : _prevHRptr - 1;
                var ptr2 = (ptr1 + HR_BEAT)	& 3;
                var ptr3 = (ptr1 + HR_BEAT - 1) & 3;
                var ptr4 = (ptr1 + HR_BEAT - 2) & 3;

				_HRvalue = 0;
                var hrCount = 0;
                // Averages the non-zero entries minus one suspect: if the newest differs from the
                // previous but matches the one before, the previous is left out, otherwise the
                // newest is. Example: 80, 80, 80 and a new 120 give 240/3 = 80. Division
                // truncates; an all-zero history reports 0.
                if (_prevHR[ptr2] != _prevHR[ptr1])
                {
                    if (_prevHR[ptr1] == _prevHR[ptr3])
                    {
                        for (var i = 0; i <= 3; i++)
                        {
                            if (_prevHR[i] != 0) hrCount++;
                            _HRvalue += _prevHR[i];
                        }
                        if (_prevHR[ptr2] != 0) // 최근값이 포함되어 있으면
                        {
                            _HRvalue -= _prevHR[ptr2];
                            hrCount--;
                        }
                        if (hrCount > 0) _HRvalue /= hrCount;
                    }
                    else
                    {
                        for (var i = 0; i <= 3; i++)
                        {
                            if (_prevHR[i] != 0) hrCount++;
                            _HRvalue += _prevHR[i];
                        }
                        if (_prevHR[ptr1] != 0) // 최근값이 포함되어 있으면
                        {
                            _HRvalue -= _prevHR[ptr1];
                            hrCount--;
                        }
                        if (hrCount > 0) _HRvalue /= hrCount;
                    }
                }
                else
                {
                    for (var i = 0; i <= 3; i++)
                    {
                        if (_prevHR[i] != 0) hrCount++;
                        _HRvalue += _prevHR[i];
                    }
                    if (hrCount > 0) _HRvalue /= hrCount;
                }
                HR = _HRvalue;
            }
        }
    }
}
