/*
 * Edits the EMR connection and BWC settings that live in Properties.Settings.Default, with
 * rollback: BackupSettings copies the values into private fields when the window is built. Escape
 * and Cancel write that copy back, while OK encrypts the password box text, saves the settings and
 * then opens a worklist session. On load the window centres itself over the main window and, for
 * Chief and SubChief users, disables the editing controls. A light or dark set of brushes and
 * images is added to the window resources. Window size scales with the primary screen. Two verify
 * buttons test either an SMB share or a BWC address before saving.
 */
using CommonLibs;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static ECG.ECGModule;

namespace ECG.FileFormat
{
    public partial class EMRSetupWindow : Window
    {
        /// <summary>
        /// Horizontal scale factor, defaulting to 1.0. Every value passes through
        /// OnCoerceScaleValue, so it is never NaN and never below 0.1.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX",
                typeof(double), typeof(EMRSetupWindow), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// Vertical counterpart of ScaleX, with the same default and coercion.
        /// </summary>
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY",
                typeof(double), typeof(EMRSetupWindow), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        // 저장된 설정
        private string _emrIP;
        /// <summary>
        /// Snapshot of the settings taken when the window opens, so Escape and Cancel can undo
        /// in-memory edits. _emrPassword keeps the encrypted form, exactly as stored in settings.
        /// </summary>
        private string _emrID;
        private string _emrPassword;
        private string _emrSharedFolder;
        private int _emrFormat;
        private bool _bwcUse;
        private string _bwcIP;

        public EMRSetupWindow()
        {
            // Scale is set first and the theme second. BackupSettings comes last because it writes
            // to passwordBox, which InitializeComponent creates.
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
            BackupSettings();
        }

        #region -- Event Handler --

