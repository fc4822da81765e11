/*
 * Wraps a native ECG diagnosis engine, reached through BEV_NativeMethods, around one unmanaged
 * context pointer that the constructor opens and Dispose closes. Initialize copies the native
 * context into a managed BEVContext, writes patient and filter settings into its config, writes it
 * back and then calls the native initializer. Samples are shifted left by 8 bits before they reach
 * the native side, either as one whole buffer (Diagnose) or one sample per call
 * (RealtimeDiagnose). The Get methods read the whole context again and copy the single-channel
 * result, with its per-beat arrays and fixed-width text slots, into file-format objects.
 */
using CommonLibs;
using Database;
using System;
using System.Runtime.InteropServices;

namespace ECG
{
    public class VetEcgDiagnosis : IDisposable
    {
        /// <summary>
        /// Marshalled by position inside BEVContext, so the order and width of these shorts set the
        /// native offsets of every field after them. Initialize writes all ten fields before
        /// bev_initialize runs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct BEVConfig
        {
            public short species;         /**< @brief Patient type 참조 */
            public short breeds;         /**< @brief Patient type 참조 */
            public short body_size;          /**< @brief Patient type 참조 */
            public short trace1_select;         /**< @brief Trace 1 Type 참조 */
            public short baseline_filter;           /**< @brief Baseline Wander Filter 참조 */
            public short ac_filter;            /**< @brief Band Filter 참조 */
            public short lowpass_filter;    /**< @brief low pass Filter 참조 */
            public short st_template_channel; /**< @brief ST template 획득 채널 참조 */
            public short iso_measure_time; /**< @brief ISO 측정 시간[초] */
            public short st_measure_time;     /**< @brief ST  측정 시간[초] */
        }

        /// <summary>
        /// Sits between config and diagConfig's successors in BEVContext. This class never writes
        /// it; each Get method just carries its bytes along in the context copy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct BEVDiagConfig
        {
            public short request_id;             /**< @brief 요청 ID */
            public short command;                /**< @brief Diagnosis Command 참조*/
            public short level_diag;             /**< @brief 부정맥 진단 레벨 */
            public short level_st;               /**< @brief ST 분석 레벨 */
            public short QTc_formula;            /**< @brief QTc 공식 1~5 */
        }

        public const int ECG_CH = 12;
        public const int ECG_TIME = 10;
        public const int MAX_HR = 400;
        /// <summary>
        /// Length of every per-beat array in BEVDiagResult1Ch. GetECGDiagnosis keeps only the first
        /// cntBeat (or cntVE) entries of these arrays.
        /// </summary>
        public const int NUM_MAX_BEAT = 12000;
        public const int NUM_MAX_DIAG = 20;
        /// <summary>
        /// Width of one text slot. Each multi-slot text block is NUM_MAX_DIAG × LEN_MAX_DIAG = 20 ×
        /// 1000 = 20000 chars, and slot i starts at i × 1000.
        /// </summary>
        public const int LEN_MAX_DIAG = 1000;

        /// <summary>
        /// Status values of the native engine, with 0 as success. The wrappers in this class do not
        /// read any return code except the one from bev_get_diagnosis.
        /// </summary>
        public enum BEVResultCode
        {
            BEV_ERR_SUCCESS = 0,
            BEV_ERR_NOMEM = 1,
            BEV_ERR_INVAL = 2
        }

