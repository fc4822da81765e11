/*
 * Mirrors the application's settings store in a tree of plain objects, grouped by area: ECG, file,
 * system, service, print, PACS, GDT, web server, EMR and an external server connection. Each leaf
 * class has a Save that reads its mapped Settings.Default values into its properties, and a Load
 * that writes those properties back. Each group class creates its children in its constructor and
 * forwards Save and Load to them in a fixed order. ConfigurationFile is the root: its Save fills
 * the whole tree from the current settings, and its Load pushes the whole tree back and then
 * persists the store.
 */
using ECG.Properties;
using System;

namespace ECG.FileFormat
{
    /// <summary>
    /// Configuration의 전체 구성
    /// </summary>
    public class JECGSettings
    {
        /// <summary> ECG 설정(AUTOKey, Record, Display, Filter, Analysis) </summary>
        public JAutoKeySettings AUTOKey { get; set; }
        /// <summary>
        /// Each group property is filled by the constructor, so Save and Load can call into it
        /// without a null check. Assigning null through a setter makes the next Save or Load throw
        /// NullReferenceException.
        /// </summary>
        public JRecordSettings Record { get; set; }
        public JDisplaySettings Display { get; set; }
        public JFilterSettings Filter { get; set; }
        public JAnalysisSettings Analysis { get; set; }

        /// <summary>
        /// Builds every child up front so the tree is complete before Save or Load. A new instance
        /// holds only the type defaults (false and 0) until Save copies real values from
        /// Settings.Default.
        /// </summary>
        public JECGSettings() 
        {
            AUTOKey = new JAutoKeySettings();
            Record = new JRecordSettings();
            Display = new JDisplaySettings();
            Filter = new JFilterSettings();
            Analysis = new JAnalysisSettings();
        }

        /// <summary>
        /// Save here means read: each child copies values from Settings.Default into its own
        /// properties. The children use disjoint settings (autoKey, record, display, filter and
        /// analysis prefixes), so the call order does not change the result.
        /// </summary>
        public void Save()
        {
            AUTOKey.Save();
            Record.Save();
            Display.Save();
            Filter.Save();
            Analysis.Save();
        }

        /// <summary>
        /// Load writes each child's properties into Settings.Default in memory. This method does
        /// not call Settings.Default.Save, so the values are not persisted until something saves
        /// the store, as ConfigurationFile.Load does.
        /// </summary>
        public void Load()
        {
            AUTOKey.Load();
            Record.Load();
            Display.Load();
            Filter.Load();
            Analysis.Load();
        }
    }

    #region ECG - AUTOKey, Record, Display, Filter, Analysis
    /// <summary>
    /// ECG > AUTOKey Setting
    /// </summary>
    public class JAutoKeySettings
    {
        /// <summary> Print Out </summary>
        public Boolean PrintOut { get; set; }
        /// <summary> Store </summary>
        public Boolean Store { get; set; }
        /// <summary> Export </summary>
        public Boolean Export { get; set; }

        /// <summary> Save </summary>
        public void Save()
        {
            // Data flows from the store to the object. For example, if
            // Settings.Default.autoKeyStore is true, Store becomes true, and a later Load sends
            // the same value back.
            PrintOut = Settings.Default.autoKeyPrintOut;
            Store = Settings.Default.autoKeyStore;
            Export = Settings.Default.autoKeyExport;
        }
        /// <summary> Load </summary>
        public void Load()
        {
            // Each setting is assigned from a Boolean property, so these settings must stay bool
            // for the assignment to compile.
            Settings.Default.autoKeyPrintOut = PrintOut;
            Settings.Default.autoKeyStore = Store;
            Settings.Default.autoKeyExport = Export;
        }
    }

    /// <summary>
    /// ECG > Record Setting
    /// </summary>
    public class JRecordSettings
    {
        /// <summary> Lead Fault 경보 </summary>
        public Boolean LeadFault { get; set; }
        /// <summary> QRS Sound 경보 </summary>
        public Boolean QRSSound { get; set; }
        /// <summary> Preview </summary>
        public Boolean Preview { get; set; }
        /// <summary> Pre Acquisition </summary>
        public int PreAquisition { get; set; } 

        /// <summary> Save </summary>
        public void Save()
        {
            // PreAquisition is the only int here; the other three are flags copied as they are.
            LeadFault = Settings.Default.recordLeadFault;
            QRSSound = Settings.Default.recordQRSSound;
            Preview = Settings.Default.recordPreview;
            PreAquisition = Settings.Default.recordPreAcquisition;
        }
        /// <summary> Load </summary>
        public void Load()
        {
            // This is the reverse of Save. A Save followed by a Load with no property change in
            // between assigns each of the four settings the value it already had.
            Settings.Default.recordLeadFault = LeadFault;
            Settings.Default.recordQRSSound = QRSSound;
            Settings.Default.recordPreview = Preview;
            Settings.Default.recordPreAcquisition = PreAquisition;
        }
    }

    /// <summary>
    /// ECG > Display Setting
    /// </summary>
    public class JDisplaySettings
    {
        /// <summary> Background Color </summary>
        public int BackgroundColor { get; set; }
        /// <summary> Demo </summary>
        public Boolean Demo { get; set; }


