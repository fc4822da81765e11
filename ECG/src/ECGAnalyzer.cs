using System;
using System.Collections.Generic;
using System.Linq;
using BAL = BALLib;
using BALLib;
using CommonLibs;
using Database;
using ECG.BAL;

namespace ECG
{
    /// <summary>
    /// Handles one 5-sample block of 8-lead input at a time. State in the calibrator, filters and
    /// diagnosers carries over between blocks.
    /// </summary>
    internal class ECGAnalyzer
    {
        /// <summary>
        /// 칼리브레이션 명령
        /// </summary>
        public enum CmdCalibration
        {
            NONE,       // 칼리브레이션 수행하지 않음
            START,      // 칼리브레이션 시작
            STOP        // 칼리브레이션 중지
        }

        /// <summary>
        /// 분석에 사용하는 Channel 수
        /// </summary>
        public const int ChannelsCount = 12;

        /// <summary>
        /// 분석 단위
        /// </summary>
        public const int SamplesCount = 5; // 5 샘플 단위로 심전도를 분석한다.

        /// <summary>
        /// Raw 데이터를 처리하는 Lead 수
        /// </summary>
        public const int LeadCount = 8;

        /// <summary>
        /// 필터링 및 유도파를 추가 후 Raw 데이터
        /// Lead0 : Lead I	    : LeadIRaw
	    /// Lead1 : Lead II	: LeadIIRaw
        /// Lead2 : Lead III 	: LeadIII = LeadIIRaw - LeadIRaw
        /// Lead3 : Lead aVr 	: LeadaVr = - (LeadIRaw + LeadIIRaw) / 2
	    /// Lead4 : Lead aVl 	: LeadaVl = (LeadIRaw - LeadIII) / 2
	    /// Lead5 : Lead aVf 	: LeadaVf = (LeadIIRaw + LeadIII) / 2
	    /// Lead6 : Lead V1	    : LeadV1Raw
	    /// Lead7 : Lead V2	    : LeadV2Raw
	    /// Lead8 : Lead V3   	: LeadV3Raw
	    /// Lead9 : Lead V4   	: LeadV4Raw
        /// Lead10 : Lead V5  	: LeadV5Raw
        /// Lead11 : Lead V6  	: LeadV6Raw
        /// </summary>
        public int[,] RawWaveData;

        /// <summary>
        /// RawData가 Baseline, ac Filter, LPF 필터를 적용한 데이터 2차원 배열
        /// </summary>
        public int[,] FilteredData;

        /// <summary>
        /// 수의용 분석 여부
        /// </summary>
        public bool IsVet;

        /// <summary>
        /// 맥박
        /// </summary>
        public int HeartRate { get; private set; }

        /// <summary>
        /// QRS 검출
        /// </summary>
        public bool QRSDetected { get; set; }

        /// <summary>
        /// HRV 분석에서 결과 확인됨.
        /// </summary>
        public bool HRVDetected { get; set; }

        /// <summary>
        /// 부정맥 결과
        /// </summary>
        public int Arrhythmia { get; private set; }

        /// <summary>
        /// 칼리브레이션
        /// </summary>
        public CmdCalibration Calibration { get; set; } = CmdCalibration.NONE;

        /// <summary>
        /// 칼리브레이션 계수
        /// </summary>
        public double CalFactor { get { return _calibrator.Factor; } }

        /// <summary>
        /// 칼리브레이터
        /// </summary>
        ECGCalibrator _calibrator = new ECGCalibrator(1000);

        /// <summary>
        /// BAL 측정부
        /// </summary>
        RTDiag _diagnosis = new RTDiag();

        /// <summary>
        /// BEV 측정부
        /// </summary>
        VetEcgDiagnosis _vetDiagnosis = new VetEcgDiagnosis();

        /// <summary>
        /// DSP500
        /// </summary>
        DSP500 _dsp500 = new DSP500();

        /// <summary>
        /// 부정맥의 이전 결과를 제거함
        /// </summary>
        public void ClearArrythmia()
        {
            Arrhythmia = 0;
        }

        /// <summary>
        /// HRV 측정 결과 초기화
        /// </summary>
        public void ClearHRV()
        {
            HRVDetected = false;
        }

        /// <summary>
        /// 진단 모듈을 초기화한다.
        /// </summary>
        public void InitializeDiagnosis(PetInfo pet)
        {
            if(string.IsNullOrEmpty(pet.PetId) == false)
            {
                _vetDiagnosis.Initialize(pet);
            }
        }

        /// <summary>
        /// 데이터를 처리한다.
        /// </summary>
        public void Process(Int32[] data, bool paceDetected)
        {
            // New arrays are made on each call, so references held by callers to the previous
            // block stay unchanged.
            RawWaveData = new int[ChannelsCount, SamplesCount];
            FilteredData = new int[ChannelsCount, SamplesCount];

            Expand(data); // 8채널 입력을 12채널로 확장한다.

            // Calibration scales raw data before filtering, so the filters and diagnosis see
            // calibrated values.
            Calibrate(); // 칼리브레이션

            Filtering(); // DSP500을 이용하여 필터를 적용한다.

            CalculateHeartRate(); // 실시간으로 연산되는 심박수 계산

            DiagnosisRealtime(paceDetected); // 진단
        }

