using CommonLibs;
using ECG.Properties;
using System;

namespace ECG
{
    /// <summary>
    /// Public view of the ECG settings for the pages of this assembly and for the desktop program,
    /// since the generated Settings class is internal to this assembly. Each member reads or writes
    /// one setting of Settings.Default.
    /// </summary>
    public static class ECGSettings
    {
        /// <summary>
        /// Days back from today for each pacsWorklistDateRange index: today, 1 day, 3 days, 1 week
        /// and 1 month.
        /// </summary>
        private static readonly int[] _pacsDateRangeDays = { 0, 1, 3, 7, 30 };

        public static DateFormatEnum DateFormat
        {
            get { return (DateFormatEnum)Settings.Default.generalDateFormat; }
        }

        public static int Language
        {
            get { return Settings.Default.generalLanguage; }
        }

        /// <summary>
        /// The same setting as Language, under the name the desktop program uses.
        /// </summary>
        public static int UserLanguage
        {
            get { return Settings.Default.generalLanguage; }
        }

        public static int StartOption
        {
            get { return Settings.Default.generalStartOption; }
        }

        /// <summary>
        /// A nonzero securitySSO means single sign-on is on, as PeripheralsMonitor reads it.
        /// </summary>
        public static bool IsSingleSignOn
        {
            get { return Settings.Default.securitySSO != 0; }
        }

        /// <summary>
        /// securityAutoStandby holds minutes (0 is off); returned in milliseconds to compare with
        /// Utils.GetIdleTime.
        /// </summary>
        public static long StandbyTime
        {
            get { return Settings.Default.securityAutoStandby * 60000L; }
        }

        /// <summary>
        /// securityAutoShutdown holds minutes (0 is off); returned in milliseconds to compare with
        /// Utils.GetIdleTime.
        /// </summary>
        public static long ShutDownTime
        {
            get { return Settings.Default.securityAutoShutdown * 60000L; }
        }

        public static int FileServer
        {
            get { return Settings.Default.fileServer; }
        }

        public static int FileExport
        {
            get { return Settings.Default.fileExport; }
        }

        public static bool FileDeleteAfterExportServer
        {
            get { return Settings.Default.fileDeleteAfterExportServer; }
        }

        public static bool MaskingPatient
        {
            get { return Settings.Default.maskingPatient; }
        }

        public static bool MaskingHospital
        {
            get { return Settings.Default.maskingHospital; }
        }

        public static string PACSDeviceAETitle
        {
            get { return Settings.Default.pacsDeviceAETitle; }
        }

        public static string PACSWorklistAETitle
        {
            get { return Settings.Default.pacsWorklistAETitle; }
        }

        public static string PACSWorklistIP
        {
            get { return Settings.Default.pacsWorklistIP; }
        }

        public static string PACSWorklistPort
        {
            get { return Settings.Default.pacsWorklistPort; }
        }

        public static bool PACSAutoUpdateWorklist
        {
            get { return Settings.Default.pacsWorklistAutoUpdate; }
        }

        /// <summary>
        /// First day of the worklist query as a DICOM date (yyyyMMdd), pacsWorklistDateRange days
        /// back from today. An index outside the table queries today only.
        /// </summary>
        public static string PACSDateRangeStart
        {
            get
            {
                int range = Settings.Default.pacsWorklistDateRange;
                int days = (range >= 0 && range < _pacsDateRangeDays.Length) ? _pacsDateRangeDays[range] : 0;
                return DateTime.Today.AddDays(-days).ToString("yyyyMMdd");
            }
        }

        /// <summary>
        /// Last day of the worklist query as a DICOM date (yyyyMMdd): today.
        /// </summary>
        public static string PACSDateRangeEnd
        {
            get { return DateTime.Today.ToString("yyyyMMdd"); }
        }

        /// <summary>
        /// Saved at once, because the desktop page that edits it saves only its own settings.
        /// </summary>
        public static string HotLine1
        {
            get { return Settings.Default.hotline1; }
            set
            {
                Settings.Default.hotline1 = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Saved at once, as HotLine1.
        /// </summary>
        public static string HotLine2
        {
            get { return Settings.Default.hotline2; }
            set
            {
                Settings.Default.hotline2 = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Saves the ECG settings, for the desktop pages that edit them.
        /// </summary>
        public static void Save()
        {
            Settings.Default.Save();
        }
    }
}