        /// <summary> Save </summary>
        public void Save()
        {
            // BackgroundColor stays a plain int copied from displayBackground; no conversion to a
            // color happens in this class.
            BackgroundColor = Settings.Default.displayBackground;
            Demo = Settings.Default.displayDemo;
        }
        /// <summary> Load </summary>
        public void Load()
        {
            // Writes the int and the flag back without checking them, so any int set on
            // BackgroundColor reaches displayBackground.
            Settings.Default.displayBackground = BackgroundColor;
            Settings.Default.displayDemo = Demo;
        }
    }

    /// <summary>
    /// ECG > Filter Setting
    /// </summary>
    public class JFilterSettings
    {
        /// <summary> Baseline </summary>
        public int Base { get; set; }
        /// <summary> AC </summary>
        public int AC { get; set; }
        /// <summary> LPF </summary>
        public int LPF { get; set; }
        /// <summary> Muscle </summary>
        public int Muscle { get; set; }

        /// <summary> Save </summary>
        public void Save()
        {
            // Worked example: if filterAC holds 1, Save sets AC to 1. Changing AC to 2 and calling
            // Load sets filterAC to 2, and the value is persisted only when Settings.Default.Save
            // runs.
            Base = Settings.Default.filterBase;
            AC = Settings.Default.filterAC;
            LPF = Settings.Default.filterLPF;
            Muscle = Settings.Default.filterMuscle;
        }
        /// <summary> Load </summary>
        public void Load()
        {
            // All four filter values are ints written back without range checks.
            Settings.Default.filterBase = Base;
            Settings.Default.filterAC = AC;
            Settings.Default.filterLPF = LPF;
            Settings.Default.filterMuscle = Muscle;
        }
    }

    /// <summary>
    /// ECG > Analysis Setting
    /// </summary>
    public class JAnalysisSettings
    {
        /// <summary> Level </summary>
        public int Level { get; set; }
        /// <summary> ST Analysis </summary>
        public int STAnalysis { get; set; }
        /// <summary> Realtime </summary>
        public int RealTime { get; set; }

        /// <summary> Save </summary>
        public void Save()
        {
            // No validation is done, so any int in the settings passes through unchanged. For
            // example, a stored Level of -1 becomes Level -1.
            Level = Settings.Default.analysisLevel;
            STAnalysis = Settings.Default.analysisSTAnalysis;
            RealTime = Settings.Default.analysisRealTime;
        }
        /// <summary> Load </summary>
        public void Load()
        {
            // Writes the three analysis ints back into the in-memory settings.
            Settings.Default.analysisLevel = Level;
            Settings.Default.analysisSTAnalysis = STAnalysis;
            Settings.Default.analysisRealTime = RealTime;
        }
    }
    #endregion

    #region File
    #region File - Server, FileExport, DicomFileCreationOptions
    /// <summary>
    /// Groups the file-related settings (server choice, export options and DICOM creation options)
    /// and drives them together through Save and Load.
    /// </summary>
    public class JFileSettings
    {
        /// <summary> Server </summary>
        public JServerSettings ConnectToServer { get; set; }
        /// <summary> File Export </summary>
        public JFileExportSettings FileExport { get; set; }
        /// <summary> DICOM File </summary>
        public JDicomSettings DicomFileCreationOptions { get; set; }

        /// <summary>
        /// Creates the three children so Save and Load never meet a null child unless one is
        /// replaced through its setter.
        /// </summary>
        public JFileSettings()
        {
            ConnectToServer = new JServerSettings();
            FileExport = new JFileExportSettings();
            DicomFileCreationOptions = new JDicomSettings();
        }
        /// <summary>
        /// Reads the server, export and DICOM settings from the store in that order.
        /// </summary>
        public void Save()
        {
            ConnectToServer.Save();
            FileExport.Save();
            DicomFileCreationOptions.Save();
        }
        /// <summary>
        /// Writes all three children back to Settings.Default without persisting.
        /// </summary>
        public void Load()
        {
            ConnectToServer.Load();
            FileExport.Load();
            DicomFileCreationOptions.Load();
        }
    }

    /// <summary>
    /// Holds a single int mapped to fileServer.
    /// </summary>
    public class JServerSettings
    {
        /// <summary> 선택된 서버 </summary>
        public int SelectedServer { get; set; }

        /// <summary>
        /// Copies the stored server index into SelectedServer.
        /// </summary>
        public void Save()
        {
            SelectedServer = Settings.Default.fileServer;
        }
        public void Load()
        {
            Settings.Default.fileServer = SelectedServer;
        }
    }

    /// <summary>
    /// The summaries list USB or Server targets and DICOM, PDF or XML formats, but the class stores
    /// only ints and a string and does not check them against those choices.
    /// </summary>
    public class JFileExportSettings
    {
        /// <summary> Export Target(USB , Server) </summary>
        public int Target { get; set; }
        /// <summary> Export format(DICOM , PDF, XML ) </summary>
        public int Format { get; set; }
        /// <summary> Export 경로 </summary>
        public string Path { get; set; }
        /// <summary> (DICOM) 전송 후 원본 삭제 </summary>
        public Boolean AutoDelete { get; set; }

