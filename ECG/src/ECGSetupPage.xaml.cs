/*
 * Builds an ECG settings page that themes itself when constructed, snapshots the persisted
 * application settings each time it loads, and saves the settings when it unloads. The constructor
 * fills the page's resource dictionary with theme brushes and check-box images, picking light or
 * dark values from the system mode. On load, the page copies the current settings into private
 * fields, syncs the background radio buttons, and disables combo boxes based on the user's role
 * and the vet flag. SetDefaultSettings overwrites the settings with defaults, and RestoreSettings
 * writes the load-time snapshot back; either change persists when the page saves on unload.
 */
using CommonLibs;
using System.Windows;
using System.Windows.Controls;

namespace ECG
{
    public partial class ECGSetupPage : Page
    {
        #region restore properties
        /// <summary>
        /// Set only by the constructor and read only by SetUserRestriction, which uses it to decide
        /// whether the real-time combo box stays enabled. It is not part of the snapshot.
        /// </summary>
        bool _isVet;
        /// <summary>
        /// Snapshot fields are filled by BackupSettings on every Loaded event. Until the first load
        /// they hold false or 0, so calling RestoreSettings before then would write those values
        /// back.
        /// </summary>
        bool _autoKeyPrintOut;
        bool _autoKeyStore;
        bool _autoKeyExport;
        bool _recordLeadFault;
        bool _recordQRSSound;
        bool _recordPreview;
        int _recordPreAcquisition;
        int _displayBackground;
        bool _displayDemo;

        int _filterBase;
        int _filterAC;
        int _filterLPF;
        int _filterMuscle;
        int _analysisLevel;
        int _analysisSTAnalysis;
        int _analysisRealTime;
        #endregion

        /// <summary>
        /// Tells AddResource how to convert its content string: as a brush colour, or as a file
        /// name in the white or black image folder.
        /// </summary>
        enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack,
        }

        /// <summary>
        /// Theme resources are added here, once per instance, because AddResource uses
        /// Resources.Add, which rejects a key that already exists. Doing this in Loaded, which can
        /// fire again after navigation, would fail on the second load.
        /// </summary>
        public ECGSetupPage(bool isVet = false )
        {
            InitializeComponent();
            InitializeTheme();

            _isVet = isVet;

            Loaded += ECGSetupPage_Loaded;
            Unloaded += ECGSetupPage_Unloaded;
        }

        void ECGSetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before anything on the page can change a setting, so RestoreSettings reverts to
            // the values present at the most recent load.
            BackupSettings();

            // displayBackground 0 selects grid and 1 selects black; any other value leaves both
            // radio buttons unchecked.
            gridRadioButton.IsChecked = (Properties.Settings.Default.displayBackground == 0);
            blackRadioButton.IsChecked = (Properties.Settings.Default.displayBackground == 1);