        /// <summary>
        /// 12ch 유도파 확장
        /// </summary>
        /// <param name="data">8ch 유도파</param>
        private void Expand(Int32[] data)
        {
            for (int i = 0; i < SamplesCount; i++)
            {
                RawWaveData[0, i] = data[8 * i + 0]; // Lead I
                RawWaveData[1, i] = data[8 * i + 1]; // Lead II
                for (int j = 2; j < LeadCount; j++)
                {
                    RawWaveData[j + 4, i] = data[8 * i + j]; // Lead V1 ~ V6
                }

                RawWaveData[2, i] = RawWaveData[1, i] - RawWaveData[0, i]; // Lead III
                // Integer division truncates toward zero. I = 3 and II = 4 give aVR = -3.
                RawWaveData[3, i] = (RawWaveData[0, i] + RawWaveData[1, i]) / (-2); // VR
                RawWaveData[4, i] = (RawWaveData[0, i] - RawWaveData[2, i]) / 2; // VL
                RawWaveData[5, i] = (RawWaveData[1, i] + RawWaveData[2, i]) / 2; // VF
            }
        }

        /// <summary>
        /// 칼리브레이션
        /// </summary>
        void Calibrate()
        {
            if (Calibration == CmdCalibration.START) // 칼리브레이션 시작
            {
                int[] leadII = SliceRow(RawWaveData, 1).ToArray();
                _calibrator.Run(leadII); 
            }
            else if (Calibration == CmdCalibration.STOP) // 칼리브레이션 종료
            {
                // Stop saves the factor, and Init then reloads that saved value, so the new factor
                // stays in effect.
                _calibrator.Stop();
                Calibration = CmdCalibration.NONE;
                _calibrator.Init(1000);
            }

            // A factor of 0 means no calibration and also avoids dividing by zero.
            if(_calibrator.Factor != 0)
            {
                for (int ch = 0; ch < ChannelsCount; ch++)
                {
                    for (int i = 0; i < SamplesCount; i++)
                    {
                        RawWaveData[ch, i] = (int)(RawWaveData[ch, i] / _calibrator.Factor);
                    }
                }
            }
        }

        /// <summary>
        /// 필터링
        /// </summary>
        void Filtering()
        {
            FilterSettings settings = new FilterSettings()
            {
                BaseFilter = (DspBaseFilterEnum)Properties.Settings.Default.filterBase,
                ACFilter = (DspACFilterEnum)Properties.Settings.Default.filterAC,
                LPFilter = (DspLowPassFilterEnum)Properties.Settings.Default.filterLPF,
                MuscleFilter = (Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.ON_Muscle ? true : false)
            };

            // DSP500 filters one sample of all 12 channels per call, in time order.
            for (int i = 0; i < SamplesCount; i++) // 샘플 단위로 한번에 필터링 수행
            {
                int[] channels = new int[ChannelsCount];
                for (int ch = 0; ch < ChannelsCount; ch++)
                {
                    channels[ch] = RawWaveData[ch, i];
                }

                _dsp500.MultiChannel(channels, settings);

                for (int ch = 0; ch < ChannelsCount; ch++)
                {
                    FilteredData[ch, i] = channels[ch];
                }
            }
        }

        /// <summary>
        /// 실시간 맥박수 계산
        /// 맥박수 계산을 그대로 유지
        /// </summary>
        void CalculateHeartRate()
        {
            for (int i = 0; i < SamplesCount; i++)
            {
                CalcHR.Calculate(FilteredData[0, i], FilteredData[1, i]);
            }

            HeartRate = CalcHR.HR;

            // QRSDetected is latched. Once true it stays true until a caller resets it.
            if (!QRSDetected)
            {
                QRSDetected = CalcHR.GetQRSDetected(); // QRS가 검출된 적이 없는 경우에만 검출여부 확인
            }
        }

        /// <summary>
        /// 실시간 에러 분석을 수행함.
        /// </summary>
        void DiagnosisRealtime(bool paceDetected)
        {
            // With real-time analysis off, any earlier arrhythmia result is cleared.
            if(Properties.Settings.Default.analysisRealTime == 0)
            {
                Arrhythmia = 0;
                return; // 실시간 분석을 하지 않음
            }

            if (IsVet == true) // BEV는 별도 분석부가 필요함
            {
                DiagnosisRealtimeBEV();
            }
            else
            {
                DiagnosisRealtimeBAL(paceDetected);
            }
        }

        /// <summary>
        /// 실시간 에러 분석을 수행함.(BAL)
        /// </summary>
        unsafe void DiagnosisRealtimeBAL(bool paceDetected)
        {
            int diagnosed;
            // The array is row-major, so the chosen lead's 5 samples are contiguous from this
            // address.
            fixed (Int32* data = &FilteredData[Properties.Settings.Default.longtermLead, 0])
            {
                _diagnosis.process(data, SamplesCount, false, paceDetected);
            }
            diagnosed = _diagnosis.getArrhythmia();

            // -1 means no new result, so the previous arrhythmia result is kept.
            if (diagnosed != -1)
            {
                Arrhythmia = diagnosed;
            }
        }

        /// <summary>
        /// 실시간 에러 분석을 수행함.(BEV)
        /// </summary>
        void DiagnosisRealtimeBEV()
        {
            int[] data = new int[SamplesCount];
            for (int i = 0; i < SamplesCount; i++)
            {
                data[i] = FilteredData[Properties.Settings.Default.longtermLead, i];
            }
            _vetDiagnosis.RealtimeDiagnose(data);
            Arrhythmia = (int)_vetDiagnosis.GetArrhythmia();
        }

        /// <summary>
        /// 2차원 배열에서 row 행을 슬라이스
        /// </summary>
        /// <param name="array">배열</param>
        /// <param name="row">행 위치</param>
        /// <returns>열 배열</returns>
        IEnumerable<int> SliceRow(int[,] array, int row)
        {
            for (int i = array.GetLowerBound(1); i <= array.GetUpperBound(1); i++)
            {
                yield return array[row, i];
            }
        }
    }
}