        /// <summary>
        /// AutoDelete is read from fileDeleteAfterExportServer; Target is read from fileExport,
        /// whose name has no "Target" in it.
        /// </summary>
        public void Save()
        {
            Target = Settings.Default.fileExport;
            Format = Settings.Default.fileExportFormat;
            Path = Settings.Default.fileExportPath;
            AutoDelete = Settings.Default.fileDeleteAfterExportServer;
        }
        /// <summary>
        /// Writes the four export values back. A null Path is passed to fileExportPath as null.
        /// </summary>
        public void Load()
        {
            Settings.Default.fileExport = Target;
            Settings.Default.fileExportFormat = Format;
            Settings.Default.fileExportPath = Path;
            Settings.Default.fileDeleteAfterExportServer = AutoDelete;
        }
    }

    /// <summary>
    /// WindowWidth and WindowCenter are held as strings, so no number parsing happens here and any
    /// text in the settings passes through unchanged.
    /// </summary>
    public class JDicomSettings
    {
        /// <summary> 생성 이미지 포맷 </summary>
        public int ImageFormat { get; set; }
        /// <summary> Window Width </summary>
        public string WindowWidth { get; set; }
        /// <summary> Window Center </summary>
        public string WindowCenter { get; set; }

        /// <summary>
        /// Copies the image format int and the two window strings from the fileDicom settings.
        /// </summary>
        public void Save()
        {
            ImageFormat = Settings.Default.fileDicomImageFormat;
            WindowWidth = Settings.Default.fileDicomWindowWidth;
            WindowCenter = Settings.Default.fileDicomWindowCenter;
        }
        /// <summary>
        /// Writes the three DICOM values back into the in-memory settings.
        /// </summary>
        public void Load()
        {
            Settings.Default.fileDicomImageFormat = ImageFormat;
            Settings.Default.fileDicomWindowWidth = WindowWidth;
            Settings.Default.fileDicomWindowCenter = WindowCenter;
        }
    }
    #endregion
    #endregion

    #region System - General, Hospital, Security
    /// <summary>
    /// Groups the general, hospital and security settings, with the same construct, Save and Load
    /// pattern as the other groups.
    /// </summary>
    public class JSystemSettings
    {
        public JGeneralSettings General { get; set; }
        public JHospitalSettings Hospital { get; set; }
        public JSecuritySettings Security { get; set; }

        /// <summary>
        /// Creates the three children so the forwarding calls below have targets.
        /// </summary>
        public JSystemSettings()
        {
            General = new JGeneralSettings();
            Hospital = new JHospitalSettings();
            Security = new JSecuritySettings();
        }
        /// <summary>
        /// Reads general, hospital and security values from the store.
        /// </summary>
        public void Save()
        {
            General.Save();
            Hospital.Save();
            Security.Save();
        }
        /// <summary>
        /// Writes the three children back without persisting.
        /// </summary>
        public void Load()
        {
            General.Load();
            Hospital.Load();
            Security.Load();
        }
    }

    /// <summary>
    /// Holds ten int options with no summaries; each maps one-to-one to a setting with the general
    /// prefix and the same base name.
    /// </summary>
    public class JGeneralSettings
    {      
        public int Language { get; set; }
        public int StartOption { get; set; }
        public int AutoReturn { get; set; }
        public int DateFormat { get; set; }
        public int HeightUnit { get; set; }
        public int WeightUnit { get; set; }
        public int RaceDefault { get; set; }
        public int RemoveOldFile { get; set; }
        public int LeadNotation { get; set; }
        public int OSK { get; set; }

        /// <summary>
        /// Blank lines separate the copies into subgroups: start-up and format, units and race
        /// default, old-file removal, lead notation, and OSK.
        /// </summary>
        public void Save()
        {
            Language = Settings.Default.generalLanguage;
            StartOption = Settings.Default.generalStartOption;
            AutoReturn = Settings.Default.generalAutoReturn;
            DateFormat = Settings.Default.generalDateFormat;

            HeightUnit = Settings.Default.generalHeightUnit;
            WeightUnit = Settings.Default.generalWeightUnit;
            RaceDefault = Settings.Default.generalRaceDefault;

            RemoveOldFile = Settings.Default.generalRemoveOldFile;

            LeadNotation = Settings.Default.generalLeadNotation;

            OSK = Settings.Default.generalOSK;
        }
        /// <summary>
        /// Mirrors Save setting by setting, so adding an option means adding a line here, a line in
        /// Save and a property.
        /// </summary>
        public void Load()
        {
            Settings.Default.generalLanguage = Language;
            Settings.Default.generalStartOption = StartOption;
            Settings.Default.generalAutoReturn = AutoReturn;
            Settings.Default.generalDateFormat = DateFormat;

            Settings.Default.generalHeightUnit = HeightUnit;
            Settings.Default.generalWeightUnit = WeightUnit;
            Settings.Default.generalRaceDefault = RaceDefault;

            Settings.Default.generalRemoveOldFile = RemoveOldFile;

            Settings.Default.generalLeadNotation = LeadNotation;

            Settings.Default.generalOSK = OSK;
        }
    }

