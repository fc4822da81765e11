/*
 * Receives raw sample blocks and status flags from the acquisition side, runs each block through
 * an ECGAnalyzer, and passes the results on as events. Each AcquireRawData call drives one
 * Dispatching pass. The pass forwards the analyzer's one-shot findings, fills a display buffer
 * over 4 calls and a disclosure buffer over 100 calls, and raises each buffer's event when Merge
 * reports it full. Status and start flags arrive through AcquireStatus and AcquireStartEvent and
 * latch under _locker. They are reported and cleared on the 50- and 100-call cadence of the pass
 * counter.
 */
using Database;

namespace ECG
{
    public class ECGDispatcher
    {
        public delegate void DisclosureDataHandler(ECGWaveData wave);
        public event DisclosureDataHandler DispatchDisclosureData;

        public delegate void WaveDataHandler(ECGWaveData wave);
        public event WaveDataHandler DispatchWaveData;

        public delegate void LeadStatusHandler(ushort lead, byte saturation);
        public event LeadStatusHandler DispatchLeadStatus;

        public delegate void ModuleEventHandler(bool start);
        public event ModuleEventHandler DispatchStartEvent;

        public delegate void HeartRateHandler(int hr);
        public event HeartRateHandler DispatchHeartRate;

        /// <summary>
        /// Subscribers get the live disclosure buffer, not a copy. The event store reads its SeqNo
        /// and TimeStamp, which were last set on a 100-call stamp.
        /// </summary>
        public delegate void ArrhythmiaHandler(int arr, ECGWaveData wave);
        public event ArrhythmiaHandler DispatchArrhythmia;

        public delegate void QRSHandler(bool qrs);
        public event QRSHandler DispatchQRS;

        public delegate void HRVHandler(bool hrv);
        public event HRVHandler DispatchHRV;

        public delegate void UserEventHandler();
        public event UserEventHandler NotifyUserEvent;

        public delegate void CalFactorHandler(double factor);
        public event CalFactorHandler UpdateCalFactor;



        private readonly object _locker = new object();
        private readonly ECGAnalyzer _analyzer = new ECGAnalyzer();
        /// <summary>
        /// These working buffers are reused across passes, and Merge fills them in steps of 4 and
        /// 100 calls. The wave and disclosure events get clones of them, while the arrhythmia event
        /// gets the disclosure buffer itself.
        /// </summary>
        private ECGWaveData _dispatchingData = new ECGWaveData(20);
        private ECGWaveData _disclosingData = new ECGWaveData(500);
        /// <summary>
        /// Latched pace flag: once true, it stays true until the display buffer fills, even across
        /// several raw blocks.
        /// </summary>
        private bool _paceDetected = false;
        private ushort _lead;
        private byte _saturation;
        private bool _start;
        private bool _event;
        /// <summary>
        /// The pass counter stays in 0..99, and the modulo checks in Dispatching rely on that wrap.
        /// _dispatchingCount only grows, by one per 100 passes, and becomes the disclosure stamp.
        /// </summary>
        private int _invokeCount;
        private long _dispatchingCount;

        public bool IsEnabledPacemaker { get; set; }

        public ECGDispatcher()
        {
            _invokeCount = 0;
            _dispatchingCount = 0;

            IsEnabledPacemaker = false;
        }

        public void AcquireRawData(int[] rawData, bool paceDetected)
        {
            // 한번에 Sampling Freq(100mS) 이상 지연된 경우에 Pace Detect 상태가 사라지지 않도록 한다.
            if (!_paceDetected)
            {
                _paceDetected = paceDetected;
            }

            Dispatching(rawData);
        }

        /// <summary>
        /// Lead and saturation are overwritten each call, but the user event flag only latches on;
        /// Dispatching clears it when it takes the event to be stored.
        /// </summary>
        public void AcquireStatus(ushort lead, byte saturation, bool evnt)
        {
            lock (_locker)
            {
                _lead = lead;
                _saturation = saturation;

                if (!_event)
                {
                    _event = evnt;
                }
            }
        }

        public void AcquireStartEvent(bool start)
        {
            lock (_locker)
            {
                if (!_start)
                {
                    _start = start;
                }
            }
        }

