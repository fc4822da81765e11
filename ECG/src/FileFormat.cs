/*
 * Defines the plain data objects that a configuration export or printout is built from, grouped
 * into ECG, file, system, service, print, PACS, GDT, web server and EMR/HIS sections. Each leaf
 * class's Save copies the current values from Properties.Settings.Default into its own properties,
 * turning stored integer codes into readable strings through Utils helpers or inline two-way
 * choices. Each section class creates its children in its constructor, and its Save calls their
 * Save in declaration order. Callers construct an object, call Save, then serialize it, and the
 * property names become the JSON keys. Nothing here writes values back into the settings.
 */
using System;
using CommonLibs;
using System.Text.Json.Serialization;

namespace ECG
{
    /// <summary>
    /// Top-level section for recording-related settings. The constructor creates every child, so
    /// Save never meets a null member. System.Text.Json also calls this constructor before setting
    /// properties, so any section absent from the input keeps these defaults.
    /// </summary>
    public class PECGSettings
    {
        public PAutoKeySettings AUTOKey { get; set; }
        public PRecordSettings Record { get; set; }
        public PDisplaySettings Display { get; set; }
        public PFilterSettings Filter { get; set; }
        public PAnalysisSettings Analysis { get; set; }

        public PECGSettings()
        {
            AUTOKey = new PAutoKeySettings();
            Record = new PRecordSettings();
            Display = new PDisplaySettings();
            Filter = new PFilterSettings();
            Analysis = new PAnalysisSettings();
        }
        /// <summary>
        /// Each child reads only its own group of settings, so the call order does not change the
        /// result.
        /// </summary>
        public void Save()
        {
            AUTOKey.Save();
            Record.Save();
            Display.Save();
            Filter.Save();
            Analysis.Save();
        }
    }

    public class PAutoKeySettings
    {
        /// <summary>
        /// Booleans are copied as stored, so they appear in the JSON as true or false rather than
        /// as labels.
        /// </summary>
        public bool PrintOut { get; set; }
        public bool Store { get; set; }
        public bool Export { get; set; }

        public void Save()
        {
            PrintOut = Properties.Settings.Default.autoKeyPrintOut;
            Store = Properties.Settings.Default.autoKeyStore;
            Export = Properties.Settings.Default.autoKeyExport;
        }
    }

    /// <summary>
    /// Record group, which mixes raw booleans with one formatted string.
    /// </summary>
    public class PRecordSettings
    {
        public bool LeadFault { get; set; }
        public bool QRSSound { get; set; }
        public bool Preview { get; set; }
        public string PreAquisition { get; set; }

        public void Save()
        {
            LeadFault = Properties.Settings.Default.recordLeadFault;
            QRSSound = Properties.Settings.Default.recordQRSSound;
            Preview = Properties.Settings.Default.recordPreview;
            // Formats the stored pre-acquisition value with a seconds suffix; for example, 10
            // becomes "10 sec.". The number itself is not checked.
            PreAquisition = string.Format("{0} sec.", Properties.Settings.Default.recordPreAcquisition);
        }
    }

    public class PDisplaySettings
    {
        public string BackgroundColor { get; set; }
        public bool Demo { get; set; }

        public void Save()
        {
            // Only 0 maps to Grid. Any other stored value, not just 1, is reported as Black.
            BackgroundColor = Properties.Settings.Default.displayBackground == 0 ? "Grid" : "Black";
            Demo = Properties.Settings.Default.displayDemo;
        }
    }

    public class PFilterSettings
    {
        public string Base { get; set; }
        public string AC { get; set; }
        public string LPF { get; set; }
        public string Muscle { get; set; }

        public void Save()
        {
            // Base, AC and LPF are each turned into labels by their own Utils helper from the
            // stored code, while Muscle uses an inline check.
            Base = Utils.BaseString(Properties.Settings.Default.filterBase);
            AC = Utils.ACString(Properties.Settings.Default.filterAC);
            LPF = Utils.LPFString(Properties.Settings.Default.filterLPF);
            // Muscle is compared against the OFF_Muscle enum value rather than 0, so every other
            // value reports On.
            Muscle = Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.OFF_Muscle ? "Off" : "On";
        }
    }