    /// <summary>
    /// Holds four free-text strings with no length or null checks.
    /// </summary>
    public class JHospitalSettings
    {
        /// <summary> 병원명 </summary>
        public string Hospital { get; set; }
        /// <summary> 의사 성명 </summary>
        public string Doctor { get; set; }
        /// <summary> 위치 </summary>
        public string Location { get; set; }
        ///<summary> 장비 ID </summary>
        public string DeviceID { get; set; }

        /// <summary>
        /// Property and setting names differ here: Hospital maps to hospitalName and Doctor to
        /// doctorName, while Location and DeviceID map to location and deviceID.
        /// </summary>
        public void Save()
        {
            Hospital = Settings.Default.hospitalName;
            Doctor = Settings.Default.doctorName;
            Location = Settings.Default.location;
            DeviceID = Settings.Default.deviceID;
        }
        /// <summary>
        /// Writes the four strings back, passing null as null.
        /// </summary>
        public void Load()
        {
            Settings.Default.hospitalName = Hospital;
            Settings.Default.doctorName = Doctor;
            Settings.Default.location = Location;
            Settings.Default.deviceID = DeviceID;
        }
    }

    /// <summary>
    /// All three security options are ints, including SingleSignOn, which is not stored as a bool.
    /// </summary>
    public class JSecuritySettings
    {
        public int AutoStandby { get; set; }
        public int AutoShutdown { get; set; }
        public int SingleSignOn { get; set; }

        /// <summary>
        /// SingleSignOn is read from the setting named securitySSO.
        /// </summary>
        public void Save()
        {
            AutoStandby = Settings.Default.securityAutoStandby;
            AutoShutdown = Settings.Default.securityAutoShutdown;
            SingleSignOn = Settings.Default.securitySSO;
        }
        /// <summary>
        /// Writes the three ints back into the in-memory settings.
        /// </summary>
        public void Load()
        {
            Settings.Default.securityAutoStandby = AutoStandby;
            Settings.Default.securityAutoShutdown = AutoShutdown;
            Settings.Default.securitySSO = SingleSignOn;
        }
    }
    #endregion

    #region Service - Log Information
    /// <summary>
    /// Wraps a single child, so its Save and Load only forward to LogInformation.
    /// </summary>
    public class JServiceSettings
    {
        public JLogInfoSettings LogInformation { get; set; }

        /// <summary>
        /// Creates the log child so Save and Load have a target.
        /// </summary>
        public JServiceSettings()
        {
            LogInformation = new JLogInfoSettings();
        }
        public void Save()
        {
            LogInformation.Save();
        }
        public void Load()
        {
            LogInformation.Load();
        }
    }

    /// <summary>
    /// Holds two ints for log retention, mapped to logRetentionPeriod and logRemoveFile.
    /// </summary>
    public class JLogInfoSettings
    {
        public int RetentionPeriod { get; set; }
        public int RemoveOldLog { get; set; }

        /// <summary>
        /// RemoveOldLog is read from logRemoveFile, whose name differs from the property's.
        /// </summary>
        public void Save()
        {
            RetentionPeriod = Settings.Default.logRetentionPeriod;
            RemoveOldLog = Settings.Default.logRemoveFile;
        }
        /// <summary>
        /// Writes both log values back without persisting.
        /// </summary>
        public void Load()
        {
            Settings.Default.logRetentionPeriod = RetentionPeriod;
            Settings.Default.logRemoveFile = RemoveOldLog;
        }
    }
    #endregion

    #region Print
    /// <summary>
    /// Property names differ from type names here: PrintForm10s holds a JRestingSettings and
    /// ECGSignal holds a JLongtermSettings, so callers reach them by the property names.
    /// </summary>
    public class JPrintSettings
    {
        /// <summary>
        /// Page Setting
        /// </summary>
        public JPageSettings PrintPage { get; set; }
        /// <summary>
        /// Resting Setting
        /// </summary>
        public JRestingSettings PrintForm10s { get; set; }
        /// <summary>
        /// Longterm Setting
        /// </summary>
        public JLongtermSettings ECGSignal { get; set; }
        /// <summary>
        /// Print Options
        /// </summary>
        public JOptionsSettings PrintOptions { get; set; }
        /// <summary>
        /// Masking
        /// </summary>
        public JMaskingSettings Masking { get; set; }

        /// <summary>
        /// Creates all five print children so Save and Load can forward to them.
        /// </summary>
        public JPrintSettings()
        {
            PrintPage = new JPageSettings();
            PrintForm10s = new JRestingSettings();
            ECGSignal = new JLongtermSettings();
            PrintOptions = new JOptionsSettings();
            Masking = new JMaskingSettings();
        }

        /// <summary>
        /// Reads page, resting, long-term, option and masking values in that order; their settings
        /// do not overlap.
        /// </summary>
        public void Save()
        {
            PrintPage.Save();
            PrintForm10s.Save();
            ECGSignal.Save();
            PrintOptions.Save();
            Masking.Save();
        }
        /// <summary>
        /// Writes the five children back into the in-memory settings without persisting.
        /// </summary>
        public void Load()
        {
            PrintPage.Load();
            PrintForm10s.Load();
            ECGSignal.Load();
            PrintOptions.Load();
            Masking.Load();
        }
    }