        /// <summary>
        /// Its size and field order fix where handle and callback fall in BEVContext, because the
        /// whole context is marshalled as one sequential block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct BEVDiagResultReference
        {
            // QRS up slope -> -40 ~ -50 uV/s --> 12-bit 로 변환 : (-40 X 2.5 / 1000) X 256 sample / s --> 256 uV 당 1, 256/2.5 ==> -40/102.4
            // QRS down slope -> 40 ~ 50 uV/s --> 12-bit 로 변환 : (40 X 2.5 / 1000) X 256 sample / s --> 256 uV 당 1, 256/2.5  ==> 50/102.4
            // HR > 180 & HR energy T_start_end 50ms
            // max up slope < up slope 60; (ref. a << 8) | data[i];
            // max dn slope > dn slope -60; (ref. a >> 8) | data[i];
            // HR(t-1) + 40 < HR(t) < HR(t-1) + 150
            // HR(t-1) - 150 < HR(t) < HR(t-1) - 40
            // Sm1=[abs(QRS_on) + abs(QRS_off)] / Tq : slope from R to T end
            // Sm2=[abs(QRS_max_diff) + abs(QRS_min_diff)] / Tq : slope within QRS

            // 12bit ADC -> 256 sample/s --> 256uV/1 (2 mv/1)
            public short ref_minHR;//19
            public short ref_maxHR;//20
            public short ref_intRR;//30
            public short ref_durQRS;//50
            public short ref_ampR;//29
            public short ref_ampSTj;//25
            public short ref_durP;//5
            public short ref_ampP;//25
            public short ref_intPR;//20
            public short ref_intQT;//40
            public short ref_intQTc;// 60
        }
        public enum BEVPatientSpeciesType
        {
            BEV_SPECIES_OTHERS = 1, /**< @brief 기타 */
            BEV_SPECIES_DOG = 2, /**< @brief 강아지 */
            BEV_SPECIES_CAT = 3, /**< @brief 고양이 */
            BEV_SPECIES_HORSE = 4, /**< @brief 말 */
        }

        public enum BEVPatientBodysizeType
        {
            BEV_BODYSIZE_SMALL = 1, /**< @brief 소형 (5kg 미만) */
            BEV_BODYSIZE_MEDIUM = 2, /**< @brief 중형 (5 ~ 20kg) */
            BEV_BODYSIZE_LARGE = 3, /**< @brief 대형 (20kg 초과) */
            BEV_BODYSIZE_EXTRA_LARGE = 4, /**< @brief 초대형 */
        }

        /// <summary>
        /// Tags passed to bev_get_diagnosis to choose which value comes back. GetArrhythmia asks
        /// for BEV_DIAG_ARRHYTHMIA_CONDITION (2).
        /// </summary>
        public enum BEVDiagTag
        {
            BEV_DIAG_HEART_RATE = 1,			/**< @brief 부정맥 검사에서 사용하는 Heart Rate 참조 .> */
            BEV_DIAG_ARRHYTHMIA_CONDITION = 2,	/**< @brief 부정맥 동작상태 참조 */
            BEV_DIAG_RESP_RATE = 3,			/**< @brief PERI로 부터 받은 Resp 정보 참조 */
            BEV_DIAG_TIME_FROM_LAST_INSPIRATION = 4,	/**< @brief Time from last inspiration (PERI로 부터 받은 Resp 정보, 흡기와 다음 흡기 사이 빈 공간의 Apnea 시간) */
            BEV_DIAG_PVC_COUNT = 5,					/**< @brief PVC Count (진단결과) */
            BEV_DIAG_ST_EVEVATION = 6,				/**< @brief ST Elevation (부정맥 검사에서 사용하는 12-Lead ST 분석결과) */
            BEV_DIAG_DEBUG_INSTANT_HR = 7,			/**< @brief Instant HR (부정맥 동작상태 알고리즘이 사용하는 Heart Rate) */
        }

