namespace CommonLibs
{
    public static partial class Utils
    {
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

        /// <summary>
        /// Label of a baseline filter; a value outside the known ones is labelled by its number, as in every helper here.
        /// </summary>
        public static string GetFilterString(DspBaseFilterEnum filter)
        {
            switch (filter)
            {
                case DspBaseFilterEnum.Off: return "Off";
                case DspBaseFilterEnum.Hz0_05: return "0.05 Hz";
                case DspBaseFilterEnum.Hz0_15: return "0.15 Hz";
                case DspBaseFilterEnum.Hz0_5: return "0.5 Hz";
                default: return ((int)filter).ToString();
            }
        }

        /// <summary>
        /// Label of an AC (mains) filter.
        /// </summary>
        public static string GetFilterString(DspACFilterEnum filter)
        {
            switch (filter)
            {
                case DspACFilterEnum.Off: return "Off";
                case DspACFilterEnum.Hz50: return "50 Hz";
                case DspACFilterEnum.Hz60: return "60 Hz";
                default: return ((int)filter).ToString();
            }
        }

        /// <summary>
        /// Label of a low-pass filter.
        /// </summary>
        public static string GetFilterString(DspLowPassFilterEnum filter)
        {
            switch (filter)
            {
                case DspLowPassFilterEnum.Hz40: return "40 Hz";
                case DspLowPassFilterEnum.Hz100: return "100 Hz";
                case DspLowPassFilterEnum.Hz150: return "150 Hz";
                case DspLowPassFilterEnum.Hz250: return "250 Hz";
                default: return ((int)filter).ToString();
            }
        }