    /// <summary>
    /// Holds two ints: Pages maps to pagePrint and Size to pageSize.
    /// </summary>
    public class JPageSettings
    {
        public int Pages { get; set; }
        public int Size { get; set; }

        /// <summary>
        /// Copies both page values from the store.
        /// </summary>
        public void Save()
        {
            Pages = Settings.Default.pagePrint;
            Size = Settings.Default.pageSize;
        }
        public void Load()
        {
            Settings.Default.pagePrint = Pages;
            Settings.Default.pageSize = Size;
        }
    }

    /// <summary>
    /// Holds seven ints for printed forms, each mapped to a setting with the form prefix.
    /// </summary>
    public class JRestingSettings
    {
        public int Form { get; set; }
        public int FormVet { get; set; }
        public int Rhythm1 { get; set; }
        public int Rhythm2 { get; set; }
        public int Rhythm3 { get; set; }
        public int BeatForm { get; set; }
        public int STmapType { get; set; }

        /// <summary>
        /// Form is read from formRecord, FormVet from formRecordVet, BeatForm from formBeat and
        /// STmapType from formSTMap; the three rhythm values map by number.
        /// </summary>
        public void Save()
        {
            Form = Settings.Default.formRecord;
            FormVet = Settings.Default.formRecordVet;
            Rhythm1 = Settings.Default.formRhythm1;
            Rhythm2 = Settings.Default.formRhythm2;
            Rhythm3 = Settings.Default.formRhythm3;
            BeatForm = Settings.Default.formBeat;
            STmapType = Settings.Default.formSTMap;
        }
        /// <summary>
        /// Writes all seven form ints back; changing a mapping requires editing this method and
        /// Save together.
        /// </summary>
        public void Load()
        {
            Settings.Default.formRecord = Form;
            Settings.Default.formRecordVet = FormVet;
            Settings.Default.formRhythm1 = Rhythm1;
            Settings.Default.formRhythm2 = Rhythm2;
            Settings.Default.formRhythm3 = Rhythm3;
            Settings.Default.formBeat = BeatForm;
            Settings.Default.formSTMap = STmapType;
        }
    }

    /// <summary>
    /// Holds one int, LongtermLead, mapped to longtermLead.
    /// </summary>
    public class JLongtermSettings
    {
        public int LongtermLead { get; set; }
        public void Save()
        {
            LongtermLead = Settings.Default.longtermLead;
        }
        public void Load()
        {
            Settings.Default.longtermLead = LongtermLead;
        }
    }

    /// <summary>
    /// Holds five print flags, each mapped to a setting with the print prefix.
    /// </summary>
    public class JOptionsSettings
    {
        public Boolean RhythmParameters { get; set; }
        public Boolean Interpretation { get; set; }
        public Boolean Comments { get; set; }
        public Boolean HRVParamteres { get; set; }
        public Boolean PrintCapslock { get; set; }

        /// <summary>
        /// HRVParamteres is read from printHRV and RhythmParameters from printRhythm.
        /// </summary>
        public void Save()
        {
            RhythmParameters = Settings.Default.printRhythm;
            Interpretation = Settings.Default.printInterpretation;
            Comments = Settings.Default.printComments;
            HRVParamteres = Settings.Default.printHRV;
            PrintCapslock = Settings.Default.printCapslock;
        }
        /// <summary>
        /// Writes the five flags back into the in-memory settings.
        /// </summary>
        public void Load()
        {
            Settings.Default.printRhythm = RhythmParameters;
            Settings.Default.printInterpretation = Interpretation;
            Settings.Default.printComments = Comments;
            Settings.Default.printHRV = HRVParamteres;
            Settings.Default.printCapslock = PrintCapslock;
        }
    }

    /// <summary>
    /// Holds two masking flags: AnonymousPatientName maps to maskingPatient and HospitalInfo to
    /// maskingHospital.
    /// </summary>
    public class JMaskingSettings
    {
        /// <summary> 환자 이름 마스킹 </summary>
        public Boolean AnonymousPatientName { get; set; }    
        /// <summary> 병원 정보 마스킹 </summary>
        public Boolean HospitalInfo { get; set; }  

        /// <summary>
        /// Copies both masking flags from the store.
        /// </summary>
        public void Save()
        {
            AnonymousPatientName = Settings.Default.maskingPatient;
            HospitalInfo = Settings.Default.maskingHospital;
        }
        public void Load()
        {
            Settings.Default.maskingPatient = AnonymousPatientName;
            Settings.Default.maskingHospital = HospitalInfo;
        }
    }
    #endregion