            SetUserRestriction();
        }

        void SetUserRestriction()
        {
            // Technologists can still see the filter and analysis values but cannot change them;
            // only IsEnabled changes, not the stored settings.
            if (ECGModule.User.Role == UserRoleEnum.Technologist)
            {
                baseComboBox.IsEnabled = false;
                acComboBox.IsEnabled = false;
                lpfComboBox.IsEnabled = false;
                muscleComboBox.IsEnabled = false;
                levelComboBox.IsEnabled = false;
                stAnalysisComboBox.IsEnabled = false;
                realtimeComboBox.IsEnabled = false;
            }
            // Applies regardless of role: outside vet mode the real-time combo box is always
            // disabled.
            if (!_isVet)
            {
                realtimeComboBox.IsEnabled = false;
            }
        }

        void ECGSetupPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Persists whatever the settings hold at unload, including edits, defaults or a
            // restored snapshot. To discard edits, call RestoreSettings before the page unloads.
            Properties.Settings.Default.Save();
        }

        void InitializeTheme()
        {
            if (Utils.IsDarkMode())
            {
                SetDarkTheme();
            }
            else
            {
                SetWhiteTheme();
            }
        }

        void SetWhiteTheme()
        {
            // Both theme methods add the same set of keys, so a key added to one theme must also
            // be added to the other or that theme will lack it.
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#758fa9");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");

            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#c7d4e1");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#99adc1");

            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#d6dbe9");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#cbd2e6");

            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#373c4a");

            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                // Unknown kinds are ignored silently and add nothing.
                default:
                    break;
                case ResourceEnum.ColorBrush:
                    // BrushConverter accepts both short ("#888") and long ("#ffffff") hex forms; a
                    // malformed string throws.
                    this.Resources.Add(name, new System.Windows.Media.BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    // Appends the file name to a pack URI inside the ECG assembly's
                    // Resources/White folder. The black case differs only in the folder.
                    this.Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// The same two keys and file names are used for both themes; the folder chosen by
        /// blackOrWhite decides which images are loaded.
        /// </summary>
        void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
        }

        void displayBackgroundRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The value is derived from gridRadioButton alone: checked grid gives 0, anything else
            // gives 1 (black), whichever radio button raised the event.
            Properties.Settings.Default.displayBackground = ((bool)!gridRadioButton.IsChecked ? 1 : 0);
        }

        /// <summary>
        /// Copies the same sixteen settings that RestoreSettings writes back. A new setting has to
        /// be added to both methods and to the fields.
        /// </summary>
        void BackupSettings()
        {
            _autoKeyPrintOut = Properties.Settings.Default.autoKeyPrintOut;
            _autoKeyStore = Properties.Settings.Default.autoKeyStore;
            _autoKeyExport = Properties.Settings.Default.autoKeyExport;
            _recordLeadFault = Properties.Settings.Default.recordLeadFault;
            _recordQRSSound = Properties.Settings.Default.recordQRSSound;
            _recordPreview = Properties.Settings.Default.recordPreview;
            _recordPreAcquisition = Properties.Settings.Default.recordPreAcquisition;
            _displayBackground = Properties.Settings.Default.displayBackground;
            _displayDemo = Properties.Settings.Default.displayDemo;
            _filterBase = Properties.Settings.Default.filterBase;
            _filterAC = Properties.Settings.Default.filterAC;
            _filterLPF = Properties.Settings.Default.filterLPF;
            _filterMuscle = Properties.Settings.Default.filterMuscle;
            _analysisLevel = Properties.Settings.Default.analysisLevel;
            _analysisSTAnalysis = Properties.Settings.Default.analysisSTAnalysis;
            _analysisRealTime = Properties.Settings.Default.analysisRealTime;
        }

        /// <summary>
        /// Saves at once, so the defaults persist even if the page is never unloaded. A later
        /// RestoreSettings still replaces them in memory, and the restored values are saved on
        /// unload.
        /// </summary>
        public void SetDefaultSettings()
        {
            Properties.Settings.Default.recordPreAcquisition = 0;
            Properties.Settings.Default.displayBackground = 0;

            // Technologists keep their current filter and analysis values, which matches their
            // combo boxes being disabled in SetUserRestriction.
            if (ECGModule.User.Role != UserRoleEnum.Technologist)
            {
                Properties.Settings.Default.filterBase = 2;
                Properties.Settings.Default.filterAC = 2;
                Properties.Settings.Default.filterLPF = 3;
                Properties.Settings.Default.filterMuscle = 0;
                Properties.Settings.Default.analysisLevel = 1;
                Properties.Settings.Default.analysisSTAnalysis = 0;
                Properties.Settings.Default.analysisRealTime = 0;
            }

            // These defaults are applied through the controls rather than by writing
            // Properties.Settings directly.
            autoPrint.IsChecked = false;
            autoStore.IsChecked = true;
            autoExport.IsChecked = false;

            recordLeadFault.IsChecked = true;
            recordQRSSound.IsChecked = true;
            recordPreview.IsChecked = true;

            // Grid checked corresponds to displayBackground 0, the value set above.
            gridRadioButton.IsChecked = true;
            blackRadioButton.IsChecked = false;

            displayDemo.IsChecked = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Writes the snapshot from the latest load back to the settings without saving; the save
        /// happens on unload. Controls are not updated here.
        /// </summary>
        public void RestoreSettings()
        {
            Properties.Settings.Default.autoKeyPrintOut = _autoKeyPrintOut;
            Properties.Settings.Default.autoKeyStore = _autoKeyStore;
            Properties.Settings.Default.autoKeyExport = _autoKeyExport;
            Properties.Settings.Default.recordLeadFault = _recordLeadFault;
            Properties.Settings.Default.recordQRSSound = _recordQRSSound;
            Properties.Settings.Default.recordPreview = _recordPreview;
            Properties.Settings.Default.recordPreAcquisition = _recordPreAcquisition;
            Properties.Settings.Default.displayBackground = _displayBackground;
            Properties.Settings.Default.displayDemo = _displayDemo;

            Properties.Settings.Default.filterBase = _filterBase;
            Properties.Settings.Default.filterAC = _filterAC;
            Properties.Settings.Default.filterLPF = _filterLPF;
            Properties.Settings.Default.filterMuscle = _filterMuscle;
            Properties.Settings.Default.analysisLevel = _analysisLevel;
            Properties.Settings.Default.analysisSTAnalysis = _analysisSTAnalysis;
            Properties.Settings.Default.analysisRealTime = _analysisRealTime;
        }
    }
}
