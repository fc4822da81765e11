/*
 * Provides the setup dialog for GDT file exchange, whose code reads and writes the gdt values in
 * Settings.Default directly while the window is open. On construction it derives a scale factor
 * from the primary screen size, builds the window, loads a light or dark set of brushes and
 * images, and snapshots the current settings. On Loaded it centres itself over the main window,
 * syncs the work-type radio buttons, shows the derived exchange file name and locks the form for
 * users who are not developers or admins. Cancel or Escape restores the snapshot, while OK
 * validates, stores the password, saves and opens a GDT session.
 */
using CommonLibs;
using ECG.Properties;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ECG.FileFormat
{
    /// <summary>
    /// GDTSetupWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class GDTSetupWindow : Window
    {
        /// <summary>
        /// Both scale properties default to 1.0 and pass every assignment through
        /// OnCoerceScaleValue, so NaN becomes 1.0 and anything smaller becomes at least 0.1.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
           DependencyProperty.Register("ScaleX", typeof(double), typeof(GDTSetupWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public static readonly DependencyProperty ScaleYProperty =
           DependencyProperty.Register("ScaleY", typeof(double), typeof(GDTSetupWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Snapshot of the gdt settings taken by BackupSettings and written back by
        /// RestoreSettings; the password is kept in the same stored form as
        /// Settings.Default.gdtPassword.
        /// </summary>
        private int _workType;
        private string _path;
        private string _id;
        private string _passwd;
        private int _dateType;
        private int _fileFormat;
        private string _importName;
        private string _importShort;
        private string _exportName;
        private string _exportShort;
        private int _fileNameType;

        /// <summary>
        /// Tells AddResource how to convert its content string: into a colour brush, or into an
        /// image loaded from the White or Black resource folder.
        /// </summary>
        enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        public GDTSetupWindow()
        {
            // Scale is set before InitializeComponent so ScaleX and ScaleY already hold their
            // values when the XAML is built.
            InitializeScale();
            InitializeComponent();
            // The theme is added once per window, because ResourceDictionary.Add throws if a key
            // is added a second time.
            InitializeTheme();
            // Must run after InitializeComponent, since it writes to passwordBox, which is null
            // until the XAML has been loaded.
            BackupSettings();
        }

        private void gdtSetupWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape behaves like Cancel, putting back the snapshot so edits made in the
                // dialog are not kept.
                RestoreSettings();
                Close();
            }
        }

        private void gdtSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            double left = Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;

            // Centres the scaled width over the main window; for example, a main window at left 0
            // and width 1920 with ActualWidth 800 and ScaleX 1 gives Left = 0 + (1920 - 800) / 2 =
            // 560.
            Left = left + (width - (this.ActualWidth * ScaleX)) / 2.0;
            // Centres vertically in the same way, then moves the window down by a further 100
            // units times ScaleY.
            Top = top + (height - (this.ActualHeight * ScaleY)) / 2.0 + (100.0 * ScaleY);

            InitializeWorkType();
            SetGDTFileNameType(Settings.Default.gdtEMRShort, Settings.Default.gdtDeviceShort);
            SetUserRestriction();
        }

        /// <summary>
        /// The radio buttons are set from the stored work type here; setting one checked raises
        /// WorkTypeButton_Checked, which writes the same value back.
        /// </summary>
        private void InitializeWorkType()
        {
            wtServerButton.IsChecked = Settings.Default.gdtWorkType == 0;
            wtClientButton.IsChecked = Settings.Default.gdtWorkType == 1;
        }

        /// <summary>
        /// Builds the shown file name from the receiver and sender short codes; for example "AB"
        /// and "CD" give "ABCD.001" for type 0, "ABCD.GDT" for type 1, and "ABCD_001.GDT" for any
        /// other type.
        /// </summary>
        private void SetGDTFileNameType(string rcv, string snd)
        {
            // If either code is empty the text is left unchanged, so it keeps the last name that
            // was built.
            if (rcv.Length > 0 && snd.Length > 0)
            {
                string fileName;

                switch (Settings.Default.gdtFileNameType)
                {
                    case 0:
                        fileName = rcv + snd + ".001"; break;
                    case 1:
                        fileName = rcv + snd + ".GDT"; break;
                    default:
                        fileName = rcv + snd + "_001.GDT"; break;
                }

                // TextChanged can fire while InitializeComponent is still running, before
                // fileNameType has been assigned.
                if (fileNameType != null)
                {
                    fileNameType.Text = fileName;
                }
            }
        }

        private void SetUserRestriction()
        {
            // Only DEVELOPER and ADMIN roles may edit; for other users the settings grid and the
            // Default button are disabled, while OK and Cancel stay usable.
            if (ECGModule.User.Role != UserRoleEnum.DEVELOPER && ECGModule.User.Role != UserRoleEnum.ADMIN)
            {                
                gridPanel.IsEnabled = false;
                DefaultButton.IsEnabled = false;
            }
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        /// <summary>
        /// Static coerce callback that forwards to the virtual instance overload when the target is
        /// this window type and otherwise returns the value unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            GDTSetupWindow window = o as GDTSetupWindow;

            if (window != null)
            {
                return window.OnCoerceScaleValue((double)value);
            }

            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            GDTSetupWindow window = o as GDTSetupWindow;

            if (window != null)
            {
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        /// <summary>
        /// Coerces a scale value: for example, 0.05 becomes 0.1, 0.7 stays 0.7 and NaN becomes 1.0.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
            {
                return 1.0;
            }
            else
            {
                value = Math.Max(0.1, value);

                return value;
            }
        }

        protected virtual void OnScaleValueChanged(
            double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Recomputes the scale whenever the DPI changes, using the same formula as
        /// InitializeScale.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);

            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        private void InitializeScale()
        {
            VisualTreeHelper.GetDpi(this);

            // The scale is the ratio of the primary screen size to 1920 x 1080, capped at 1.0; for
            // example, 1366 x 768 gives about 0.711 on each axis, and 2560 x 1440 gives 1.0.
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        /// <summary>
        /// Utils.IsDarkMode decides which of the two resource sets is added.
        /// </summary>
        private void InitializeTheme()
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

        /// <summary>
        /// Adds the same set of brush keys as SetDarkTheme with light colours, followed by the
        /// images from the White folder.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#d9e1e7");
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
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#737a8e");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#272b36");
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
        /// Converts content according to the resource kind and stores it in this window's resources
        /// under name.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    // BrushConverter turns a hex string such as "#ffffff" into a brush.
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;

                case ResourceEnum.PngImageWhite:
                    // Image paths are pack URIs into the ECG assembly, built from the theme folder
                    // plus the file name.
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;

                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// Adds the check, verify and button images from the folder that matches the theme, using
        /// the same keys for both themes.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "VerifyEU", "button-200-x-40-default.png");
            AddResource(blackOrWhite, "VerifyEC", "button-200-x-40-select.png");
            AddResource(blackOrWhite, "VerifyO", "button-200-x-40-over.png");
            AddResource(blackOrWhite, "VerifyD", "button-200-x-40-disable.png");
            AddResource(blackOrWhite, "ButtonEU", "button-208-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-208-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-208-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-208-x-48-disable.png");
        }

        /// <summary>
        /// Maps the checked radio button to the stored work type: the server button gives 0 and the
        /// client button gives 1.
        /// </summary>
        private void WorkTypeButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton button = sender as RadioButton;
            switch (button.Name)
            {
                case "wtServerButton":
                    Settings.Default.gdtWorkType = 0; break;
                case "wtClientButton":
                    Settings.Default.gdtWorkType = 1; break;
                // A button with any other name falls back to 0, the same value as the server
                // button.
                default:
                    Settings.Default.gdtWorkType = 0; break;
            }
        }

        /// <summary>
        /// Resets the gdt values in Settings.Default without saving them, so Cancel can still bring
        /// back the snapshot taken at construction.
        /// </summary>
        private void SetDefaultSettings()
        {
            Settings.Default.gdtWorkType = 0;
            Settings.Default.gdtPath = "";
            Settings.Default.gdtID = "";
            Settings.Default.gdtPassword = null;
            Settings.Default.gdtDate = 0;
            Settings.Default.gdtFormat = 2;
            Settings.Default.gdtEMRName = "";
            Settings.Default.gdtEMRShort = "";
            Settings.Default.gdtDeviceName = "";
            Settings.Default.gdtDeviceShort = "";
            Settings.Default.gdtFileNameType = 0;

            // The radio buttons are set by code rather than by the settings, so they must be
            // synced again by hand after the reset.
            InitializeWorkType();
            passwordBox.Clear();
        }

        /// <summary>
        /// Taken once in the constructor; every later Cancel or Escape restores the values that
        /// were current when the dialog opened.
        /// </summary>
        private void BackupSettings()
        {
            _workType = Settings.Default.gdtWorkType;
            _path = Settings.Default.gdtPath;
            _id = Settings.Default.gdtID;
            _passwd = Settings.Default.gdtPassword;
            _dateType = Settings.Default.gdtDate;
            _fileFormat = Settings.Default.gdtFormat;
            _importName = Settings.Default.gdtEMRName;
            _importShort = Settings.Default.gdtEMRShort;
            _exportName = Settings.Default.gdtDeviceName;
            _exportShort = Settings.Default.gdtDeviceShort;
            _fileNameType = Settings.Default.gdtFileNameType;

            // The password box shows the result of AES256 DecryptText on the stored password.
            passwordBox.Password = AES256.Instance.DecryptText(_passwd);
        }

        /// <summary>
        /// Rebuilds the file name from the live text of the short-code boxes, because the two boxes
        /// may not yet match the stored settings.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (emrShortTB != null && devShortTB != null)
            {
                SetGDTFileNameType(emrShortTB.Text, devShortTB.Text);
            }
        }

        /// <summary>
        /// Writes the snapshot back to Settings.Default and resets the password box, without
        /// calling Save.
        /// </summary>
        private void RestoreSettings()
        {
            Settings.Default.gdtWorkType = _workType;
            Settings.Default.gdtPath = _path;
            Settings.Default.gdtID = _id;
            Settings.Default.gdtPassword = _passwd;
            Settings.Default.gdtDate = _dateType;
            Settings.Default.gdtFormat = _fileFormat;
            Settings.Default.gdtEMRName = _importName;
            Settings.Default.gdtEMRShort = _importShort;
            Settings.Default.gdtDeviceName = _exportName;
            Settings.Default.gdtDeviceShort = _exportShort;
            Settings.Default.gdtFileNameType = _fileNameType;

            passwordBox.Password = AES256.Instance.DecryptText(_passwd);
        }

        /// <summary>
        /// Restores default values in memory only; nothing is saved until OK.
        /// </summary>
        private void DefaultButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is cleared straight away so it does not stay in its checked state after
            // the click.
            DefaultButton.IsChecked = false;
            SetDefaultSettings();
        }

        /// <summary>
        /// Reads both short codes and the file-name type from Settings.Default, so the name shown
        /// follows whatever those settings hold when the selection changes.
        /// </summary>
        private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetGDTFileNameType(Settings.Default.gdtEMRShort, Settings.Default.gdtDeviceShort);
        }

        /// <summary>
        /// OK validates first, then stores the password, saves, closes the window and opens the
        /// session, in that order.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is cleared before validation, so it is also reset when validation fails
            // and the dialog stays open.
            OKButton.IsChecked = false;
            if (!IsValidSettings())
            {
                return;
            }
            // The password is taken from the box and passed through EncryptText before it is
            // stored, because it is not written to the settings during editing.
            string encPW = AES256.Instance.EncryptText(passwordBox.Password);
            Settings.Default.gdtPassword = encPW;
            // Save persists every gdt value edited in the dialog, not only the password.
            Settings.Default.Save();

            Close();

            // The session is opened after the window closes, and it receives the saved date
            // setting.
            ECGModule.GdtSessionOpen(Settings.Default.gdtDate);
        }

        /// <summary>
        /// Cancel discards all edits by writing back the values captured in the constructor.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreSettings();
            Close();
        }

        /// <summary>
        /// Checks the stored path, the EMR short code and the device short code in that order; the
        /// first empty one shows a warning, moves focus to its text box and returns false.
        /// </summary>
        private bool IsValidSettings()
        {
            string path = Settings.Default.gdtPath;
            string emr = Settings.Default.gdtEMRShort;
            string device = Settings.Default.gdtDeviceShort;

            if(path.Length == 0)
            {
                ShowWarning(ECG.Properties.Resources.CHECKPATH);
                networkPathTB.Focus();
                return false;
            }

            if (emr.Length == 0)
            {
                ShowWarning(ECG.Properties.Resources.CHECKEMR);
                emrShortTB.Focus();
                return false;
            }

            if (device.Length == 0)
            {
                ShowWarning(ECG.Properties.Resources.CHECKDEVICE);
                devShortTB.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows a modal warning with an exclamation icon and an OK button, and blocks until the
        /// user closes it.
        /// </summary>
        private void ShowWarning(string message)
        {
            MessageWindow window = new MessageWindow()
            {
                Title = ECG.Properties.Resources.WARNING,
                Message = message,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.OK
            };
            window.ShowDialog();
        }
    }

    /// <summary>
    /// Plain data holder of auto-properties for an endpoint, hospital and gateway details, client
    /// credentials and check-service values, with no validation or defaults.
    /// </summary>
    class OpenCardioIQSettings
    {
        public string EndPoint { get; set; }
        public string HospitalCode { get; set; }
        public string HosName { get; set; }
        public string HosLocation { get; set; }
        public string GatewayID { get; set; }
        public string GatewayName { get; set; }
        public string GatewaySpec { get; set; }
        public string GatewayLocation { get; set; }
        public string ClientID { get; set; }
        public string ClientSecretCode { get; set; }
        public int CheckServicePrice { get; set; }
        public int CheckServiceAmount { get; set; }
        public string CheckServiceCodeList { get; set; }
    }
}