    #region PACS - Device , Worklist, Modality, Store
    /// <summary>
    /// Groups the PACS device, worklist, modality and store settings, each with its own
    /// pacs-prefixed keys.
    /// </summary>
    public class JPACSSettings
    {
        public JDeviceSettings Device { get; set; }
        public JWorklistSettings Worklist { get; set; }
        public JModalitySettings Modality { get; set; }
        public JStoreSettings Store { get; set; }
        /// <summary>
        /// Creates the four PACS children so the forwarding calls below have targets.
        /// </summary>
        public JPACSSettings()
        {
            Device = new JDeviceSettings();
            Worklist = new JWorklistSettings();
            Modality = new JModalitySettings();
            Store = new JStoreSettings();
        }
        /// <summary>
        /// Reads the four PACS children in order; their settings do not overlap.
        /// </summary>
        public void Save()
        {
            Device.Save();
            Worklist.Save();
            Modality.Save();
            Store.Save();
        }
        /// <summary>
        /// Writes the four PACS children back without persisting.
        /// </summary>
        public void Load()
        {
            Device.Load();
            Worklist.Load();
            Modality.Load();
            Store.Load();
        }
    }

    /// <summary>
    /// The AE title and port are both strings, so Port is not parsed or range-checked here.
    /// </summary>
    public class JDeviceSettings
    {
        public string AETitle { get; set; }
        public string Port { get; set; }

        /// <summary>
        /// Copies both device values from the pacsDevice settings.
        /// </summary>
        public void Save()
        {
            AETitle = Settings.Default.pacsDeviceAETitle;
            Port = Settings.Default.pacsDevicePort;
        }
        public void Load()
        {
            Settings.Default.pacsDeviceAETitle = AETitle;
            Settings.Default.pacsDevicePort = Port;
        }
    }

    /// <summary>
    /// IP, port and AE title are strings; DateRange is an int and AutoUpdateWorklist a bool.
    /// </summary>
    public class JWorklistSettings
    {
        public string IP { get; set; }
        public string Port { get; set; }
        public string AETitle { get; set; }
        public int DateRange { get; set; }
        public bool AutoUpdateWorklist { get; set; } // Worklist 자동업데이트 할지말지

        /// <summary>
        /// Reads all five worklist values from the pacsWorklist settings.
        /// </summary>
        public void Save()
        {
            IP = Settings.Default.pacsWorklistIP;
            Port = Settings.Default.pacsWorklistPort;
            AETitle = Settings.Default.pacsWorklistAETitle;
            DateRange = Settings.Default.pacsWorklistDateRange;
            AutoUpdateWorklist = Settings.Default.pacsWorklistAutoUpdate;
        }
        /// <summary>
        /// Writes the five values back; string fields set to null are passed on as null.
        /// </summary>
        public void Load()
        {
            Settings.Default.pacsWorklistIP = IP;
            Settings.Default.pacsWorklistPort = Port;
            Settings.Default.pacsWorklistAETitle = AETitle;
            Settings.Default.pacsWorklistDateRange = DateRange;
            Settings.Default.pacsWorklistAutoUpdate = AutoUpdateWorklist;
        }
    }

    /// <summary>
    /// Holds one string, ECG, mapped to pacsModalityECG.
    /// </summary>
    public class JModalitySettings
    {
        public string ECG { get; set; }
        public void Save()
        {
            ECG = Settings.Default.pacsModalityECG;
        }
        public void Load()
        {
            Settings.Default.pacsModalityECG = ECG;
        }
    }

    /// <summary>
    /// The store target mirrors the worklist shape (IP, Port, AETitle as strings) and adds retry
    /// count, retry interval and character-set choice as ints.
    /// </summary>
    public class JStoreSettings
    {
        public string IP { get; set; }
        public string Port { get; set; }
        public string AETitle { get; set; }
        public int RetryCount { get; set; }
        public int RetryInterval { get; set; }
        public int CharacterSet { get; set; }

        /// <summary>
        /// CharacterSet is read from pacsStoreCharSet, and the retry values are copied without
        /// bounds, so 0 or negative values pass through.
        /// </summary>
        public void Save()
        {
            IP = Settings.Default.pacsStoreIP;
            Port = Settings.Default.pacsStorePort;
            AETitle = Settings.Default.pacsStoreAETitle;
            RetryCount = Settings.Default.pacsStoreRetryCount;
            RetryInterval = Settings.Default.pacsStoreRetryInterval;
            CharacterSet = Settings.Default.pacsStoreCharSet;
        }
        /// <summary>
        /// Writes all six store values back into the in-memory settings.
        /// </summary>
        public void Load()
        {
            Settings.Default.pacsStoreIP = IP;
            Settings.Default.pacsStorePort = Port;
            Settings.Default.pacsStoreAETitle = AETitle;
            Settings.Default.pacsStoreRetryCount = RetryCount;
            Settings.Default.pacsStoreRetryInterval = RetryInterval;
            Settings.Default.pacsStoreCharSet = CharacterSet;
        }
    }
    #endregion

    #region GDT - Work Type, Directory, ComponentType, File
    /// <summary>
    /// Groups the four GDT children, which all use gdt-prefixed keys.
    /// </summary>
    public class JGDTSettings
    {
        public JWorkTypeSettings WorkType { get; set; }
        public JDirectorySettings Directory { get; set; }
        public JComponentSettings Component { get; set; }
        public JFileNameSettings File { get; set; }