        public enum BEVConfigTag
        {
            BEV_CFG_PATIENT_TYPE = 1,			/**< @brief 환자 Type [BEVPatientType] */
            BEV_CFG_TRACE1_SELECT = 2,			/**< @brief Trace 1 Type [BEVTrace1Select]*/
            BEV_CFG_BASELINE_FILTER = 3,		/**< @brief Baseline Wander Filter [BEVBaselineFilter] */
            BEV_CFG_AC_FILTER = 4,				/**< @brief Band Filter [BEVACFilter] */
            BEV_CFG_LOWPASS_FILTER = 5,		/**< @brief low pass Filter [BEVLowpassFilter] */
            BEV_CFG_ST_TEMPLATE_CHANNEL = 6,	/**< @brief ST template 획득 채널 [BEVSTChannel]*/
            BEV_CFG_ISO_MEASURE_TIME = 7,		/**< @brief ISO 측정 시간[초] */
            BEV_CFG_ST_MEASURE_TIME = 8,		/**< @brief ST  측정 시간[초] */
            BEV_CFG_REQUEST_ID = 9,			/**< @brief 요청 ID */
            BEV_CFG_COMMAND = 10,				/**< @brief Diagnosis Command [BEVDiagCommand]*/
            BEV_CFG_LEVEL_DIAG = 11,			/**< @brief 부정맥 진단 레벨 */
            BEV_CFG_LEVEL_ST = 12,			/**< @brief ST 분석 레벨 */
            BEV_CFG_QTC_FORMULA = 13,			/**< @brief QTc 공식 1~5 */
            BEV_CFG_SPECIES = 14,				/**< @brief Patient Species Type [BEVPatientSpeciesType] */
            BEV_CFG_BREEDS = 15,				/**< @brief Patient Breeds Type [BEVPatientBreedsType] */
            BEV_CFG_BODY_SIZE = 16,			/**< @brief Patient Body Size Type [BEVPatientBodysizeType]*/
        }

