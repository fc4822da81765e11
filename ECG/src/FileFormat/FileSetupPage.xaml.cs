/*
 * Settings page for choosing a file server, an export target and DICOM color options, all kept in
 * Settings.Default. Loading the page snapshots the current values into private fields and sets the
 * radio buttons and enabled states; the Checked handlers then write each choice straight into
 * Settings.Default and save at once. RestoreSettings copies the snapshot back, and
 * SetDefaultSettings writes defaults and takes a new snapshot, so a later restore returns to those
 * defaults. Server changes also open or close the GDT and worklist sessions held by ECGModule, and
 * theme brushes and images are added to the page resources in the constructor.
 */
using CommonLibs;
using ECG.Properties;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ECG.FileFormat
{
    /// <summary>
    /// FileSetupPage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FileSetupPage : Page
    {
        /// <summary>
        /// When false, the Loaded handler hides the OpenCardio server option.
        /// </summary>
        private bool _isVet;
        /// <summary>
        /// The fields below form the snapshot taken by BackupSettings and written back by
        /// RestoreSettings; the server and export radio buttons are set from them, not from the
        /// live settings.
        /// </summary>
        private int _fileServer;             // nETumgebung    의 변경
        private int _fileExport;             // Datenaustausch 
        private int _fileExportFormat;       // Datenaustausch->수출format(XML)
        private bool _fileDeleteAfterExportServer;   // nur für Export Server
        private int _fileDicomRGB;           // DICOM 컬러형식
        private int _fileDicomImageFormat;   // DICOM 이미지 형식
        private string? _fileDicomWindowWidth;  // DICOM 창 폭
        private string? _fileDicomWindowCenter; // DICOM 창 중심점
        private string? _fileExportPath;     //  수출경로

        /// <summary>
        /// Chooses how AddResource turns its content string into a resource: a brush from a color
        /// string, or an image from the White or Black resource folder.
        /// </summary>
        private enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        public FileSetupPage(bool isVet = false)
        {
            _isVet = isVet;

            InitializeComponent();
            // Must run after InitializeComponent and only once per instance, because AddResource
            // uses Resources.Add, which throws when a key is already present.
            InitializeTheme();

            this.Loaded += FileSetupPage_Loaded;
            this.Unloaded += FileSetupPage_Unloaded;
        }

        /// <summary>
        /// Runs on every load; the snapshot is taken first because the two select-button updates
        /// read the snapshot fields, while the setup button and export options read the live
        /// settings.
        /// </summary>
        private void FileSetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            BackupSettings();

            UpdateSetupButton();
            UpdateFileServerSelectButton();
            UpdateExportSelectButton();
            UpdateExportOptionUIs();
            SetUserRestriction();
            if (!_isVet)
                this.openCardioButton.Visibility = System.Windows.Visibility.Collapsed;
        }
        /// <summary>
        /// Service and technical engineer roles cannot change the DICOM image format or window
        /// values; for other roles these controls keep the state set in the page markup.
        /// </summary>
        void SetUserRestriction()
        {
            if (ECGModule.User.Role == UserRoleEnum.ServiceEngineer || ECGModule.User.Role == UserRoleEnum.TechnicalEngineer)
            {
                this.imageFormatComboBox.IsEnabled = false;
                this.windowWidthTextBox.IsEnabled = false;
                this.windowCenterTextBox.IsEnabled = false;
            }
        }
        /// <summary>
        /// Saving here also persists changes not saved when made, such as a folder chosen with the
        /// path button or values put back by RestoreSettings.
        /// </summary>
        private void FileSetupPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Settings.Default.Save();
        }

        /// <summary>
        /// Maps the checked button's name to a server type, with any unrecognized name falling back
        /// to no server, then saves and brings the GDT and worklist sessions in line with the new
        /// choice.
        /// </summary>
        private void radioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton? radioButton = sender as RadioButton;
            Settings settings = Settings.Default;

            switch (radioButton!.Name)
            {
                case "noneButton":
                    settings.fileServer = (int)FileformatType.NO_SERVER;
                    break;
                case "pacsButton":
                    settings.fileServer = (int)FileformatType.PACS_SERVER;
                    break;
                case "gdtButton":
                    settings.fileServer = (int)FileformatType.GDT_SERVER;
                    break;
                case "webServerButton":
                    settings.fileServer = (int)FileformatType.WEB_SERVER;
                    break;
                case "emrhisButton":
                    settings.fileServer = (int)FileformatType.EMR_HIS_SERVER;
                    break;
                case "openCardioButton":
                    settings.fileServer = (int)FileformatType.OPEN_CARDIO_IQ_SERVER;
                    break;
                default:
                    settings.fileServer = (int)FileformatType.NO_SERVER;
                    break;
            }

            UpdateSetupButton();

            Settings.Default.Save();

            setOnOffGDTServer();
            setOnOffCYSAVEX();
        }

        /// <summary>
        /// Setup is available for every server type except none.
        /// </summary>
        private void UpdateSetupButton()
        {
            setupButton.IsEnabled = Settings.Default.fileServer != (int)FileformatType.NO_SERVER;
        }

        /// <summary>
        /// Checks the button whose type equals the snapshot value; a stored value matching none of
        /// the six types leaves all of them unchecked.
        /// </summary>
        private void UpdateFileServerSelectButton()
        {
            noneButton.IsChecked = _fileServer == (int)FileformatType.NO_SERVER;
            pacsButton.IsChecked = _fileServer == (int)FileformatType.PACS_SERVER;
            gdtButton.IsChecked = _fileServer == (int)FileformatType.GDT_SERVER;
            webServerButton.IsChecked = _fileServer == (int)FileformatType.WEB_SERVER;
            emrhisButton.IsChecked = _fileServer == (int)FileformatType.EMR_HIS_SERVER;
            openCardioButton.IsChecked = _fileServer == (int)FileformatType.OPEN_CARDIO_IQ_SERVER;
        }

        private void setupButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecks the button itself so it does not stay shown as selected after the dialog
            // closes.
            setupButton.IsChecked = false;

            // Opens the modal setup window for the first checked server button in this order; with
            // none of them checked nothing opens.
            if (pacsButton.IsChecked!.Value)
            {
                PACSSetupWindow pacsWindow = new PACSSetupWindow();
                pacsWindow.ShowDialog();
            }
            else if (gdtButton.IsChecked!.Value)
            {
                GDTSetupWindow gdtWindow = new GDTSetupWindow();
                gdtWindow.ShowDialog();
            }
            else if (webServerButton.IsChecked!.Value)
            {
                WebServerSetupWindow webServerWindow = new WebServerSetupWindow();
                webServerWindow.ShowDialog();
            }
            else if (emrhisButton.IsChecked!.Value)
            {
                EMRSetupWindow window = new EMRSetupWindow();
                window.ShowDialog();
            }
            else if (openCardioButton.IsChecked!.Value)
            {
                OpenCardioIQSetupWindow openCardioIQWindow = new OpenCardioIQSetupWindow();
                openCardioIQWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Unknown button names fall back to server export; the option controls are refreshed from
        /// the value just written before it is saved.
        /// </summary>
        private void exportButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton? radioButton = sender as RadioButton;
            Settings settings = Settings.Default;

            switch (radioButton!.Name)
            {
                case "exportServerButton":
                    settings.fileExport = (int)DataTransferType.Export_Server;
                    break;
                case "exportUSBButton":
                    settings.fileExport = (int)DataTransferType.Export_USB;
                    break;
                default:
                    settings.fileExport = (int)DataTransferType.Export_Server;
                    break;
            }

            UpdateExportOptionUIs();

            Settings.Default.Save();
        }

        /// <summary>
        /// USB export enables the format choice, the path box and the path button; server export
        /// enables only automatic deletion.
        /// </summary>
        private void UpdateExportOptionUIs()
        {
            formatComboBox.IsEnabled = Settings.Default.fileExport == (int)DataTransferType.Export_USB;
            autoDelete.IsEnabled = Settings.Default.fileExport == (int)DataTransferType.Export_Server;
            exportPathBox.IsEnabled = Settings.Default.fileExport == (int)DataTransferType.Export_USB;
            pathButton.IsEnabled = Settings.Default.fileExport == (int)DataTransferType.Export_USB;
        }

        /// <summary>
        /// Like the server buttons, these are set from the snapshot taken on load.
        /// </summary>
        private void UpdateExportSelectButton()
        {
            exportServerButton.IsChecked = _fileExport == (int)DataTransferType.Export_Server;
            exportUSBButton.IsChecked = _fileExport == (int)DataTransferType.Export_USB;
        }


        /// <summary>
        /// Maps the DICOM color button to RGB or BGR, using RGB for any other name, and saves at
        /// once.
        /// </summary>
        private void dicomButton_Checked(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as RadioButton;
            var settings = Settings.Default;

            switch (radioButton!.Name)
            {
                case "dicomRGBButton":
                    settings.fileDicomRGB = (int)DicomColorFormat.COLOR_RGB;
                    break;
                case "dicomBGRButton":
                    settings.fileDicomRGB = (int)DicomColorFormat.COLOR_BGR;
                    break;
                default:
                    settings.fileDicomRGB = (int)DicomColorFormat.COLOR_RGB;
                    break;
            }

            Settings.Default.Save();
        }

        /// <summary>
        /// TextBox 숫자입력 Validation
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Marks the input handled, which blocks it, when the typed text holds any character
            // outside 0-9: "42" passes, "4a" is blocked. Only the text of each input event is
            // checked, not the box's whole content.
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

