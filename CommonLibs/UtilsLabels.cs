namespace CommonLibs
{
    public static partial class Utils
    {
        /// <summary>
        /// The label at the value's place in the list the screens show; a value outside the list is labelled by its
        /// number, as in every helper here.
        /// </summary>
        static string LabelAt(int value, params string[] labels)
        {
            return value >= 0 && value < labels.Length ? labels[value] : value.ToString();
        }

        /// <summary>
        /// Baseline filter setting (filterBase).
        /// </summary>
        public static string BaseString(int value)
        {
            return GetFilterString((DspBaseFilterEnum)value);
        }

        /// <summary>
        /// AC filter setting (filterAC).
        /// </summary>
        public static string ACString(int value)
        {
            return GetFilterString((DspACFilterEnum)value);
        }

        /// <summary>
        /// Low-pass filter setting (filterLPF).
        /// </summary>
        public static string LPFString(int value)
        {
            return GetFilterString((DspLowPassFilterEnum)value);
        }

        public static string GetFilterString(DspBaseFilterEnum filter)
        {
            return LabelAt((int)filter, "Off", "0.05 Hz", "0.15 Hz", "0.5 Hz");
        }

        public static string GetFilterString(DspACFilterEnum filter)
        {
            return LabelAt((int)filter, "Off", "50 Hz", "60 Hz");
        }

        public static string GetFilterString(DspLowPassFilterEnum filter)
        {
            return LabelAt((int)filter, "40 Hz", "100 Hz", "150 Hz", "250 Hz");
        }

        /// <summary>
        /// File server setting (fileServer), as the file setup page names its choices.
        /// </summary>
        public static string SelectedServerString(int value)
        {
            return LabelAt(value, "None", "PACS", "GDT", "Web Server", "EMR/HIS", "OpenCardio IQ");
        }

        public static string FileFormatString(FileFormatEnum format)
        {
            return LabelAt((int)format, "DICOM", "XML", "MFER", "XML (Cloud)");
        }

        /// <summary>
        /// DICOM image format (fileDicomImageFormat).
        /// </summary>
        public static string DicomImageString(int value)
        {
            return LabelAt(value, "RAW", "GSPS");
        }

        /// <summary>
        /// Program language (generalLanguage).
        /// </summary>
        public static string LanguageString(int value)
        {
            return LabelAt(value, "English", "Korean");
        }

        /// <summary>
        /// Page shown at start (generalStartOption).
        /// </summary>
        public static string StartPageString(int value)
        {
            return LabelAt(value, "Home", "ECG", "File", "Patient", "Worklist");
        }

        /// <summary>
        /// Page returned to after a recording (generalAutoReturn).
        /// </summary>
        public static string AutoReturnPageString(int value)
        {
            return LabelAt(value, "Off", "Worklist", "Review");
        }

        /// <summary>
        /// .NET date pattern of a date order; an unknown order is day first.
        /// </summary>
        public static string GetDateFormat(DateFormatEnum format)
        {
            switch (format)
            {
                case DateFormatEnum.MMDDYYYY: return "MM/dd/yyyy";
                case DateFormatEnum.YYYYMMDD: return "yyyy/MM/dd";
                default: return "dd/MM/yyyy";
            }
        }

        public static string RaceLabelFrom(RaceEnum race)
        {
            return LabelAt((int)race, "Asian", "White", "Black", "Unknown");
        }

        /// <summary>
        /// Idle time in minutes (securityAutoStandby, securityAutoShutdown); 0 is off.
        /// </summary>
        public static string TimeString(int minutes)
        {
            return minutes > 0 ? minutes + " min" : LabelAt(minutes, "Off");
        }

        /// <summary>
        /// Log retention period (logRetentionPeriod); no screen names its values, so the number is shown.
        /// </summary>
        public static string RetentionPeriodString(int value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Resting print form (formRecord, formRecordVet) in RecordForm order, titled as the report titles them.
        /// </summary>
        public static string PrintFormString(int value)
        {
            return LabelAt(value, "3 Channel + 1 Rhythm", "3 Channel + 3 Rhythm", "6 Channel + 1 Rhythm", "6 Channel + ST Map",
                "12 Channel Rhythm", "3 Channel + 1 Rhythm", "3 Channel + 3 Rhythm", "7 Channel", "7 Channel + ST Map");
        }

        public static string LeadLabel(int lead)
        {
            return LabelAt(lead, "I", "II", "III", "aVR", "aVL", "aVF", "V1", "V2", "V3", "V4", "V5", "V6");
        }

        /// <summary>
        /// The vet pages' leads: the limb leads and one chest lead.
        /// </summary>
        public static string VetLeadLabel(int lead)
        {
            return LabelAt(lead, "I", "II", "III", "aVR", "aVL", "aVF", "V");
        }

        /// <summary>
        /// Beat form printed with the report (formBeat).
        /// </summary>
        public static string BeatFormString(int value)
        {
            return LabelAt(value, "None", "Vector", "Guide", "ST Map");
        }

        /// <summary>
        /// Days of the PACS worklist query (pacsWorklistDateRange), as ECGSettings.PACSDateRangeStart counts them.
        /// </summary>
        public static string PACSDateRangeString(int value)
        {
            return LabelAt(value, "Today", "1 day", "3 days", "1 week", "1 month");
        }

        /// <summary>
        /// DICOM store character set (pacsStoreCharSet); no screen names its values, so the number is shown.
        /// </summary>
        public static string CharSetLabelFrom(DicomCharsetEnum charset)
        {
            return ((int)charset).ToString();
        }

        /// <summary>
        /// GDT work type (gdtWorkType): 0 server (polls), 1 client.
        /// </summary>
        public static string GDTWorkTypeString(int value)
        {
            return LabelAt(value, "Server", "Client");
        }

        /// <summary>
        /// GDT date order (gdtDate).
        /// </summary>
        public static string DateString(int value)
        {
            return LabelAt(value, "DDMMYYYY", "MMDDYYYY", "YYYYMMDD");
        }

        /// <summary>
        /// GDT file name ending (gdtFileNameType).
        /// </summary>
        public static string GDTFormatString(int value)
        {
            return LabelAt(value, ".001", ".GDT", "_001.GDT");
        }

        public static string GenderLabelFrom(GenderEnum gender)
        {
            return LabelAt((int)gender, "Male", "Female", "Unknown");
        }

        /// <summary>
        /// Unit of an age, in the order of the age unit combo.
        /// </summary>
        public static string CalendarUnit(AgeEnum unit)
        {
            return LabelAt((int)unit, "Years", "Weeks", "Days");
        }

        public static string NeuteredLabelFrom(NeuteredEnum neutered)
        {
            return LabelAt((int)neutered, "Unknown", "Yes", "No");
        }

        public static string SpeciesLabelFrom(SpeciesEnum species)
        {
            return LabelAt((int)species, "Unknown", "Others", "Canine", "Feline", "Equine");
        }

        public static string BodyTypeLabelFrom(PetBodyTypeEnum bodyType)
        {
            return LabelAt((int)bodyType, "Unknown", "Small", "Medium", "Large");
        }

        /// <summary>
        /// No screen names the breeds, so the number is shown.
        /// </summary>
        public static string BreedsLabelFrom(BreedsEnum breeds)
        {
            return ((int)breeds).ToString();
        }

        public static string HeightUnitLabelFrom(HeightEnum unit)
        {
            return LabelAt((int)unit, "cm", "ft/in");
        }

        public static string WeightUnitLabelFrom(WeightEnum unit)
        {
            return LabelAt((int)unit, "kg", "lbs");
        }

        /// <summary>
        /// Name of a real-time arrhythmia code of the human analysis.
        /// </summary>
        public static string DiagnosisLabelFrom(ArrhythmiaEnum arrhythmia)
        {
            switch (arrhythmia)
            {
                case ArrhythmiaEnum.PB: return "Pause";
                case ArrhythmiaEnum.IRR: return "Irregular rhythm";
                case ArrhythmiaEnum.RST: return "R on T";
                case ArrhythmiaEnum.BG: return "Bigeminy";
                case ArrhythmiaEnum.TRI: return "Trigeminy";
                case ArrhythmiaEnum.CPL: return "Couplet";
                case ArrhythmiaEnum.SHR: return "Short run";
                case ArrhythmiaEnum.VTC: return "Ventricular tachycardia";
                case ArrhythmiaEnum.ACV: return "Accelerated ventricular rhythm";
                case ArrhythmiaEnum.PVC: return "Premature ventricular contraction";
                case ArrhythmiaEnum.ASY: return "Asystole";
                case ArrhythmiaEnum.SVB: return "Ventricular bradycardia";
                case ArrhythmiaEnum.PM: return "Pacemaker";
                case ArrhythmiaEnum.USR: return "User event";
                default: return ((int)arrhythmia).ToString();
            }
        }

        /// <summary>
        /// Name of a real-time arrhythmia code of the vet analysis; 15 is the user event.
        /// </summary>
        public static string DiagnosisLabelFrom(ArrhythmiaEnumVet arrhythmia)
        {
            switch (arrhythmia)
            {
                case ArrhythmiaEnumVet.IRG: return "Irregular rhythm";
                case ArrhythmiaEnumVet.BRA: return "Bradycardia";
                case ArrhythmiaEnumVet.TAC: return "Tachycardia";
                case ArrhythmiaEnumVet.PVC: return "Premature ventricular contraction";
                case ArrhythmiaEnumVet.RON: return "R on T";
                case ArrhythmiaEnumVet.TRI: return "Trigeminy";
                case ArrhythmiaEnumVet.PB: return "Pause";
                case ArrhythmiaEnumVet.BIG: return "Bigeminy";
                case ArrhythmiaEnumVet.CPL: return "Couplet";
                case ArrhythmiaEnumVet.SR: return "Short run";
                case ArrhythmiaEnumVet.ACVP: return "Accelerated ventricular rhythm";
                case ArrhythmiaEnumVet.SVB: return "Ventricular bradycardia";
                case ArrhythmiaEnumVet.VF: return "Ventricular fibrillation";
                case ArrhythmiaEnumVet.VT: return "Ventricular tachycardia";
                case ArrhythmiaEnumVet.ASY: return "Asystole";
                case (ArrhythmiaEnumVet)ArrhythmiaEnum.USR: return "User event";
                default: return ((int)arrhythmia).ToString();
            }
        }
    }
}