        /// <summary>
        /// The connected server (fileServer): 0 none, 1 PACS, 2 GDT, 3 web, 4 EMR/HIS, 5 OpenCardio IQ.
        /// </summary>
        public static string SelectedServerString(int value)
        {
            switch (value)
            {
                case 0: return "None";
                case 1: return "PACS";
                case 2: return "GDT";
                case 3: return "Web Server";
                case 4: return "EMR/HIS";
                case 5: return "OpenCardio IQ";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Export file format (fileExportFormat, gdtFormat, emrFormat).
        /// </summary>
        public static string FileFormatString(FileFormatEnum format)
        {
            switch (format)
            {
                case FileFormatEnum.HDD_DICOM: return "DICOM";
                case FileFormatEnum.HDD_KOSMOS: return "XML";
                case FileFormatEnum.HDD_MFER: return "MFER";
                case FileFormatEnum.HDD_XMLCLOUD: return "XML (Cloud)";
                default: return ((int)format).ToString();
            }
        }

        /// <summary>
        /// DICOM image format (fileDicomImageFormat), as DicomImageFormatEnum.
        /// </summary>
        public static string DicomImageString(int value)
        {
            switch ((DicomImageFormatEnum)value)
            {
                case DicomImageFormatEnum.Raw: return "RAW";
                case DicomImageFormatEnum.Gsps: return "GSPS";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Program language (generalLanguage); 1 is the Korean manual's setting.
        /// </summary>
        public static string LanguageString(int value)
        {
            switch (value)
            {
                case 0: return "English";
                case 1: return "Korean";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Page opened at start (generalStartOption); 0 opens the home window.
        /// </summary>
        public static string StartPageString(int value)
        {
            switch (value)
            {
                case 0: return "Home";
                case 1: return "ECG";
                case 2: return "File";
                case 3: return "Patient";
                case 4: return "Worklist";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Page returned to after a recording (generalAutoReturn); 0 stays on the page.
        /// </summary>
        public static string AutoReturnPageString(int value)
        {
            switch (value)
            {
                case 0: return "Off";
                case 1: return "Worklist";
                case 2: return "Review";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// .NET date pattern of a date order, for ToString and ParseExact; an unknown order is day first.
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

        /// <summary>
        /// Race, as the patient window shows it.
        /// </summary>
        public static string RaceLabelFrom(RaceEnum race)
        {
            switch (race)
            {
                case RaceEnum.Asian: return "Asian";
                case RaceEnum.White: return "White";
                case RaceEnum.Black: return "Black";
                case RaceEnum.NA: return "Unknown";
                default: return ((int)race).ToString();
            }
        }

        /// <summary>
        /// Idle time in minutes (securityAutoStandby, securityAutoShutdown); 0 is off.
        /// </summary>
        public static string TimeString(int minutes)
        {
            if (minutes == 0) return "Off";
            if (minutes > 0) return minutes + " min";
            return minutes.ToString();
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
            switch (value)
            {
                case 0: return "3 Channel + 1 Rhythm";
                case 1: return "3 Channel + 3 Rhythm";
                case 2: return "6 Channel + 1 Rhythm";
                case 3: return "6 Channel + ST Map";
                case 4: return "12 Channel Rhythm";
                case 5: return "3 Channel + 1 Rhythm";
                case 6: return "3 Channel + 3 Rhythm";
                case 7: return "7 Channel";
                case 8: return "7 Channel + ST Map";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Name of a lead of the 12-lead set.
        /// </summary>
        public static string LeadLabel(int lead)
        {
            switch (lead)
            {
                case 0: return "I";
                case 1: return "II";
                case 2: return "III";
                case 3: return "aVR";
                case 4: return "aVL";
                case 5: return "aVF";
                case 6: return "V1";
                case 7: return "V2";
                case 8: return "V3";
                case 9: return "V4";
                case 10: return "V5";
                case 11: return "V6";
                default: return lead.ToString();
            }
        }

        /// <summary>
        /// Name of a lead of the vet 7-lead set, whose one chest lead is V.
        /// </summary>
        public static string VetLeadLabel(int lead)
        {
            switch (lead)
            {
                case 0: return "I";
                case 1: return "II";
                case 2: return "III";
                case 3: return "aVR";
                case 4: return "aVL";
                case 5: return "aVF";
                case 6: return "V";
                default: return lead.ToString();
            }
        }

        /// <summary>
        /// Beat form figure (formBeat): None, Vector, Guide, ST Map.
        /// </summary>
        public static string BeatFormString(int value)
        {
            switch (value)
            {
                case 0: return "None";
                case 1: return "Vector";
                case 2: return "Guide";
                case 3: return "ST Map";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Worklist query range (pacsWorklistDateRange): today, 1 day, 3 days, 1 week, 1 month back.
        /// </summary>
        public static string PACSDateRangeString(int value)
        {
            switch (value)
            {
                case 0: return "Today";
                case 1: return "1 day";
                case 2: return "3 days";
                case 3: return "1 week";
                case 4: return "1 month";
                default: return value.ToString();
            }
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
            switch (value)
            {
                case 0: return "Server";
                case 1: return "Client";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// GDT date order (gdtDate), as DateFormatEnum.
        /// </summary>
        public static string DateString(int value)
        {
            switch ((DateFormatEnum)value)
            {
                case DateFormatEnum.DDMMYYYY: return "DDMMYYYY";
                case DateFormatEnum.MMDDYYYY: return "MMDDYYYY";
                case DateFormatEnum.YYYYMMDD: return "YYYYMMDD";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// GDT file name ending (gdtFileNameType).
        /// </summary>
        public static string GDTFormatString(int value)
        {
            switch (value)
            {
                case 0: return ".001";
                case 1: return ".GDT";
                case 2: return "_001.GDT";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Gender, as the patient and pet windows show it.
        /// </summary>
        public static string GenderLabelFrom(GenderEnum gender)
        {
            switch (gender)
            {
                case GenderEnum.Male: return "Male";
                case GenderEnum.Female: return "Female";
                case GenderEnum.NA: return "Unknown";
                default: return ((int)gender).ToString();
            }
        }

        /// <summary>
        /// Unit of an age, in the order of the age unit combo: years, weeks, days.
        /// </summary>
        public static string CalendarUnit(AgeEnum unit)
        {
            switch ((int)unit)
            {
                case 0: return "Years";
                case 1: return "Weeks";
                case 2: return "Days";
                default: return ((int)unit).ToString();
            }
        }

        /// <summary>
        /// In the order of the pet window's combo: unknown, yes, no.
        /// </summary>
        public static string NeuteredLabelFrom(NeuteredEnum neutered)
        {
            switch ((int)neutered)
            {
                case 0: return "Unknown";
                case 1: return "Yes";
                case 2: return "No";
                default: return ((int)neutered).ToString();
            }
        }

        /// <summary>
        /// Species, in the pet window's words.
        /// </summary>
        public static string SpeciesLabelFrom(SpeciesEnum species)
        {
            switch (species)
            {
                case SpeciesEnum.Dog: return "Canine";
                case SpeciesEnum.Cat: return "Feline";
                case SpeciesEnum.Horse: return "Equine";
                default: return ((int)species).ToString();
            }
        }

        /// <summary>
        /// In the order of the pet window's combo: unknown, small, medium, large.
        /// </summary>
        public static string BodyTypeLabelFrom(PetBodyTypeEnum bodyType)
        {
            switch ((int)bodyType)
            {
                case 0: return "Unknown";
                case 1: return "Small";
                case 2: return "Medium";
                case 3: return "Large";
                default: return ((int)bodyType).ToString();
            }
        }

        /// <summary>
        /// No screen names the breeds, so the number is shown.
        /// </summary>
        public static string BreedsLabelFrom(BreedsEnum breeds)
        {
            return ((int)breeds).ToString();
        }

        /// <summary>
        /// Height unit, as generalHeightUnit: 0 cm, 1 feet and inches.
        /// </summary>
        public static string HeightUnitLabelFrom(HeightEnum unit)
        {
            switch ((int)unit)
            {
                case 0: return "cm";
                case 1: return "ft/in";
                default: return ((int)unit).ToString();
            }
        }

        /// <summary>
        /// Weight unit, as generalWeightUnit: 0 kg, 1 pounds.
        /// </summary>
        public static string WeightUnitLabelFrom(WeightEnum unit)
        {
            switch ((int)unit)
            {
                case 0: return "kg";
                case 1: return "lbs";
                default: return ((int)unit).ToString();
            }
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