    public class PAnalysisSettings
    {
        public string Level { get; set; }
        public string STAnalysis { get; set; }
        public string RealTime { get; set; }

        public void Save()
        {
            // These fields follow a 0-versus-anything rule. For example, analysisSTAnalysis 0
            // gives "60 ms", while 1 or any other code gives "80 ms".
            Level = Properties.Settings.Default.analysisLevel == 0 ? "Basic" : "Professional";
            STAnalysis = Properties.Settings.Default.analysisSTAnalysis == 0 ? "60 ms" : "80 ms";
            RealTime = Properties.Settings.Default.analysisRealTime == 0 ? "Off" : "On";
        }
    }

    public class PFileSettings
    {
        public PServerSettings ConnectToServer { get; set; }
        public PFileExportSettings FileExport { get; set; }
        public PDicomSettings DicomFileCreationOptions { get; set; }

        /// <summary>
        /// Creates the three children up front, which gives the same null-free Save and
        /// default-section behaviour as the ECG section.
        /// </summary>
        public PFileSettings()
        {
            ConnectToServer = new PServerSettings();
            FileExport = new PFileExportSettings();
            DicomFileCreationOptions = new PDicomSettings();
        }

        public void Save()
        {
            // Visits the server, export and DICOM groups. The constructor already created them, so
            // none is null unless a caller replaced one.
            ConnectToServer.Save();
            FileExport.Save();
            DicomFileCreationOptions.Save();
        }
    }

    public class PServerSettings
    {
        public string SelectedServer { get; set; }

        public void Save()
        {
            SelectedServer = Utils.SelectedServerString(Properties.Settings.Default.fileServer);
        }
    }

    public class PFileExportSettings
    {
        public string Target { get; set; }
        public string Format { get; set; }
        public string Path { get; set; }
        public bool AutoDelete { get; set; }

        public void Save()
        {
            // Only the Export_Server code reports Server. Every other code, including values
            // outside the enum, reports USB.
            Target = Properties.Settings.Default.fileExport == (int)DataTransferType.Export_Server ? "Server" : "USB";
            // The int is cast to FileFormatEnum before conversion. C# accepts an undefined value
            // in that cast, so handling of out-of-range codes rests with Utils.FileFormatString.
            Format = Utils.FileFormatString((FileFormatEnum)Properties.Settings.Default.fileExportFormat);
            Path = Properties.Settings.Default.fileExportPath;
            // AutoDelete comes from fileDeleteAfterExportServer regardless of which Target was
            // chosen.
            AutoDelete = Properties.Settings.Default.fileDeleteAfterExportServer;
        }
    }

    public class PDicomSettings
    {
        public string ImageFormat { get; set; }
        public string WindowWidth { get; set; }
        public string WindowCenter { get; set; }

        public void Save()
        {
            // Image format is the only converted field here. Window width and center are copied as
            // the stored strings, without parsing or range checks.
            ImageFormat = Utils.DicomImageString(Properties.Settings.Default.fileDicomImageFormat);
            WindowWidth = Properties.Settings.Default.fileDicomWindowWidth;
            WindowCenter = Properties.Settings.Default.fileDicomWindowCenter;
        }
    }

    public class PSystemSettings
    {
        public PGeneralSettings General { get; set; }
        public PHospitalSettings Hospital { get; set; }
        public PSecuritySettings Security { get; set; }

        /// <summary>
        /// Same pattern as the other sections: the children exist from construction, and Save
        /// visits General, Hospital and Security in that order.
        /// </summary>
        public PSystemSettings()
        {
            General = new PGeneralSettings();
            Hospital = new PHospitalSettings();
            Security = new PSecuritySettings();
        }

