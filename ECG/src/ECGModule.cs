/*
 * A static hub that owns the acquisitor, dispatcher, stores and outside sessions and wires them
 * into one pipeline. Load runs once until Unload. It empties the stores, sets vet mode, and
 * subscribes the dispatcher's output to the stores and the acquisitor's output to the dispatcher.
 * It then starts the monitors and sessions, and finally the acquisition timer. Unload undoes the
 * subscriptions, stops everything and disposes the stores, while the remaining members read
 * application settings for the dispatcher and other callers.
 */
using FASTER.core;

using System;
using System.Threading.Tasks;

using CommonLibs;

using System.Data.SqlTypes;

using BALLib;

namespace ECG
{
    public class ECGModule
    {
        public static Database.User User { get; set; } // 이 아이를 감시하는 현재 사용자

        public static ZALRINIXModuleDetector Detector { get; private set; } = new ZALRINIXModuleDetector();

        /// <summary>
        /// Guards Load against a second run until Unload clears it.
        /// </summary>
        static bool _inited = false;

        static bool _isVet = false;

        private static readonly ECGAcquisitor _acquisitor = new ECGAcquisitor();

        public static ECGDispatcher Dispatcher { get; private set; } = new ECGDispatcher();

        public static ECGRecorder Recorder { get; private set; } = new ECGRecorder();

        public static ECGDisclosureStore DStore { get; private set; } = ECGDisclosureStore.GetInstance();

        public static ECGEventStore EStore { get; private set; } = ECGEventStore.GetInstance();

        public static Database.SecureSQLite3Interface DB { get; private set; } = Database.SecureSQLite3Interface.GetInstance();

        public static GDT.GdtSession GDTSession { get; private set; } = GDT.GdtSession.GetInstance();

        public static CYSAVEX.OCXWorklistReciever OCXSession { get; private set; } = CYSAVEX.OCXWorklistReciever.GetInstance();

        public static PeripheralsMonitor PeripheralsMonitor { get; private set; } = PeripheralsMonitor.GetInstance();

        public static Database.PatientInfo Patient { get; set; } = new Database.PatientInfo();

        public static Database.PetInfo Pet { get; set; } = new Database.PetInfo();

        public static void Load(bool isVet = false)
        {
            if (_inited == false)
            {
                _inited = true;

                _isVet = isVet;

                // Clearing the saved port makes IsUsual false until a port is chosen again, unless
                // demo mode is on.
                ClearSelection();

                // The stores are opened afresh, so a Load after Unload finds them usable again.
                DStore.Reset();

                EStore.Reset();

                // Must come after Reset, since closing the event store sets its vet mode back to
                // false.
                EStore.SetVetMode(isVet);

                Dispatcher.SetVetAlgorithm(isVet);

                // Subscriptions are added once per Load and removed in Unload. A second Load
                // without Unload is stopped by _inited, so handlers are never attached twice.
                Dispatcher.DispatchDisclosureData += DStore.Write;

                Dispatcher.DispatchArrhythmia += EStore.Write;

                _acquisitor.DispatchData += Dispatcher.AcquireRawData;

                _acquisitor.DispatchStatus += Dispatcher.AcquireStatus;

                _acquisitor.DispatchStartEvent += Dispatcher.AcquireStartEvent;

                PeripheralsMonitor.Start();

                // Started without awaiting, and it opens a session only when the GDT file server
                // is selected.
                GdtSessionOpen(Properties.Settings.Default.gdtDate);

                OCXWorklistSessionOpen();

                Detector.Start();

                // The timer starts last, so data flows only after every handler is attached.
                _acquisitor.StartTimer();
            }
        }