        /// <summary>
        /// Inline result block. Its arrays are ByValArray, so each Marshal.PtrToStructure of the
        /// context copies all of them. The integer arrays alone take 48000 + 12 × 24000 + 5 × 48000
        /// = 576000 bytes, and this happens on every Get call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct BEVDiagResult1Ch
        {
            public short avgHR;
            public short minHR;
            public short maxHR;
            public short cntBeat;
            public short cntVE;
            /// <summary>
            /// Holds one int per ventricular-event entry. Only the first cntVE entries are copied
            /// out by GetECGDiagnosis.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public int[] VE;

            public short cntPperBeat;
            public short cntP;
            public short cntT;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] HR;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] intRR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] durQRS;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] ampR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] ampSTj;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] ampST60;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] ampST80;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] durP;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] ampP;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] intPR;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] intQT;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public short[] intQTc;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public Int32[] Pon;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public Int32[] Poff;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public Int32[] Qon;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public Int32[] Qoff;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_BEAT)]
            public Int32[] Toff;

            /// <summary>
            /// Number of valid slots in diag_name_code and in the three 20-slot text blocks.
            /// GetECGDiagnosis uses it to bound its loops. A value above NUM_MAX_DIAG would make
            /// those loops index past the 20-entry arrays and throw.
            /// </summary>
            public short num_diag;                                //! 진단결과 갯수

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_DIAG)]
            public short[] diag_name_code;        //! 진단 코드

            /// <summary>
            /// Twenty fixed 1000-char slots laid end to end, each padded with NULs.
            /// MakeCopyStringArray and ConvertString split the block at multiples of LEN_MAX_DIAG.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_DIAG * LEN_MAX_DIAG)]
            public char[] diag_name;        //! 진단 결과
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_DIAG * LEN_MAX_DIAG)]
            public char[] diag_analysis;        //! 진단 결과 해석
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_MAX_DIAG * LEN_MAX_DIAG)]
            public char[] diag_additional_study;        //! 진단 결과 추가 검사

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LEN_MAX_DIAG)]
            public char[] diag_VE_comment;      //! 진단 결과 prior VE
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LEN_MAX_DIAG)]
            public char[] diag_VE_additional_study;     //! 진단 결과 prior VE의 추가 검사

            public short overall_severity;      // 위험도 레벨 1 ~ 4
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LEN_MAX_DIAG)]
            public char[] severity_statement;   // 위험도 분석
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LEN_MAX_DIAG)]
            public char[] severity_comment;     // 위험도 추가 검사

            /// <summary>
            /// Fixed 8-char field. Readers trim trailing NULs to get the version text.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] version;          // algorithm version
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] qtc_formula;
        }

        /// <summary>
        /// Managed mirror of the native context at _context. Every read and write moves the whole
        /// struct, so its field order must match the native layout exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct BEVContext
        {
            // config는 최초에 값이 Set 되며 Diagnosis를 시작전에 config를 변경후 configChange() 메소드를 호출 해야 한다.
            public BEVConfig config;
            // diagConfig는 call back 함수 호출 바로 전에 설정된다.
            public BEVDiagConfig diagConfig;

            public BEVDiagResult1Ch diagResult1Ch;
            
            public BEVDiagResultReference diagResultReference;

            /// <summary>
            /// Carried through unchanged when Initialize writes the context back, because that
            /// method first reads the whole struct and changes only config.
            /// </summary>
            public IntPtr handle;
            public IntPtr callback;
        }

        /// <summary>
        /// Filled by bev_open in the constructor and reset to zero by Dispose. Every other method
        /// passes it to native code without checking it.
        /// </summary>
        private IntPtr _context = IntPtr.Zero;

        /// <summary>
        /// Set only at the end of Initialize. RealtimeDiagnose and GetArrhythmia return early while
        /// it is false; Diagnose and the Get methods do not check it.
        /// </summary>
        private bool _inited = false;
        public VetEcgDiagnosis()
        {
            BEV_NativeMethods.bev_open(out _context);
        }

        public void Initialize(PetInfo pet)
        {
            // Reads the current context first, so the fields this method does not set (diagConfig,
            // results, reference, handle, callback) are written back as they were.
            var c = (BEVContext)Marshal.PtrToStructure(_context, typeof(BEVContext));

            c.config.species = (short)pet.Species;
            c.config.breeds = (short)pet.Breeds;
            c.config.body_size = (short)pet.BodyType;
            c.config.trace1_select = 1;
            c.config.baseline_filter = 0;
            c.config.ac_filter = 0;
            c.config.lowpass_filter = 0;
            c.config.st_template_channel = 1;
            // Measure times are in seconds, as the BEVConfig comments state: 90 s for ISO and 60 s
            // for ST.
            c.config.iso_measure_time = 90;
            c.config.st_measure_time = 60;

            // With fDeleteOld false, the existing native block is overwritten without first being
            // freed. The struct holds only inline arrays and raw pointers.
            Marshal.StructureToPtr(c, _context, false);

            // Must come after StructureToPtr so the native initializer sees the new config.
            BEV_NativeMethods.bev_initialize(_context);

            // Set after bev_initialize, so the guarded methods stay inert if either native call
            // throws.
            _inited = true;
        }

        public void Diagnose(int[] data)
        {
            // Multiplies each sample by 256; for example, 100 becomes 25600. Inputs beyond the
            // signed 24-bit range wrap: 8388608 shifted by 8 becomes int.MinValue.
            var data16 = Array.ConvertAll(data, d => d<<8);
            // Unmanaged buffer of 4 bytes per sample, freed right after the native call returns.
            var ptr = Marshal.AllocHGlobal(data16.Length * sizeof(int));
            Marshal.Copy(data16, 0, ptr, data16.Length);
            // The last argument is the sample count, not a byte count.
            BEV_NativeMethods.bev_ecg_diagnosis_1ch(_context, ptr, data16.Length);

            Marshal.FreeHGlobal(ptr);
        }

        public void RealtimeDiagnose(int[] data)
        {
            // Samples that arrive before Initialize are dropped without notice.
            if (!_inited)
            {
                return;
            }
            for (var i = 0; i < data.Length; i++)
            {
                // Each sample goes through the same 8-bit shift as in Diagnose. The remaining four
                // arguments are always zero here.
                BEV_NativeMethods.bev_ecg_process(_context, data[i] << 8, 0, 0, 0, 0);
            }
        }

        public (FileFormat.ECGDiagnosis, FileFormat.BEVResult1ch) GetECGDiagnosis()
        {
            // Takes a snapshot of the context; results the native side produces after this call
            // are not seen.
            var c = (BEVContext)Marshal.PtrToStructure(_context, typeof(BEVContext));

            var eCGDiagnosis = new FileFormat.ECGDiagnosis
            {
                HeartRate = c.diagResult1Ch.avgHR,
                VECount = c.diagResult1Ch.cntVE,
                Num = c.diagResult1Ch.num_diag
            };

            // num_diag sizes the array of codes. A count of 0 gives an empty array and a count of
            // 3 copies codes 0 to 2.
            var diagCodes = new int[eCGDiagnosis.Num];
            for (int i = 0; i < eCGDiagnosis.Num; i++)
            {
                diagCodes[i] = c.diagResult1Ch.diag_name_code[i];
            }
            eCGDiagnosis.NameCode = diagCodes;
            // version is a fixed-width field, so trailing NUL padding is trimmed off.
            eCGDiagnosis.Ver = new string(c.diagResult1Ch.version).TrimEnd('\0');


            // Per-beat arrays are cut to cntBeat and VE to cntVE, and text blocks are split into
            // num_diag strings. diagLead comes from application settings, not from the engine.
            var result = new FileFormat.BEVResult1ch()
            {
                minHR = c.diagResult1Ch.minHR,
                maxHR = c.diagResult1Ch.maxHR,
                cntBeat = c.diagResult1Ch.cntBeat,
                VE = MakeCopyArray(c.diagResult1Ch.VE, c.diagResult1Ch.cntVE),
                cntPperBeat = c.diagResult1Ch.cntPperBeat,
                cntP = c.diagResult1Ch.cntP,
                cntT = c.diagResult1Ch.cntT,
                diagLead = (short)Properties.Settings.Default.longtermLead,
                HR = MakeCopyArray(c.diagResult1Ch.HR, c.diagResult1Ch.cntBeat),
                intRR = MakeCopyArray(c.diagResult1Ch.intRR, c.diagResult1Ch.cntBeat),
                durQRS = MakeCopyArray(c.diagResult1Ch.durQRS, c.diagResult1Ch.cntBeat),
                ampR = MakeCopyArray(c.diagResult1Ch.ampR, c.diagResult1Ch.cntBeat),
                ampSTj = MakeCopyArray(c.diagResult1Ch.ampSTj, c.diagResult1Ch.cntBeat),
                ampST60 = MakeCopyArray(c.diagResult1Ch.ampST60, c.diagResult1Ch.cntBeat),
                ampST80 = MakeCopyArray(c.diagResult1Ch.ampST80, c.diagResult1Ch.cntBeat),
                durP = MakeCopyArray(c.diagResult1Ch.durP, c.diagResult1Ch.cntBeat),
                ampP = MakeCopyArray(c.diagResult1Ch.ampP, c.diagResult1Ch.cntBeat),
                intPR = MakeCopyArray(c.diagResult1Ch.intPR, c.diagResult1Ch.cntBeat),
                intQT = MakeCopyArray(c.diagResult1Ch.intQT, c.diagResult1Ch.cntBeat),
                intQTc = MakeCopyArray(c.diagResult1Ch.intQTc, c.diagResult1Ch.cntBeat),
                Pon = MakeCopyArray(c.diagResult1Ch.Pon, c.diagResult1Ch.cntBeat),
                Poff = MakeCopyArray(c.diagResult1Ch.Poff, c.diagResult1Ch.cntBeat),
                Qon = MakeCopyArray(c.diagResult1Ch.Qon, c.diagResult1Ch.cntBeat),
                Qoff = MakeCopyArray(c.diagResult1Ch.Qoff, c.diagResult1Ch.cntBeat),
                Toff = MakeCopyArray(c.diagResult1Ch.Toff, c.diagResult1Ch.cntBeat),
                DiagName = MakeCopyStringArray(c.diagResult1Ch.diag_name, c.diagResult1Ch.num_diag),
                DiagAnalysis = MakeCopyStringArray(c.diagResult1Ch.diag_analysis, c.diagResult1Ch.num_diag),
                DiagAdditionalStudy = MakeCopyStringArray(c.diagResult1Ch.diag_additional_study, c.diagResult1Ch.num_diag),
                DiagVEComment = new string(c.diagResult1Ch.diag_VE_comment).TrimEnd('\0'),
                DiagVEAdditionalStudy = new string(c.diagResult1Ch.diag_VE_additional_study).TrimEnd('\0'),
                OverallSeverity = c.diagResult1Ch.overall_severity,
                SeverityStatement = new string(c.diagResult1Ch.severity_statement).TrimEnd('\0'),
                SeverityComment = new string(c.diagResult1Ch.severity_comment).TrimEnd('\0'),
                QTcFormula = new string(c.diagResult1Ch.qtc_formula).TrimEnd('\0'),
            };

            return (eCGDiagnosis, result);
        }

        public FileFormat.HRVParameter GetHRVParameter(bool isDiag)
        {
            var hrvParameter = new FileFormat.HRVParameter();

            if (isDiag)
            {
                Marshal.PtrToStructure<BEVContext>(_context);
            }

            return hrvParameter;
        }

        /// <summary>
        /// Unlike GetECGDiagnosis, this passes every per-beat array at its full NUM_MAX_BEAT length
        /// without trimming, and splits all 20 text slots through ConvertString no matter what
        /// num_diag says.
        /// </summary>
        public FileFormat.BEVDiagResultFile GetBEVDiagResultFile()
        {
            var c = (BEVContext)Marshal.PtrToStructure(_context, typeof(BEVContext));

            var bevDiagResultFile = new FileFormat.BEVDiagResultFile
            {
                AvgHR = c.diagResult1Ch.avgHR,
                MinHR = c.diagResult1Ch.minHR,
                MaxHR = c.diagResult1Ch.maxHR,
                CntBeat = c.diagResult1Ch.cntBeat,
                CntVE = c.diagResult1Ch.cntVE,
                VE = c.diagResult1Ch.VE,
                CntPperBeat = c.diagResult1Ch.cntPperBeat,
                CntP = c.diagResult1Ch.cntP,
                CntT = c.diagResult1Ch.cntT,
                HR = c.diagResult1Ch.HR,
                IntRR = c.diagResult1Ch.intRR,
                DurQRS = c.diagResult1Ch.durQRS,
                AmpR = c.diagResult1Ch.ampR,
                AmpSTj = c.diagResult1Ch.ampSTj,
                AmpST60 = c.diagResult1Ch.ampST60,
                AmpST80 = c.diagResult1Ch.ampST80,
                DurP = c.diagResult1Ch.durP,
                AmpP = c.diagResult1Ch.ampP,
                IntPR = c.diagResult1Ch.intPR,
                IntQT = c.diagResult1Ch.intQT,
                IntQTc = c.diagResult1Ch.intQTc,
                Pon = c.diagResult1Ch.Pon,
                Poff = c.diagResult1Ch.Poff,
                Qon = c.diagResult1Ch.Qon,
                Qoff = c.diagResult1Ch.Qoff,
                Toff = c.diagResult1Ch.Toff,
                NumDiag = c.diagResult1Ch.num_diag,
                DiagNameCode = c.diagResult1Ch.diag_name_code,

                DiagName = ConvertString(c.diagResult1Ch.diag_name),
                DiagAnalysis = ConvertString(c.diagResult1Ch.diag_analysis),
                DiagAdditionalStudy = ConvertString(c.diagResult1Ch.diag_additional_study),
                DiagVEComment = new string(c.diagResult1Ch.diag_VE_comment).TrimEnd('\0'),
                DiagVEAdditionalStudy = new string(c.diagResult1Ch.diag_VE_additional_study).TrimEnd('\0'),
                OverallSeverity = c.diagResult1Ch.overall_severity,
                OverallSeverityStatement = new string(c.diagResult1Ch.severity_statement).TrimEnd('\0'),
                OverallSeverityComment = new string(c.diagResult1Ch.severity_comment).TrimEnd('\0'),
                Version = new string(c.diagResult1Ch.version).TrimEnd('\0'),
                QTcFormula = new string(c.diagResult1Ch.qtc_formula).TrimEnd('\0'),
            };

            return bevDiagResultFile;
        }

        /// <summary>
        /// Cuts a flat array into rows arrays of cols items each. With rows 2 and cols 3, row 0
        /// takes items 0–2 and row 1 takes items 3–5. array must hold at least rows × cols items,
        /// or Array.Copy throws.
        /// </summary>
        static short[][] ConvertTo2DArray(short[] array, int rows, int cols)
        {
            var result = new short[rows][];
            for (int i = 0; i < rows; i++)
            {
                result[i] = new short[cols];
                Array.Copy(array, i * cols, result[i], 0, cols);
            }
            return result;
        }

        /// <summary>
        /// Returns the first cnt items as a new array. A cnt of 0 gives an empty array; a cnt above
        /// src.Length makes Array.Copy throw; a negative cnt fails when the array is allocated.
        /// </summary>
        static T[] MakeCopyArray<T>(T[] src, int cnt)
        {
            var dest = new T[cnt];

            Array.Copy(src, dest, cnt);
            return dest;
        }

        /// <summary>
        /// Builds cnt strings, and slot i covers chars i × 1000 to i × 1000 + 999; for example,
        /// slot 2 covers 2000–2999. Only trailing NULs are trimmed, so any text after an inner NUL
        /// stays in the string. A cnt above 20 runs past the 20000-char block and throws.
        /// </summary>
        static string[] MakeCopyStringArray(char[] src, int cnt)
        {
            var dest = new string[cnt];

            for (int i = 0; i < cnt; i++)
            {
                dest[i] = new string(src, i * LEN_MAX_DIAG, LEN_MAX_DIAG).TrimEnd('\0');
            }

            return dest;
        }

        /// <summary>
        /// Always returns NUM_MAX_DIAG strings. Empty slots become empty strings because their
        /// padding is all NULs.
        /// </summary>
        static string[] ConvertString(char[] diagName)
        {
            var converted = new string[NUM_MAX_DIAG];
            // ASCII 코드표에서 0에 해당하는 "널"은 C(C++)에서 문자열의 끝을 의미합니다.
            for (int i = 0; i < NUM_MAX_DIAG; i++)
            {
                converted[i] = new string(diagName, i * LEN_MAX_DIAG, LEN_MAX_DIAG).TrimEnd('\0');
            }
            return converted;
        }

        /// <summary>
        /// Before Initialize this returns the value -1 cast to the enum. After that, it casts
        /// whatever the native engine reports for the arrhythmia tag.
        /// </summary>
        public ArrhythmiaEnumVet GetArrhythmia()
        {
            if(!_inited)
            {
                return (ArrhythmiaEnumVet)(-1);
            }
            var type = (int)BEVDiagTag.BEV_DIAG_ARRHYTHMIA_CONDITION;
            return (ArrhythmiaEnumVet)BEV_NativeMethods.bev_get_diagnosis(_context, type);
        }

        /// <summary>
        /// Clearing _context makes a second Dispose do nothing, since bev_close is then skipped.
        /// </summary>
        public void Dispose()
        {
            if (_context != IntPtr.Zero)
            {
                BEV_NativeMethods.bev_close(_context);
                _context = IntPtr.Zero;
            }
        }
    }
}