#region Check for theme  
        /// <summary>
        /// Chooses one of two resource sets from the system dark-mode check; both add the same
        /// brush and image keys, so each key exists whichever theme is chosen.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#758fa9");

            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SettingsFrDisable", "#d9e1e7");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");

            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#7e98b2");


            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#c7d4e1");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#99adc1");

            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#b1b8cc");

            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "SettingsFrDisable", "#b1b8cc");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#111319");

            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#cbd2e6");

            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#70788e");


            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#373c4a");

            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Brush strings are parsed by BrushConverter, which takes both six-digit and short forms
        /// such as "#888"; image names are appended to a pack URI in the ECG assembly's
        /// Resources/White or Resources/Black folder. Each key can be added once per page, as
        /// Resources.Add rejects duplicates.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// The same file names serve both themes; only the folder picked by the enum value differs.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "ButtonEU", "button-200-x-40-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-200-x-40-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-200-x-40-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-200-x-40-disable.png");

            AddResource(blackOrWhite, "PathButtonEU", "save-path-default.png");
            AddResource(blackOrWhite, "PathButtonEC", "save-path-select.png");
            AddResource(blackOrWhite, "PathButtonO", "save-path-over.png");
            AddResource(blackOrWhite, "PathButtonD", "save-path-disable.png");
        }