        public static void Unload()
        {
            // Handlers are detached before the stores are disposed, so the dispatcher stops
            // feeding them first.
            Dispatcher.DispatchArrhythmia -= EStore.Write;

            Dispatcher.DispatchDisclosureData -= DStore.Write;

            _acquisitor.DispatchData -= Dispatcher.AcquireRawData;

            _acquisitor.DispatchStatus -= Dispatcher.AcquireStatus;

            _acquisitor.DispatchStartEvent -= Dispatcher.AcquireStartEvent;

            PeripheralsMonitor.Stop();

            OCXWorklistSessionClose();

            GdtSessionClose();

            _acquisitor.StopTimer();

            Detector.Stop();

            EStore.Dispose();

            DStore.Dispose();

            DB.Close();

            _inited = false;
        }

        /// <summary>
        /// The dispatcher uses this result as the validity flag of each wave it sends.
        /// </summary>
        public static bool IsUsual()
        {
            // Demo Mode에서는 검출 여부에 무관하게 Usual
            if (Properties.Settings.Default.displayDemo) return true;

            // COM 포트 선택에 따라 검출상태 Event 발생
            if (Properties.Settings.Default.selectedPort.Length > 0) return true;

            return false;
        }

        public static void ClearSelection()
        {
            Properties.Settings.Default.selectedPort = "";
            Properties.Settings.Default.Save();
        }

        // 설정된 분석수준
        public static (ushort, ushort) GetAnalysisSettings()
        {
            // Both settings values are cast straight to ushort.
            return ((ushort)Properties.Settings.Default.analysisLevel, (ushort)Properties.Settings.Default.analysisSTAnalysis);
        }

        // 설정된 Filter 정보
        public static FilterSettings GetFilterSettings()
        {
            // MuscleFilter is true only when the setting equals ON_Muscle.
            return new FilterSettings
            {
                BaseFilter = (DspBaseFilterEnum)Properties.Settings.Default.filterBase,
                ACFilter = (DspACFilterEnum)Properties.Settings.Default.filterAC,
                LPFilter = (DspLowPassFilterEnum)Properties.Settings.Default.filterLPF,
                MuscleFilter = (Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.ON_Muscle) ? true : false
            };
        }

        public static int GetLongtermLead()
        {
            return Properties.Settings.Default.longtermLead;
        }

        public static async Task GdtSessionOpen(int dateformat)
        {
            if (Properties.Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
            {
                // AutoMode is on when the work type is 0. The stored password is decrypted just
                // before Open, and CycleTime is fixed at 3000.
                GDTSession.AutoMode = Properties.Settings.Default.gdtWorkType == 0 ? true : false;
                GDTSession.RemoteId = Properties.Settings.Default.gdtEMRShort;
                GDTSession.DeviceId = Properties.Settings.Default.gdtDeviceShort;
                GDTSession.SharedFolder = Properties.Settings.Default.gdtPath;
                GDTSession.DateFormat = (DateFormatEnum)dateformat;
                GDTSession.CycleTime = 3000;

                string userId = Properties.Settings.Default.gdtID;
                string password = FileFormat.AES256.Instance.DecryptText(Properties.Settings.Default.gdtPassword);

                await GDTSession.Open(userId, password);
            }
        }

        public static async Task<bool> GdtSessionFetchRecord()
        {
            // Returns false unless the GDT server is selected and the work type is 1.
            if (Properties.Settings.Default.fileServer != (int)FileformatType.GDT_SERVER) return false;

            if (Properties.Settings.Default.gdtWorkType == 1)
            {
                return await GDTSession.GetRecord();
            }

            return false;
        }

        public static void GdtSessionClose()
        {
            GDTSession.Close();
        }

        public static void OCXWorklistSessionOpen()
        {
            // Started only for the EMR/HIS file server with bwcUse set. OCXWorklistSessionClose
            // stops it either way.
            if (Properties.Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
            {
                if (Properties.Settings.Default.bwcUse)
                {
                    OCXSession.Start(Properties.Settings.Default.bwcIP);
                }
            }
        }

        public static void OCXWorklistSessionClose()
        {
            OCXSession.Stop();
        }

        public static string GetP1Version()
        {
            int major = _acquisitor.MajorVersion;
            int minor = _acquisitor.MinorVersion;

            // Formatted as major.minor from the two acquisitor values, for example 2.5.
            return major.ToString() + "." + minor.ToString();
        }
    }
}
