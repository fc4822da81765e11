namespace CommonLibs
{
    /// <summary>
    /// Date order of the dates written and read (GDT files, labels).
    /// </summary>
    public enum DateFormatEnum
    {
        DDMMYYYY = 0,
        MMDDYYYY = 1,
        YYYYMMDD = 2,
    }

    /// <summary>
    /// Kind of a study or of an order; a worklist order is one ECG whatever the sender calls it.
    /// </summary>
    public enum StudyEnum
    {
        Resting = 1,
        LongTerm = 2,
        Longterm = LongTerm,
        Long = LongTerm,
        ECG = 3,
        EKG = ECG,
        WORKLIST = ECG,
    }

    /// <summary>
    /// Unit of an age, in the order of the age unit combo.
    /// </summary>
    public enum AgeEnum
    {
        Year = 0,
        YEAR = Year,
        Age = Year,
        Week = 1,
        Day = 2,
    }

    public enum GenderEnum
    {
        Male = 0,
        Female = 1,
        FeMale = Female,
        FEMALE = Female,
        NA = 2,
        U = NA,
        Undefined = NA,
        Unknown = NA,
    }

    public enum RaceEnum
    {
        Asian = 0,
        White = 1,
        Black = 2,
        NA = 3,
        Unknown = NA,
    }

    /// <summary>
    /// Result of a study transfer: every name of success is the lowest value, failures rank above it.
    /// </summary>
    public enum StudyStatusEnum
    {
        COMPLETED = 0,
        Success = COMPLETED,
        SEND_SUCCESS = COMPLETED,
        SENDED = COMPLETED,
        Undefined = COMPLETED,
        FAIL_RESULT = COMPLETED,
        _StudyStatusInit = COMPLETED,
        ABORTED = 1,
        CANCELLED = 2,
    }
}

namespace CommonLibs
{
    /// <summary>
    /// Length of a recording; the index order is the record time list's (10 s, 1, 3, 5 min).
    /// </summary>
    public enum RecordPeriodEnum
    {
        Q10Sec = 0,
        NORMAL = Q10Sec,
        None = Q10Sec,
        _RecordPeriodInit = Q10Sec,
        Q1Min = 1,
        Q3Min = 2,
        Q5Min = 3,
        Q10Min = 4,
        Period10m = Q10Min,
        LONGTERM = Q10Min,
        Longterm2 = Q10Min,
        Q20Min = 5,
        Q30Min = 6,
        Period30s = 7,
    }

    public enum SmokeEnum
    {
        Nonsmoke = 0,
        No = Nonsmoke,
        Smoker = 1,
    }

    /// <summary>
    /// Species of a pet, in the order of the species combo (Unknown, Others, Canine, Feline).
    /// </summary>
    public enum SpeciesEnum
    {
        Unknown = 0,
        Others = 1,
        Dog = 2,
        Cat = 3,
        Horse = 4,
    }

    public enum NeuteredEnum
    {
        Unknown = 0,
        Yes = 1,
        No = 2,
    }

    public enum PetBodyTypeEnum
    {
        Unknown = 0,
        Small = 1,
        Medium = 2,
        Large = 3,
    }

    public enum BreedsEnum
    {
    }

    /// <summary>
    /// Unit of heights (generalHeightUnit).
    /// </summary>
    public enum HeightEnum
    {
        Centimeter = 0,
        Feet = 1,
    }

    /// <summary>
    /// Unit of weights (generalWeightUnit).
    /// </summary>
    public enum WeightEnum
    {
        Kilogram = 0,
        Pound = 1,
    }

    public enum UserRoleEnum
    {
        Admin = 0,
        Administrator = Admin,
        ADMIN = Admin,
        Doctor = 1,
        User = 2,
        SuperUser = 3,
        DEVELOPER = 4,
        Technologist = 5,
        ServiceEngineer = 6,
        TechnicalEngineer = 7,
        Chief = 8,
        SubChief = 9,
        Restricted1 = 10,
        Restricted2 = 11,
    }

    /// <summary>
    /// Parts of a person's name: DICOM names are written Family^Given.
    /// </summary>
    public enum NameEnum
    {
        Last = 0,
        FAMILY = Last,
        First = 1,
        GIVEN = First,
    }

    /// <summary>
    /// How long a new user account stays valid, in the order of the period combo.
    /// </summary>
    public enum ValidityPeriodEnum
    {
        Month3 = 0,
        Month6 = 1,
        Year1 = 2,
    }

    /// <summary>
    /// Baseline filter, in the order of the filter setting (Off, 0.05, 0.15, 0.5 Hz); raw data is taken with it off.
    /// </summary>
    public enum DspBaseFilterEnum
    {
        Off = 0,
        F_operation = Off,
        Hz0_05 = 1,
        Hz0_15 = 2,
        Hz0_5 = 3,
    }

    /// <summary>
    /// AC (mains) notch filter: Off, 50 Hz, 60 Hz; raw data is taken with it off.
    /// </summary>
    public enum DspACFilterEnum
    {
        Off = 0,
        A_operation = Off,
        Hz50 = 1,
        Hz60 = 2,
    }

    /// <summary>
    /// Low-pass filter: 40, 100, 150, 250 Hz; raw data is taken at the widest band.
    /// </summary>
    public enum DspLowPassFilterEnum
    {
        Hz40 = 0,
        Hz100 = 1,
        Hz150 = 2,
        Hz250 = 3,
        R_operation = Hz250,
    }

    /// <summary>
    /// Export file formats.
    /// </summary>
    public enum FileFormatEnum
    {
        HDD_DICOM = 0,
        HDD_KOSMOS = 1,
        HDD_MFER = 2,
        HDD_XMLCLOUD = 3,
    }