#endregion

        /// <summary>
        /// Copies the live values into the snapshot; called on each load and after defaults are
        /// applied.
        /// </summary>
        private void BackupSettings()
        {
            _fileServer = Settings.Default.fileServer;
            _fileExport = Settings.Default.fileExport;
            _fileExportFormat = Settings.Default.fileExportFormat;
            _fileExportPath = Settings.Default.fileExportPath;
            _fileDeleteAfterExportServer = Settings.Default.fileDeleteAfterExportServer;
            _fileDicomRGB = Settings.Default.fileDicomRGB;
            _fileDicomImageFormat = Settings.Default.fileDicomImageFormat;
            _fileDicomWindowWidth = Settings.Default.fileDicomWindowWidth;
            _fileDicomWindowCenter = Settings.Default.fileDicomWindowCenter;
        }

        /// <summary>
        /// Writes and saves the defaults, then re-snapshots so a later RestoreSettings returns to
        /// these defaults instead of the values seen on load; the radio buttons are refreshed from
        /// the new snapshot and the auto-delete box is cleared directly.
        /// </summary>
        public void SetDefaultSettings()
        {
            Settings.Default.fileServer = (int)FileformatType.NO_SERVER;
            Settings.Default.fileExport = (int)DataTransferType.Export_Server;
            Settings.Default.fileExportFormat = (int)FileFormatEnum.HDD_KOSMOS;
            Settings.Default.fileExportPath = null;
            Settings.Default.fileDeleteAfterExportServer = false;
            Settings.Default.fileDicomRGB = (int)DicomColorFormat.COLOR_RGB;
            Settings.Default.fileDicomImageFormat = (int)DicomImageFormatEnum.Raw;
            Settings.Default.fileDicomWindowWidth = "256";
            Settings.Default.fileDicomWindowCenter = "128";
            Settings.Default.Save();

            BackupSettings();
            UpdateFileServerSelectButton();
            UpdateExportSelectButton();
            autoDelete.IsChecked = false;
        }

        /// <summary>
        /// Starts the folder dialog at the stored path; cancelling keeps the old path. The chosen
        /// path is not saved here but by a later save, such as the one on unload.
        /// </summary>
        private void pathButton_Click(object sender, RoutedEventArgs e)
        {
            pathButton.IsChecked = false;

            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.SelectedPath = Settings.Default.fileExportPath;

            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            Settings.Default.fileExportPath = folderDialog.SelectedPath;
        }

        /// <summary>
        /// Puts the snapshot back into Settings.Default without saving, then re-syncs the sessions
        /// because the server type may have changed.
        /// </summary>
        public void RestoreSettings()
        {
            Settings.Default.fileServer = _fileServer;
            Settings.Default.fileExport = _fileExport;
            Settings.Default.fileExportFormat = _fileExportFormat;
            Settings.Default.fileExportPath = _fileExportPath;
            Settings.Default.fileDeleteAfterExportServer = _fileDeleteAfterExportServer;
            Settings.Default.fileDicomRGB = _fileDicomRGB;
            Settings.Default.fileDicomImageFormat = _fileDicomImageFormat;
            Settings.Default.fileDicomWindowWidth = _fileDicomWindowWidth;
            Settings.Default.fileDicomWindowCenter = _fileDicomWindowCenter;

            setOnOffGDTServer();
            setOnOffCYSAVEX();
        }

        /// <summary>
        /// Opens the GDT session with the stored gdtDate when GDT is the server and closes it for
        /// every other choice, on each call even if the server did not change.
        /// </summary>
        private void setOnOffGDTServer()
        {
            if (Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
                ECGModule.GdtSessionOpen(Settings.Default.gdtDate);
            else
                ECGModule.GdtSessionClose();
        }

        /// <summary>
        /// The worklist session opens only for the EMR/HIS server with bwcUse set; any other
        /// combination closes it.
        /// </summary>
        private void setOnOffCYSAVEX()
        {
            if (Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER &&
                Settings.Default.bwcUse == true)
                ECGModule.OCXWorklistSessionOpen();
            else
                ECGModule.OCXWorklistSessionClose();
        }
    }
}