        private void emrSetupWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape behaves like Cancel: the backed-up values go back into settings and
                // nothing is saved.
                RestoreSettings();
                Close();
            }
        }

        private void emrSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the dialog over the main window using its scaled size, then shifts it down
            // by 100 × ScaleY. Example: owner left 0, width 1920, ActualWidth 800, ScaleX 1 gives
            // Left = (1920 − 800) / 2 = 560.
            Window owner = Application.Current.MainWindow;
            double wndLeft = Utils.GetWindowLeft(owner);
            double wndTop = Utils.GetWindowTop(owner);
            double wndWidth = owner.RenderSize.Width;
            double wndHeight = owner.RenderSize.Height;

            Left = wndLeft + (wndWidth - ActualWidth * ScaleX) / 2;
            Top = wndTop + (wndHeight - ActualHeight * ScaleY) / 2 + 100 * ScaleY;
            
            // The BWC address box and its verify button are usable only while the BWC checkbox is
            // ticked. connectBWC_Checked keeps this in step afterwards.
            bwcIPBox.IsEnabled = connectBWC.IsChecked;
            verifyBWCButton.IsEnabled = connectBWC.IsChecked;

            SetUserRestriction();
        }

        /// <summary>
        /// Only the Chief and SubChief roles are restricted. The settings panels, the BWC checkbox
        /// and the Default button are disabled, while OK and Cancel stay usable. Other roles keep
        /// every control enabled.
        /// </summary>
        private void SetUserRestriction()
        {
            if (User.Role == UserRoleEnum.Chief || User.Role == UserRoleEnum.SubChief)
            {
                settingPanel1.IsEnabled = false;
                settingPanel2.IsEnabled = false;
                connectBWC.IsEnabled = false;
                DefaultButton.IsEnabled = false;
            }
        }

        #endregion

        #region -- Scale --

        /// <summary>
        /// Gets or sets the scale value.
        /// </summary>
        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        /// <summary>
        /// Gets or sets the scale value.
        /// </summary>
        public double ScaleY
        {
            get => (double)GetValue(ScaleYProperty);
            set => SetValue(ScaleYProperty, value);
        }

        /// <summary>
        /// Static callback required by the dependency property. It forwards to the virtual instance
        /// method so a derived window can change the clamping.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            if (o is EMRSetupWindow emrSetupWindow)
                return emrSetupWindow.OnCoerceScaleValue((double)value);
            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is EMRSetupWindow emrSetupWindow)
                emrSetupWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0, and anything smaller becomes 0.1. For example, 0.05 is coerced to 0.1,
        /// while 0.8 passes unchanged.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        { }

        /// <summary>
        /// After a DPI change the scale is recomputed from the primary screen size, not from
        /// newDpi, using the same formula as InitializeScale.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);

            ScaleX = System.Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = System.Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080);
        }

        private void InitializeScale()
        {
            _ = VisualTreeHelper.GetDpi(this);

            // The scale is the screen size relative to 1920 × 1080, capped at 1.0. A 1600 × 900
            // screen gives 0.833 on both axes. A 2560 × 1440 screen gives 1.0, so the window is
            // never enlarged.
            ScaleX = System.Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = System.Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080);
        }

        #endregion

        #region -- Theme Management --

        /// <summary>
        /// Selects how AddResource turns its string into a resource: a colour brush, or an image
        /// from the White or Black resource folder.
        /// </summary>
        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack };

        /// <summary>
        /// Runs once, from the constructor. Calling it again would add keys that already exist,
        /// which ResourceDictionary.Add rejects.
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
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#d9e1e7");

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

            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// The content string is a colour for ColorBrush, or a file name appended to the pack URI
        /// of the matching image folder. Any other enum value adds nothing.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Both themes add the same keys and file names. Only the folder differs, so the XAML can
        /// refer to one key whatever theme is active.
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

        #endregion

        #region -- Property --

        /// <summary>
        /// Resets the settings in memory only. They are persisted only if OK is pressed, and Cancel
        /// or Escape still restores the snapshot.
        /// </summary>
        private void SetDefaultSettings()
        {
            Properties.Settings.Default.emrIP = "";
            Properties.Settings.Default.emrID = "";
            // The stored password becomes null here, and the password box is emptied below. A
            // later OK stores the encryption of an empty string.
            Properties.Settings.Default.emrPassword = null;
            Properties.Settings.Default.emrSharedFolder = "";
            Properties.Settings.Default.emrFormat = 2;
            Properties.Settings.Default.bwcUse = false;
            Properties.Settings.Default.bwcIP = "...";

            connectBWC.IsChecked = false;
            passwordBox.Clear();
        }

        /// <summary>
        /// Reads every setting into the snapshot fields. The password box shows the decrypted
        /// password, while the field keeps the encrypted text.
        /// </summary>
        private void BackupSettings()
        {
            _emrIP = Properties.Settings.Default.emrIP;
            _emrID = Properties.Settings.Default.emrID;
            _emrPassword = Properties.Settings.Default.emrPassword;
            _emrSharedFolder = Properties.Settings.Default.emrSharedFolder;
            _emrFormat = Properties.Settings.Default.emrFormat;
            _bwcUse = Properties.Settings.Default.bwcUse;
            _bwcIP = Properties.Settings.Default.bwcIP;

            passwordBox.Password = AES256.Instance.DecryptText(_emrPassword);
        }

        private void RestoreSettings()
        {
            Properties.Settings.Default.emrIP = _emrIP;
            Properties.Settings.Default.emrID = _emrID;
            Properties.Settings.Default.emrPassword = _emrPassword;
            Properties.Settings.Default.emrSharedFolder = _emrSharedFolder;
            Properties.Settings.Default.emrFormat = _emrFormat;
            Properties.Settings.Default.bwcUse = _bwcUse;
            Properties.Settings.Default.bwcIP = _bwcIP;

            // The password box is refilled because SetDefaultSettings may have cleared it.
            passwordBox.Password = AES256.Instance.DecryptText(_emrPassword);
        }
        #endregion

        private void DefaultButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the button's checked state before applying defaults.
            DefaultButton.IsChecked = false;
            SetDefaultSettings();
        }

        /// <summary>
        /// The password is written to settings only here, in encrypted form. The other settings are
        /// saved as they currently stand in Properties.Settings.Default.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            var encryptedPassword = AES256.Instance.EncryptText(passwordBox.Password);
            Properties.Settings.Default.emrPassword = encryptedPassword;
            Properties.Settings.Default.Save();
            // The window closes before the worklist session is opened.
            Close();

            OCXWorklistSessionOpen();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreSettings();
            Close();
        }

        /// <summary>
        /// Repeats the enabling rule from the Loaded handler whenever the checkbox state changes.
        /// </summary>
        private void connectBWC_Checked(object sender, RoutedEventArgs e)
        {
            bwcIPBox.IsEnabled = connectBWC.IsChecked;
            verifyBWCButton.IsEnabled = connectBWC.IsChecked;
        }

        private async void verifyEMRButton_Click(object sender, RoutedEventArgs e)
        {
            ((UniversalButton)sender).IsChecked = false;

            // The address, folder and user ID are read from settings, not from the controls.
            var emrIP = Properties.Settings.Default.emrIP;
            var emrSharedFolder = Properties.Settings.Default.emrSharedFolder;
            // The IP and folder are joined as they are, with no separator inserted, so the stored
            // values must already form a valid share path.
            var fullUrl = emrIP + emrSharedFolder;
            var userID = Properties.Settings.Default.emrID;
            // The password comes from the box because settings hold it only encrypted, and only as
            // of the last OK.
            var password = passwordBox.Password;

            // The check stops here when the address or folder is empty, after showing a warning.
            if (CheckNetworkSettings(emrIP, emrSharedFolder))
            {
                // The progress window is shown modelessly while the connection test is awaited. It
                // closes before the result dialog appears.
                var waitWnd = new ProgressWindow
                {
                    Title = Properties.Resources.VERIFY,
                    Message = Properties.Resources.PLEASEWAIT
                };
                waitWnd.Show();

                var container = new SmbFileContainer(fullUrl, userID, password);
                var result = await container.IsValidConnectionAsync();

                waitWnd.Close();

                var msgWnd = new MessageWindow
                {
                    Title = Properties.Resources.VERIFICATION,
                    Image = MessageBoxImage.Exclamation,
                    Button = MessageWindowButton.OK,
                    Message = result ? Properties.Resources.VERIFYOK : Properties.Resources.VERIFYFAIL
                };
                msgWnd.ShowDialog();
            }
        }

        /// <summary>
        /// Returns false after warning when either value is an empty string, and the address is
        /// checked first. A null value does not match the "" pattern, so null passes.
        /// </summary>
        private bool CheckNetworkSettings(string url, string folder)
        {
            if (url is "")
            {
                ShowWarning(Properties.Resources.CHECKPATH);
                return false;
            }

            if (folder is "")
            {
                ShowWarning(Properties.Resources.CHECKFOLDER);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared modal warning used by both verify handlers.
        /// </summary>
        private void ShowWarning(string message)
        {
            var msgWnd = new MessageWindow
            {
                Title = Properties.Resources.WARNING,
                Message = message,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.OK
            };
            msgWnd.ShowDialog();
        }

        /// <summary>
        /// Checks only that the saved BWC address answers Utils.PingTest. An empty address shows
        /// CHECKBWC and stops before any test runs.
        /// </summary>
        private void verifyBWCButton_Click(object sender, RoutedEventArgs e)
        {
            ((UniversalButton)sender).IsChecked = false;

            var bwcIP = Properties.Settings.Default.bwcIP;

            if (bwcIP is "")
            {
                ShowWarning(Properties.Resources.CHECKBWC);
                return;
            }


            // The ping result chooses between the VERIFYOK and VERIFYFAIL messages in the same
            // dialog.
            var msgWnd = new MessageWindow
            {
                Title = Properties.Resources.VERIFICATION,
                Message = Utils.PingTest(bwcIP)? Properties.Resources.VERIFYOK : Properties.Resources.VERIFYFAIL,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.OK
            };
            msgWnd.ShowDialog();
        }
    }
}