    public enum DicomImageFormatEnum
    {
        Raw = 0,
        Gsps = 1,
    }
}

namespace CommonLibs
{
    /// <summary>
    /// The button sets of the message window; the sets after Cancel answer Yes/No.
    /// </summary>
    public enum MessageWindowButton
    {
        OK,
        Ok = OK,
        OKCancel,
        Cancel,
        YesNo,
        YesNoCancel,
        Close,
    }
}

namespace CommonLibs
{
    /// <summary>
    /// Real-time arrhythmia codes of the human analysis; codes up to 1 are no finding (never stored), USR (15) is a user event.
    /// </summary>
    public enum ArrhythmiaEnum
    {
        PB = 2,
        IRR = 3,
        RST = 4,
        BG = 5,
        TRI = 6,
        CPL = 7,
        SHR = 8,
        VTC = 9,
        ACV = 10,
        PVC = 11,
        ASY = 12,
        SVB = 13,
        PM = 14,
        USR = 15,
    }

    /// <summary>
    /// Real-time arrhythmia codes of the vet analysis; codes up to 1 are no finding and 15 is kept for the user event.
    /// </summary>
    public enum ArrhythmiaEnumVet
    {
        IRG = 2,
        BRA = 3,
        TAC = 4,
        PVC = 5,
        RON = 6,
        TRI = 7,
        PB = 8,
        BIG = 9,
        CPL = 10,
        SR = 11,
        ACVP = 12,
        SVB = 13,
        VF = 14,
        VT = 16,
        ASY = 17,
    }

    /// <summary>
    /// Why a study is sent: right after its recording (a failed one stays in the retry queue as a saved study, Status 11 to 20)
    /// or on the user's request (Status 21 and up).
    /// </summary>
    public enum StudySendTriggerEnum
    {
        AutomaticAfterAcquisition = 1,
        AUTO_TRIGGER = AutomaticAfterAcquisition,
        AUTO_TRIGGER_KEY = AutomaticAfterAcquisition,
        AutoKey = AutomaticAfterAcquisition,
        QuickKey = AutomaticAfterAcquisition,
        AUTO_DIRECTLY = AutomaticAfterAcquisition,
        BATCH_AUTOEXPORT = AutomaticAfterAcquisition,
        Manual = 2,
        MANUAL = Manual,
        SendByManual = Manual,
        _StudyNoteAfterExport = Manual,
    }

    /// <summary>
    /// The file server setting (fileServer): where studies are sent and worklists come from.
    /// </summary>
    public enum FileformatType
    {
        NO_SERVER = 0,
        PACS_SERVER = 1,
        GDT_SERVER = 2,
        WEB_SERVER = 3,
        EMR_HIS_SERVER = 4,
        OPEN_CARDIO_IQ_SERVER = 5,
    }

    /// <summary>
    /// The file export setting (fileExport): to the file server, or to the export folder in the export format.
    /// </summary>
    public enum DataTransferType
    {
        Export_Server = 0,
        Export_USB = 1,
    }

    /// <summary>
    /// Colour order of DICOM images (fileDicomRGB).
    /// </summary>
    public enum DicomColorFormat
    {
        COLOR_RGB = 0,
        COLOR_BGR = 1,
    }
}

namespace CommonLibs
{
    /// <summary>
    /// Character set of the DICOM store, in the order of the PACS setting.
    /// </summary>
    public enum DicomCharsetEnum
    {
    }
}

namespace CommonLibs
{
    /// <summary>
    /// Paper speed of the waves, in the order of the live page's speed list.
    /// </summary>
    public enum PaperSpeedEnum
    {
        Speed_25mm = 0,
        Speed_50mm = 1,
        Speed50mm = Speed_50mm,
        mmSec50 = Speed_50mm,
    }

    /// <summary>
    /// Signal gain of the waves, in the order of the live page's gain list; auto gain fits the trace to its row.
    /// </summary>
    public enum SignalGainEnum
    {
        G5mm = 0,
        Gain10mm = 1,
        Gain_10 = Gain10mm,
        G20mm = 2,
        G40mm = 3,
        GainAuto = 4,
        AGC = GainAuto,
    }

    public enum LeadStatusEnum
    {
        None = 0,
        Ok = 1,
        Normal = Ok,
        Saturation = 2,
        LeadFault = 3,
    }

    /// <summary>
    /// Electrodes in the order of the lead-off bits the module reports.
    /// </summary>
    public enum LeadPositionEnum
    {
        RA,
        LL,
        LA,
        V1,
        V2,
        V3,
        V4,
        V5,
        V6,
    }

    /// <summary>
    /// Electrode labels of the generalLeadNotation setting: AHA (American) or IEC (European).
    /// </summary>
    public enum LeadNotationEnum
    {
        AHA = 0,
        Am = AHA,
        CEI = 1,
        Ha = CEI,
    }

    /// <summary>
    /// Resting print forms (formRecord, formRecordVet).
    /// </summary>
    public enum RecordForm
    {
        Ch3Rhythm1,
        Ch3Rhythm3,
        Ch6Rhythm1,
        Ch6Map,
        Ch12Rhythm,
        VetCh3Rhythm1,
        VetCh3Rhythm3,
        VetCh7,
        VetCh7Map,
    }

    /// <summary>
    /// Page shown after a recording (generalAutoReturn).
    /// </summary>
    public enum AutoReturnEnum
    {
        OFF = 0,
        WORKLIST = 1,
        REVIEW = 2,
    }

    public enum FilterMuscleEnum
    {
        OFF_Muscle = 0,
        ON_Muscle = 1,
    }
}