        private void Dispatching(int[] data)
        {
            // The pace flag reaches the analyzer only when pacemaker mode is on; otherwise false
            // is passed, though _paceDetected still latches and is cleared when the display buffer
            // fills.
            _analyzer.Process(data, IsEnabledPacemaker ? _paceDetected : false);

            // 문제검출 Event
            if (_analyzer.Arrhythmia > 0)
            {
                // Findings are one-shot: each is dispatched once and then cleared on the analyzer,
                // so the next pass does not raise it again.
                DispatchArrhythmia?.Invoke(_analyzer.Arrhythmia, _disclosingData);

                _analyzer.ClearArrythmia();
            }

            // Quick QRS가 검출되는 찰나 Emitter 소리를 내도록 지시
            if (_analyzer.QRSDetected)
            {
                DispatchQRS?.Invoke(true);

                _analyzer.QRSDetected = false;
            }

            if (_analyzer.HRVDetected)
            {
                DispatchHRV?.Invoke(_analyzer.HRVDetected);

                _analyzer.ClearHRV();
            }

            // Display 용 Wave는 4회 처리마다 1회 Display
            if (_invokeCount % 4 == 0)
            {
                // With the counter wrapping at 100, this block runs on passes 0, 4, ..., 96, which
                // is 25 times per cycle. The disclosure stamp runs only on pass 0, and the
                // calibration factor is sent on each of these passes while calibration is START.
                _dispatchingData.StampNow();

                if (_invokeCount % 100 == 0) _disclosingData.StampNow(_dispatchingCount++);

                if (_analyzer.Calibration == ECGAnalyzer.CmdCalibration.START)
                {
                    UpdateCalFactor?.Invoke(_analyzer.CalFactor);
                }
            }

            // Clone of an int[,] copies every element, so the buffer gets this pass's values even
            // if the analyzer reuses its array.
            int[,] filtered = _analyzer.FilteredData.Clone() as int[,];

            // Display Buffer에 4회씩 Fill, 전체가 Full 되면 Display
            _dispatchingData.Merge(_invokeCount, 4, filtered);

            if (_dispatchingData.IsFull)
            {
                // The pace flag is merged into both buffers once per display frame and then
                // cleared, so a pace seen in any of the frame's passes marks that frame.
                _dispatchingData.Merge(_invokeCount, IsEnabledPacemaker ? _paceDetected : false);

                _disclosingData.Merge(_invokeCount, IsEnabledPacemaker ? _paceDetected : false);

                _paceDetected = false;

                // Validity is taken from ECGModule.IsUsual at send time, which is true in demo
                // mode or when a port is selected.
                _dispatchingData.IsValid = ECGModule.IsUsual();

                DispatchWaveData?.Invoke(_dispatchingData.Clone() as ECGWaveData);
            }

            int[,] raw = _analyzer.RawWaveData.Clone() as int[,];

            // Disclosure Buffer에 100회씩 Fill, 전체가 Full 되면 저장
            _disclosingData.Merge(_invokeCount, 100, raw, filtered);

            if (_disclosingData.IsFull)
            {
                // When the 100-pass disclosure buffer is full, a clone carrying its own validity
                // flag is sent to the disclosure subscribers, which include the disclosure store
                // once ECGModule.Load has wired it.
                ECGWaveData clone = _disclosingData.Clone() as ECGWaveData;

                clone.IsValid = ECGModule.IsUsual();

                DispatchDisclosureData?.Invoke(clone);

                bool userEvent;

                lock (_locker)
                {
                    // Read and cleared under the lock because AcquireStatus sets this flag from another
                    // caller.
                    userEvent = _event;
                    _event = false;
                }

                // A latched user event is written to the event store as USR using the same clone.
                // NotifyUserEvent is then raised whether or not the store kept the entry.
                if (userEvent)
                {
                    ECGModule.EStore.Write((int)CommonLibs.ArrhythmiaEnum.USR, clone);

                    NotifyUserEvent?.Invoke();
                }
            }

            // 50회 처리마다 1회 Notify
            if (_invokeCount % 50 == 0)
            {
                // Runs on passes 0 and 50. The start flag is reported and then cleared, so a start
                // that latched between reports is seen once.
                DispatchStartEvent?.Invoke(_start);

                lock (_locker)
                {
                    _start = false;
                }
            }

            // 100회 처리마다 1회 Notify
            if (_invokeCount % 100 == 0)
            {
                // Runs only on pass 0, so once per 100 passes.
                DispatchLeadStatus?.Invoke(_lead, _saturation);

                DispatchHeartRate?.Invoke(_analyzer.HeartRate);
            }

            _invokeCount++;

            _invokeCount %= 100;
        }

        public void CalibrationStart()
        {
            // Calibration state lives in the analyzer, and while it is START, every fourth pass
            // sends its CalFactor.
            _analyzer.Calibration = ECGAnalyzer.CmdCalibration.START;
        }

        public void CalibrationStop()
        {
            _analyzer.Calibration = ECGAnalyzer.CmdCalibration.STOP;
        }

        public void SetVetAlgorithm(bool isVet)
        {
            _analyzer.IsVet = isVet;
        }

        public void InitializeDiagnosis(PetInfo pet)
        {
            _analyzer.InitializeDiagnosis(pet);
        }
    }
}