        /// <summary>
        /// Creates the four GDT children so Save and Load can forward to them.
        /// </summary>
        public JGDTSettings()
        {
            WorkType = new JWorkTypeSettings();
            Directory = new JDirectorySettings();
            Component = new JComponentSettings();
            File = new JFileNameSettings();
        }
        /// <summary>
        /// Reads the four GDT children in order.
        /// </summary>
        public void Save()
        {
            WorkType.Save();
            Directory.Save();
            Component.Save();
            File.Save();
        }
        /// <summary>
        /// Writes the four GDT children back without persisting.
        /// </summary>
        public void Load()
        {
            WorkType.Load();
            Directory.Load();
            Component.Load();
            File.Load();
        }
    }

    /// <summary>
    /// Holds one int mapped to gdtWorkType.
    /// </summary>
    public class JWorkTypeSettings
    {
        public int Type { get; set; }

        public void Save()
        {
            Type = Settings.Default.gdtWorkType;
        }
        public void Load()
        {
            Settings.Default.gdtWorkType = Type;
        }
    }

    /// <summary>
    /// Holds the GDT directory options: two strings and two ints.
    /// </summary>
    public class JDirectorySettings
    {
        public string Path { get; set; }
        public string UserID { get; set; }
        public int Date { get; set; }
        public int FileFormat { get; set; }

        /// <summary>
        /// UserID is read from gdtID, Date (an int) from gdtDate and FileFormat from gdtFormat.
        /// </summary>
        public void Save()
        {
            Path = Settings.Default.gdtPath;
            UserID = Settings.Default.gdtID;
            Date = Settings.Default.gdtDate;
            FileFormat = Settings.Default.gdtFormat;
        }
        /// <summary>
        /// Writes the four directory values back in the same mapping.
        /// </summary>
        public void Load()
        {
            Settings.Default.gdtPath = Path;
            Settings.Default.gdtID = UserID;
            Settings.Default.gdtDate = Date;
            Settings.Default.gdtFormat = FileFormat;
        }
    }

    /// <summary>
    /// Holds four name strings for the import and export sides.
    /// </summary>
    public class JComponentSettings
    {
        public string ImportName { get; set; }
        public string ImportShortName { get; set; }
        public string ExportName { get; set; }
        public string ExportShortName { get; set; }

        /// <summary>
        /// The import names come from the gdtEMR settings and the export names from the gdtDevice
        /// settings, so import means the EMR side and export the device side in this mapping.
        /// </summary>
        public void Save()
        {
            ImportName = Settings.Default.gdtEMRName;
            ImportShortName = Settings.Default.gdtEMRShort;
            ExportName = Settings.Default.gdtDeviceName;
            ExportShortName = Settings.Default.gdtDeviceShort;
        }
        /// <summary>
        /// Writes the four names back using the same EMR and device pairing.
        /// </summary>
        public void Load()
        {
            Settings.Default.gdtEMRName = ImportName;
            Settings.Default.gdtEMRShort = ImportShortName;
            Settings.Default.gdtDeviceName = ExportName;
            Settings.Default.gdtDeviceShort = ExportShortName;
        }
    }

    /// <summary>
    /// Holds one int mapped to gdtFileNameType.
    /// </summary>
    public class JFileNameSettings
    {
        public int Type { get; set; }

        public void Save()
        {
            Type = Settings.Default.gdtFileNameType;
        }
        public void Load()
        {
            Settings.Default.gdtFileNameType = Type;
        }
    }
    #endregion

    #region WEB - Web Server

    /// <summary>
    /// This class has no wrapper group; ConfigurationFile holds it directly and calls its Save and
    /// Load itself.
    /// </summary>
    public class JWebServerSettings
    {
        public string URL { get; set; }
        public string ID { get; set; }
        public string SharedFolder { get; set; }

        /// <summary>
        /// Copies the three web server strings from the webServer settings.
        /// </summary>
        public void Save()
        {
            URL = Settings.Default.webServerURL;
            ID = Settings.Default.webServerID;
            SharedFolder = Settings.Default.webServerSharedFolder;
        }
        /// <summary>
        /// Writes the three strings back, passing null as null.
        /// </summary>
        public void Load()
        {
            Settings.Default.webServerURL = URL;
            Settings.Default.webServerID = ID;
            Settings.Default.webServerSharedFolder = SharedFolder;
        }
    }
    #endregion

    #region EMR - EMR
    /// <summary>
    /// Mixes shared-folder settings with worklist connection settings. The first four map to
    /// emr-prefixed keys and the last two to bwc-prefixed keys.
    /// </summary>
    public class JEMR_HISSettings
    {
        /// <summary> NetWork IP </summary>
        public string NetworkPath { get; set; }
        /// <summary> 공유폴더 ID </summary>
        public string ID { get; set; }
        /// <summary> 공유폴더명 </summary>
        public string SharedFolder { get; set; }
        /// <summary> 파일 형식(DICOM, PDF) </summary>
        public int FileFormat { get; set; }

        /// <summary> Worklist Com 연결 사용여부 </summary>
        public bool ConnectFenmetraWorklistCom { get; set; }
        /// <summary> Worklist Com IP주소 </summary>
        public string FenmetraWorklistComIP { get; set; }