        public void Save()
        {
            General.Save();
            Hospital.Save();
            Security.Save();
        }
    }

    public class PGeneralSettings
    {
        public string Language { get; set; }
        public string StartOption { get; set; }
        public string AutoReturn { get; set; }
        public string DateFormat { get; set; }
        public string HeightUnit { get; set; }
        public string WeightUnit { get; set; }
        public string RaceDefault { get; set; }
        public string RemoveOldFile { get; set; }
        public string LeadNotation { get; set; }
        public string OSK { get; set; }

        public void Save()
        {
            // Language, start page and auto-return page become labels from Utils helpers, which
            // take the int codes directly without an enum cast.
            Language = Utils.LanguageString(Properties.Settings.Default.generalLanguage);
            StartOption = Utils.StartPageString(Properties.Settings.Default.generalStartOption);
            AutoReturn = Utils.AutoReturnPageString(Properties.Settings.Default.generalAutoReturn);
            // This field and RaceDefault cast the stored int to an enum before calling Utils. The
            // cast accepts any int, so out-of-range codes reach the helper unchanged.
            DateFormat = Utils.GetDateFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat);
            // The unit fields map 0 to the metric label and any other code to the other label; for
            // example, generalWeightUnit 2 still gives "lbs".
            HeightUnit = Properties.Settings.Default.generalHeightUnit == 0 ? "cm" : "ft/in";
            WeightUnit = Properties.Settings.Default.generalWeightUnit == 0 ? "kg" : "lbs";
            RaceDefault = Utils.RaceLabelFrom((RaceEnum)Properties.Settings.Default.generalRaceDefault);
            RemoveOldFile = Properties.Settings.Default.generalRemoveOldFile == 0 ? "Manual" : "Auto";
            LeadNotation = Properties.Settings.Default.generalLeadNotation == 0 ? "IEC" : "AHA";
            OSK = Properties.Settings.Default.generalOSK == 0 ? "Yes" : "No";
        }
    }

    public class PHospitalSettings
    {
        public string Hospital { get; set; }
        public string Doctor { get; set; }
        public string Location { get; set; }
        public string DeviceID { get; set; }

        public void Save()
        {
            // These free-text fields are copied as stored, so whatever the settings hold,
            // including empty text, is exported.
            Hospital = Properties.Settings.Default.hospitalName;
            Doctor = Properties.Settings.Default.doctorName;
            Location = Properties.Settings.Default.location;
            DeviceID = Properties.Settings.Default.deviceID;
        }
    }

    public class PSecuritySettings
    {
        public string AutoStandby { get; set; }
        public string AutoShutdown { get; set; }
        public string SingleSignOn { get; set; }

        public void Save()
        {
            // Both timeouts go through Utils.TimeString, so they are rendered in the same form.
            AutoStandby = Utils.TimeString(Properties.Settings.Default.securityAutoStandby);
            AutoShutdown = Utils.TimeString(Properties.Settings.Default.securityAutoShutdown);
            SingleSignOn = Properties.Settings.Default.securitySSO == 0 ? "On": "Off";
        }
    }


    public class PServiceSettings
    {
        public PLogInfoSettings LogInformation { get; set; }

        /// <summary>
        /// Holds a single child. The wrapper keeps the log values nested under a LogInformation key
        /// in the JSON.
        /// </summary>
        public PServiceSettings()
        {
            LogInformation = new PLogInfoSettings();
        }

        public void Save()
        {
            // Save fills only the log group, since this section has no other members.
            LogInformation.Save();
        }
    }

    public class PLogInfoSettings
    {
        public string RetentionPeriod { get; set; }
        public string RemoveOldLog { get; set; }

        public void Save()
        {
            RetentionPeriod = Utils.RetentionPeriodString(Properties.Settings.Default.logRetentionPeriod);
            RemoveOldLog = Properties.Settings.Default.logRemoveFile == 0 ? "Yes" : "No";
        }
    }

    public class PPrintSettings
    {
        public PPageSettings PrintPage { get; set; }
        public PRestingSettings PrintForm10s { get; set; }
        public PLongtermSettings ECGSignal { get; set; }
        public POptionsSettings PrintOptions { get; set; }
        public PMaskingSettings Masking { get; set; }

        /// <summary>
        /// Creates the five print groups up front. Save fills them in declaration order, and each
        /// group reads only its own settings.
        /// </summary>
        public PPrintSettings()
        {
            PrintPage = new PPageSettings();
            PrintForm10s = new PRestingSettings();
            ECGSignal = new PLongtermSettings();
            PrintOptions = new POptionsSettings();
            Masking = new PMaskingSettings();
        }
        public void Save()
        {
            PrintPage.Save();
            PrintForm10s.Save();
            ECGSignal.Save();
            PrintOptions.Save();
            Masking.Save();
        }
    }

    public class PPageSettings
    {
        public int Pages { get; set; }
        public string Size { get; set; }

        public void Save()
        {
            // Pages stays an int, so it is the one numeric value in the print section. Size maps 0
            // to A4 and any other code to Letter.
            Pages = Properties.Settings.Default.pagePrint;
            Size = Properties.Settings.Default.pageSize == 0 ? "A4" : "Letter";
        }
    }

    public class PRestingSettings
    {
        public string Form { get; set; }
        public string FormVet { get; set; }
        public string Rhythm1 { get; set; }
        public string Rhythm2 { get; set; }
        public string Rhythm3 { get; set; }
        public string BeatForm { get; set; }
        public string STmapType { get; set; }

        public void Save()
        {
            // The standard and Vet forms are rendered by the same helper from separate settings,
            // so the two can differ.
            Form = Utils.PrintFormString(Properties.Settings.Default.formRecord);
            FormVet = Utils.PrintFormString(Properties.Settings.Default.formRecordVet);
            // The three rhythm leads and LongtermLead all go through Utils.LeadLabel, so leads are
            // named the same way throughout the export.
            Rhythm1 = Utils.LeadLabel(Properties.Settings.Default.formRhythm1);
            Rhythm2 = Utils.LeadLabel(Properties.Settings.Default.formRhythm2);
            Rhythm3 = Utils.LeadLabel(Properties.Settings.Default.formRhythm3);
            BeatForm = Utils.BeatFormString(Properties.Settings.Default.formBeat);
            // 0 means Bar, and any other code is reported as Dot.
            STmapType = Properties.Settings.Default.formSTMap == 0 ? "Bar" : "Dot";
        }
    }

    public class PLongtermSettings
    {
        public string LongtermLead { get; set; }

        public void Save()
        {
            LongtermLead = Utils.LeadLabel(Properties.Settings.Default.longtermLead);
        }
    }

    public class POptionsSettings
    {
        public bool RhythmParameters { get; set; }
        public bool Interpretation { get; set; }
        public bool Comments { get; set; }
        public bool HRVParamteres { get; set; }
        public bool PrintCapslock { get; set; }

        public void Save()
        {
            // The flags are copied straight from settings. The property names, as spelled, are the
            // JSON keys, so renaming one changes the exported format.
            RhythmParameters = Properties.Settings.Default.printRhythm;
            Interpretation = Properties.Settings.Default.printInterpretation;
            Comments = Properties.Settings.Default.printComments;
            HRVParamteres = Properties.Settings.Default.printHRV;
            PrintCapslock = Properties.Settings.Default.printCapslock;
        }
    }

    public class PMaskingSettings
    {
        public bool AnonymousPatientName { get; set; }
        public bool HospitalInfo { get; set; }

        public void Save()
        {
            // Booleans are copied as stored. This group only reports the masking choices and
            // applies none of them itself.
            AnonymousPatientName = Properties.Settings.Default.maskingPatient;
            HospitalInfo = Properties.Settings.Default.maskingHospital;
        }
    }

    public class PPACSSettings
    {
        public PDeviceSettings Device { get; set; }
        public PWorklistSettings Worklist { get; set; }
        public PModalitySettings Modality { get; set; }
        public PStoreSettings Store { get; set; }

        /// <summary>
        /// Creates the device, worklist, modality and store groups up front and fills them in that
        /// order.
        /// </summary>
        public PPACSSettings()
        {
            Device = new PDeviceSettings();
            Worklist = new PWorklistSettings();
            Modality = new PModalitySettings();
            Store = new PStoreSettings();
        }
        public void Save()
        {
            Device.Save();
            Worklist.Save();
            Modality.Save();
            Store.Save();
        }
    }

    /// <summary>
    /// Holds only an AE title and a port, with no IP, unlike the worklist and store groups.
    /// </summary>
    public class PDeviceSettings
    {
        public string AETitle { get; set; }
        public string Port { get; set; }

        public void Save()
        {
            AETitle = Properties.Settings.Default.pacsDeviceAETitle;
            // Ports are kept as the stored strings and are not parsed, so non-numeric text is
            // exported unchanged.
            Port = Properties.Settings.Default.pacsDevicePort;
        }
    }

    public class PWorklistSettings
    {
        public string IP { get; set; }
        public string Port { get; set; }
        public string AETitle { get; set; }
        public string DateRange { get; set; }
        public bool AutoUpdateWorklist { get; set; }

        public void Save()
        {
            IP = Properties.Settings.Default.pacsWorklistIP;
            Port = Properties.Settings.Default.pacsWorklistPort;
            AETitle = Properties.Settings.Default.pacsWorklistAETitle;
            // Only the date range is converted. The connection fields are the stored strings.
            DateRange = Utils.PACSDateRangeString(Properties.Settings.Default.pacsWorklistDateRange);
            AutoUpdateWorklist = Properties.Settings.Default.pacsWorklistAutoUpdate;
        }
    }

    public class PModalitySettings
    {
        public string ECG { get; set; }
        public void Save()
        {
            // A single stored string, exported unchanged.
            ECG = Properties.Settings.Default.pacsModalityECG;
        }
    }

    public class PStoreSettings
    {
        public string IP { get; set; }
        public string Port { get; set; }
        public string AETitle { get; set; }
        public int RetryCount { get; set; }
        public int RetryInterval { get; set; }
        public string CharacterSet { get; set; }

        public void Save()
        {
            IP = Properties.Settings.Default.pacsStoreIP;
            Port = Properties.Settings.Default.pacsStorePort;
            AETitle = Properties.Settings.Default.pacsStoreAETitle;
            // Retry count and retry interval are ints, the only numeric values in the PACS
            // section.
            RetryCount = Properties.Settings.Default.pacsStoreRetryCount;
            RetryInterval = Properties.Settings.Default.pacsStoreRetryInterval;
            CharacterSet = Utils.CharSetLabelFrom((DicomCharsetEnum)Properties.Settings.Default.pacsStoreCharSet);
        }
    }

    public class PGDTSettings
    {
        public PWorkTypeSettings WorkType { get; set; }
        public PDirectorySettings Directory { get; set; }
        public PComponentSettings Component { get; set; }
        public PFileNameSettings File { get; set; }

        /// <summary>
        /// Same construct-then-Save pattern. The File property holds a PFileNameSettings, not a
        /// file format.
        /// </summary>
        public PGDTSettings()
        {
            WorkType = new PWorkTypeSettings();
            Directory = new PDirectorySettings();
            Component = new PComponentSettings();
            File = new PFileNameSettings();
        }
        public void Save()
        {
            WorkType.Save();
            Directory.Save();
            Component.Save();
            File.Save();
        }
    }

    public class PWorkTypeSettings
    {
        public string Type { get; set; }
        public void Save()
        {
            Type = Utils.GDTWorkTypeString(Properties.Settings.Default.gdtWorkType);
        }
    }

    public class PDirectorySettings
    {
        public string Path { get; set; }
        public string UserID { get; set; }
        public string Date { get; set; }
        public string FileFormat { get; set; }

        public void Save()
        {
            Path = Properties.Settings.Default.gdtPath;
            UserID = Properties.Settings.Default.gdtID;
            // Date goes through Utils.DateString. FileFormat uses the same FileFormatEnum cast and
            // helper as PFileExportSettings and PEMR_HISSettings.
            Date = Utils.DateString(Properties.Settings.Default.gdtDate);
            FileFormat = Utils.FileFormatString((FileFormatEnum)Properties.Settings.Default.gdtFormat);
        }
    }

    public class PComponentSettings
    {
        public string ImportName { get; set; }
        public string ImportShortName { get; set; }
        public string ExportName { get; set; }
        public string ExportShortName { get; set; }
        public void Save()
        {
            // The import fields read the gdtEMR settings, and the export fields read the gdtDevice
            // settings.
            ImportName = Properties.Settings.Default.gdtEMRName;
            ImportShortName = Properties.Settings.Default.gdtEMRShort;
            ExportName = Properties.Settings.Default.gdtDeviceName;
            ExportShortName = Properties.Settings.Default.gdtDeviceShort;
        }
    }

    public class PFileNameSettings
    {
        public string Type { get; set; }
        public void Save()
        {
            // File naming uses Utils.GDTFormatString, which is separate from the directory's
            // FileFormat conversion.
            Type = Utils.GDTFormatString(Properties.Settings.Default.gdtFileNameType);
        }
    }

    public class PWebServerSettings
    {
        public string URL { get; set; }
        public string ID { get; set; }
        public string SharedFolder { get; set; }

        /// <summary>
        /// All three web server values are copied verbatim, with no conversion.
        /// </summary>
        public void Save()
        {
            URL = Properties.Settings.Default.webServerURL;
            ID = Properties.Settings.Default.webServerID;
            SharedFolder = Properties.Settings.Default.webServerSharedFolder;
        }
    }

    /// <summary>
    /// EMR/HIS group, which mixes copied strings, one converted format, a boolean flag and an
    /// address.
    /// </summary>
    public class PEMR_HISSettings
    {
        public string NetworkPath { get; set; }
        public string ID { get; set; }
        public string SharedFolder { get; set; }
        public string FileFormat { get; set; }
        public bool ConnectFenmetraWorklistCom { get; set; }
        public string FenmetraWorklistComIP { get; set; }

        public void Save()
        {
            // NetworkPath takes its value from the emrIP setting. Only FileFormat is converted,
            // through the shared FileFormatEnum cast.
            NetworkPath = Properties.Settings.Default.emrIP;
            ID = Properties.Settings.Default.emrID;
            SharedFolder = Properties.Settings.Default.emrSharedFolder;
            FileFormat = Utils.FileFormatString((FileFormatEnum)Properties.Settings.Default.emrFormat);
            // The two bwc settings feed the worklist connection flag and its address.
            ConnectFenmetraWorklistCom = Properties.Settings.Default.bwcUse;
            FenmetraWorklistComIP = Properties.Settings.Default.bwcIP;
        }
    }

    /// <summary>
    /// Every value is copied verbatim, including Secret, which is left out of JSON
    /// serialization of this object.
    /// </summary>
    public class POpenCARDIOSettings
    {
        public string ServerAddr { get; set; }
        public string HospitalCode { get; set; }
        public string GatewayId { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// JsonIgnore also applies when deserializing, so input that contains this key leaves the
        /// property unset.
        /// </summary>
        [JsonIgnore]
        public string Secret { get; set; }

        public void Save()
        {
            ServerAddr = Properties.Settings.Default.bimServerAddr;
            HospitalCode = Properties.Settings.Default.bimHospitalCode;
            GatewayId = Properties.Settings.Default.bimGatewayId;
            ClientId = Properties.Settings.Default.bimClientId;
            Secret = Properties.Settings.Default.bimSecret;
        }
    }
}