        /// <summary>
        /// NetworkPath is read from emrIP, the connection flag from bwcUse and its address from
        /// bwcIP.
        /// </summary>
        public void Save()
        {
            NetworkPath = Settings.Default.emrIP;
            ID = Settings.Default.emrID;
            SharedFolder = Settings.Default.emrSharedFolder;
            FileFormat = Settings.Default.emrFormat;

            ConnectFenmetraWorklistCom = Settings.Default.bwcUse;
            FenmetraWorklistComIP = Settings.Default.bwcIP;
        }
        /// <summary>
        /// Writes all six values back into the in-memory settings.
        /// </summary>
        public void Load()
        {
            Settings.Default.emrIP = NetworkPath;
            Settings.Default.emrID = ID;
            Settings.Default.emrSharedFolder = SharedFolder;
            Settings.Default.emrFormat = FileFormat;

            Settings.Default.bwcUse = ConnectFenmetraWorklistCom;
            Settings.Default.bwcIP = FenmetraWorklistComIP;
        }
    }
    #endregion

    #region OpenCARDIO - 오픈카디오 연동
    /// <summary>
    /// Holds five connection strings mapped to bim-prefixed settings, copied as they are in both
    /// directions.
    /// </summary>
    public class JOpenCARDIOSettings
    {
        public string ServerAddr { get; set; }
        public string HospitalCode { get; set; }
        public string GatewayId { get; set; } 
        public string ClientId { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// Copies the server address, hospital code, gateway, client and secret values from the
        /// store.
        /// </summary>
        public void Save()
        {
            ServerAddr = Settings.Default.bimServerAddr;
            HospitalCode = Settings.Default.bimHospitalCode;
            GatewayId = Settings.Default.bimGatewayId;
            ClientId = Settings.Default.bimClientId;
            Secret = Settings.Default.bimSecret;
        }
        /// <summary>
        /// Writes the five strings back; nothing is checked or transformed on the way.
        /// </summary>
        public void Load()
        {
            Settings.Default.bimServerAddr = ServerAddr;
            Settings.Default.bimHospitalCode = HospitalCode;
            Settings.Default.bimGatewayId = GatewayId;
            Settings.Default.bimClientId = ClientId;
            Settings.Default.bimSecret = Secret;
        }
    }
    #endregion

    /// <summary>
    /// Load, Save Configuration
    /// </summary>
    public class ConfigurationFile
    {
        /// <summary>
        /// ECG
        /// </summary>
        public JECGSettings ECG { get; set; }
        /// <summary>
        /// File
        /// </summary>
        public JFileSettings File { get; set; }
        /// <summary>
        /// System
        /// </summary>
        public JSystemSettings System { get; set; }
        /// <summary>
        /// Service
        /// </summary>
        public JServiceSettings Service { get; set; }
        /// <summary>
        /// Print
        /// </summary>
        public JPrintSettings Print { get; set; }
        /// <summary>
        /// PACS - 서버 IP, Port, AETitle
        /// </summary>
        public JPACSSettings PACS { get; set; }
        /// <summary>
        /// GDT
        /// </summary>
        public JGDTSettings GDT { get; set; }
        /// <summary>
        /// WebServer
        /// </summary>
        public JWebServerSettings WebServer { get; set; }
        /// <summary>
        /// EMR
        /// </summary>
        public JEMR_HISSettings EMR_HIS { get; set; }
        /// <summary>
        /// OpenCARDIO
        /// </summary>
        public JOpenCARDIOSettings OpenCARDIO { get; set; }

        /// <summary>
        /// Builds all ten top-level groups so that Save and Load can walk the whole tree without
        /// null checks.
        /// </summary>
        public ConfigurationFile()
        {
            ECG = new JECGSettings();
            File = new JFileSettings();
            System = new JSystemSettings();
            Service = new JServiceSettings();
            Print = new JPrintSettings();
            PACS = new JPACSSettings();
            GDT = new JGDTSettings();
            WebServer = new JWebServerSettings();
            EMR_HIS = new JEMR_HISSettings();
            OpenCARDIO = new JOpenCARDIOSettings();
        }
        /// <summary>
        /// Fills the whole tree from Settings.Default, group by group. Call this before reading
        /// values from the object; a fresh instance holds only defaults.
        /// </summary>
        public void Save()
        {
            ECG.Save();
            File.Save();
            System.Save();
            Service.Save();
            Print.Save();
            PACS.Save();
            GDT.Save();
            WebServer.Save();
            EMR_HIS.Save();
            OpenCARDIO.Save();
        }
        /// <summary>
        /// Writes every group back into Settings.Default. This is the one method in the tree that
        /// then persists the store, so changes made through the other Load methods are kept only
        /// once this method or another save runs.
        /// </summary>
        public void Load()
        {
            ECG.Load();
            File.Load();
            System.Load();
            Service.Load();
            Print.Load();
            PACS.Load();
            GDT.Load();
            WebServer.Load();
            EMR_HIS.Load();
            OpenCARDIO.Load();

            // Runs after all ten groups have written their values, so the persisted store holds
            // the complete tree. Moving this call earlier would persist only part of it.
            Settings.Default.Save();
        }
    }
}
