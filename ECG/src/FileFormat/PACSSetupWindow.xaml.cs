/*
 * Edits the PACS network settings held in Properties.Settings.Default. The constructor scales the
 * window against a 1920x1080 screen, registers theme brushes and images, and copies every setting
 * into private fields. OK saves whatever Settings.Default holds at that moment and clears the
 * stored worklist table if the worklist server changed. Cancel and Escape overwrite the settings
 * with the copy taken at construction. The verify buttons read the live, unsaved values, validate
 * them, then either ping the IP or run the native RunDcmEcho check on a background task, and Admin
 * and User roles see the setting panels disabled once the window has loaded.
 */
using CommonLibs;
using static ECG.ECGModule;
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ECG.FileFormat
{
    public partial class PACSSetupWindow : Window
    {
        #region [C++ DLL]
        /// <summary>
        /// Native entry point in PACS.dll, called with the cdecl convention. EchoTest treats a
        /// return of 0 as success and any other value as failure. The call is synchronous, so
        /// EchoTest wraps it in Task.Run to keep the UI thread free.
        /// </summary>
        [DllImport("PACS.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int RunDcmEcho(string ownAE, string ip, int port, string peerAE);
        #endregion


        #region [Dip Properties]
        /// <summary>
        /// Horizontal scale factor with a default of 1.0. Every set passes through
        /// OnCoerceScaleValue before it is stored, and Loaded multiplies ActualWidth by it when
        /// centering the window.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(PACSSetupWindow),
                new UIPropertyMetadata(1.0d, new PropertyChangedCallback(OnScaleValueChanged),
                    new CoerceValueCallback(OnCoerceScaleValue)));

        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        /// <summary>
        /// Vertical counterpart of ScaleX, with the same default, coercion and change hook. Loaded
        /// also uses it to scale the 100-pixel downward offset.
        /// </summary>
        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(PACSSetupWindow),
                new UIPropertyMetadata(1.0d, new PropertyChangedCallback(OnScaleValueChanged),
                    new CoerceValueCallback(OnCoerceScaleValue)));

        public double ScaleY
        {
            get => (double)GetValue(ScaleYProperty);
            set => SetValue(ScaleYProperty, value);
        }

        /// <summary>
        /// Static coerce callback required by the metadata. It forwards to the virtual instance
        /// overload and returns the value untouched if the object is some other type.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
            => o is PACSSetupWindow control ? control.OnCoerceScaleValue((double)value) : value;

        /// <summary>
        /// Static change callback that forwards the old and new values to the virtual instance
        /// hook.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is PACSSetupWindow control)
                control.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1 and anything below 0.1 is raised to 0.1. There is no upper limit here; the
        /// cap at 1.0 comes from the constructor and OnDpiChanged. For example, 0.05 is stored as
        /// 0.1 and 0.75 is stored unchanged.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;
            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook that runs whenever the coerced scale value changes; overrides can react to
        /// the new factor here.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }
        #endregion

        /// <summary>
        /// Copies of all fourteen PACS settings, filled once by BackupSettings in the constructor.
        /// RestoreSettings writes them back, and OKButton_Click compares the three worklist
        /// connection values against them.
        /// </summary>
        string _deviceAETitle, _devicePort, _modality;
        string _worklistIP, _worklistPort, _worklistAETitle;
        int _worklistDateRange;
        bool _worklistAutoUpdate;
        string _storeIP, _storePort, _storeAETitle;
        int _storeRetryCount, _storeRetryInterval, _storeCharSet;



        /// <summary>
        /// Scale is the screen size relative to 1920x1080, capped at 1, so it can only shrink the
        /// window. A 1366x768 screen gives about 0.711 for both factors, and a 2560x1440 screen
        /// gives 1.0 for both.
        /// </summary>
        public PACSSetupWindow()
        {
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);



            InitializeComponent();
            // This must run only once per window, because Resources.Add throws when a key already
            // exists.
            InitializeTheme();
            // Runs before the window is shown, so the copy holds the values from before any edit
            // made in this window.
            BackupSettings();


            // Centering and role restrictions wait for Loaded, when ActualWidth and ActualHeight
            // have their laid-out values.
            Loaded += PACSSetupWindow_Loaded;
        }

        /// <summary>
        /// Escape behaves exactly like Cancel: the copy is written back and the window closes
        /// without saving.
        /// </summary>
        private void PACSSetupWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                RestoreSettings();
                Close();
            }
        }


        /// <summary>
        /// Preview text-input filter: setting Handled rejects the typed text when it contains any
        /// character outside 0-9. For example, typing "8" is accepted, while "." or "a" is dropped.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Clears the button's checked state, then loads the default values into Settings.Default.
        /// Nothing is saved until OK, and Cancel or Escape still restore the copy.
        /// </summary>
        private void DefualtButton_Click(object sender, RoutedEventArgs e)
        {
            DefaultButton.IsChecked = false;
            SetDefaultSettings();
        }

        /// <summary>
        /// Save persists the live settings first. The worklist table is then deleted only when the
        /// worklist IP, port or AE title differs from the copy. Changing only the date range or
        /// auto-update keeps the table.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Save();
            if(_worklistIP != Properties.Settings.Default.pacsWorklistIP || _worklistPort != Properties.Settings.Default.pacsWorklistPort || _worklistAETitle != Properties.Settings.Default.pacsWorklistAETitle)
            {
                Database.SecureSQLite3Interface.GetInstance().DeleteTable("WorklistTable");
            }
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreSettings();
            Close();
        }

        /// <summary>
        /// Writes defaults into the in-memory settings only. The server AE titles and ports are
        /// left empty, so a verify check passes the device AE test and stops at the server AE
        /// warning until they are filled in.
        /// </summary>
        private void SetDefaultSettings()
        {
            Properties.Settings.Default.pacsDeviceAETitle = "CardioSync";
            Properties.Settings.Default.pacsDevicePort = "";
            Properties.Settings.Default.pacsModalityECG = "ECG";

            Properties.Settings.Default.pacsWorklistIP = "...";
            Properties.Settings.Default.pacsWorklistPort = "";
            Properties.Settings.Default.pacsWorklistAETitle = "";
            Properties.Settings.Default.pacsWorklistDateRange = 0;
            Properties.Settings.Default.pacsWorklistAutoUpdate = false;

            Properties.Settings.Default.pacsStoreIP = "...";
            Properties.Settings.Default.pacsStorePort = "";
            Properties.Settings.Default.pacsStoreAETitle = "";
            Properties.Settings.Default.pacsStoreRetryCount = 3;
            Properties.Settings.Default.pacsStoreRetryInterval = 3;
            Properties.Settings.Default.pacsStoreCharSet = 10;
        }
        /// <summary>
        /// Reads the same fourteen settings that RestoreSettings writes back. A setting added to
        /// one of the two methods has to be added to the other, or Cancel will not undo changes to
        /// it.
        /// </summary>
        private void BackupSettings()
        {
            _deviceAETitle = Properties.Settings.Default.pacsDeviceAETitle;
            _devicePort = Properties.Settings.Default.pacsDevicePort;
            _modality = Properties.Settings.Default.pacsModalityECG;
           
            _worklistIP = Properties.Settings.Default.pacsWorklistIP;
            _worklistPort = Properties.Settings.Default.pacsWorklistPort;
            _worklistAETitle = Properties.Settings.Default.pacsWorklistAETitle;
            _worklistDateRange = Properties.Settings.Default.pacsWorklistDateRange;
            _worklistAutoUpdate = Properties.Settings.Default.pacsWorklistAutoUpdate;
           
            _storeIP = Properties.Settings.Default.pacsStoreIP;
            _storePort = Properties.Settings.Default.pacsStorePort;
            _storeAETitle = Properties.Settings.Default.pacsStoreAETitle;
            _storeRetryCount = Properties.Settings.Default.pacsStoreRetryCount;
            _storeRetryInterval = Properties.Settings.Default.pacsStoreRetryInterval;
            _storeCharSet = Properties.Settings.Default.pacsStoreCharSet;
        }

        /// <summary>
        /// Reverts Settings.Default in memory without calling Save, so the saved settings keep
        /// whatever the last OK stored.
        /// </summary>
        private void RestoreSettings()
        {
            Properties.Settings.Default.pacsDeviceAETitle = _deviceAETitle;
            Properties.Settings.Default.pacsDevicePort = _devicePort ;
            Properties.Settings.Default.pacsModalityECG = _modality;
            Properties.Settings.Default.pacsWorklistIP = _worklistIP;
            Properties.Settings.Default.pacsWorklistPort = _worklistPort;
            Properties.Settings.Default.pacsWorklistAETitle = _worklistAETitle;
            Properties.Settings.Default.pacsWorklistDateRange = _worklistDateRange;
            Properties.Settings.Default.pacsWorklistAutoUpdate = _worklistAutoUpdate;
            Properties.Settings.Default.pacsStoreIP = _storeIP;
            Properties.Settings.Default.pacsStorePort = _storePort;
            Properties.Settings.Default.pacsStoreAETitle = _storeAETitle;
            Properties.Settings.Default.pacsStoreRetryCount = _storeRetryCount;
            Properties.Settings.Default.pacsStoreRetryInterval = _storeRetryInterval;
            Properties.Settings.Default.pacsStoreCharSet = _storeCharSet; 
        }

        /// <summary>
        /// Selects how AddResource turns its string into a resource: a colour brush, or an image
        /// from the White or Black resource folder.
        /// </summary>
        enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        /// <summary>
        /// Centers the window horizontally over the main window using its scaled width, and places
        /// it 100*ScaleY below vertical center. For example, a main window at left 0 that is 1920
        /// wide, with ActualWidth 800 and ScaleX 1, gives Left = (1920 - 800) / 2 = 560.
        /// </summary>
        private void PACSSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var left = Utils.GetWindowLeft(Application.Current.MainWindow);
            var top = Utils.GetWindowTop(Application.Current.MainWindow);
            var appWidth = Application.Current.MainWindow.RenderSize.Width;
            var appHeight = Application.Current.MainWindow.RenderSize.Height;

            Left = left + (appWidth - ActualWidth * ScaleX) / 2;
            Top = top + (appHeight - ActualHeight * ScaleY) / 2 + 100 * ScaleY; ;

            SetUserRestriction();
        }

        /// <summary>
        /// Recomputes the same screen-based factors after a DPI change. The DPI values themselves
        /// are not used, only the primary screen size reported by SystemParameters.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        /// <summary>
        /// Chooses the whole palette at once. Both branches register the same keys, so resource
        /// lookups find every key in either mode.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        /// <summary>
        /// Light palette: 23 colour brushes plus the ten White images. Its key set must stay
        /// identical to the one in SetDarkTheme.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#d9e1e7");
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
        /// <summary>
        /// Dark palette with the same 23 brush keys as SetWhiteTheme, followed by the Black image
        /// set.
        /// </summary>
        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#737a8e");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#272b36");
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
        /// BrushConverter accepts both six-digit hex and short three-digit hex such as "#888".
        /// Image names are appended to a pack URI under Resources/White/ or Resources/Black/ of the
        /// ECG assembly, so the same file name must exist in both folders.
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
        /// Registers the same ten image keys for either theme; only the source folder differs,
        /// chosen by the enum value passed in.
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
        /// Admin and User roles get every setting panel and the Default button disabled. For any
        /// other role nothing is disabled here.
        /// </summary>
        private void SetUserRestriction()
        {
            if (User.Role == UserRoleEnum.Admin || User.Role == UserRoleEnum.User)
            {
                devicePanel.IsEnabled = false;
                worklistPanel1.IsEnabled = false;
                worklistPanel2.IsEnabled = false;
                modalityPanel.IsEnabled = false;
                storePanel1.IsEnabled = false;
                storePanel2.IsEnabled = false;

                DefaultButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Validation runs before the echo. If any field is missing, the user sees a warning and no
        /// network call is made.
        /// </summary>
        private void verifyWorklistEchoButton_Click(object sender, RoutedEventArgs e)
        {
            string ownTitle, aeTitle, ip, port;
            if (CheckWorklistNetworkSettings(sender, out ownTitle, out aeTitle, out ip, out port))
                EchoTest(ownTitle, ip, port, aeTitle);
        }

        /// <summary>
        /// A ping needs only the IP, but all four fields must still pass validation first.
        /// </summary>
        private void verifyWorklistPingButton_Click(object sender, RoutedEventArgs e)
        {
            string ownTitle, aeTitle, ip, port;
            if (CheckWorklistNetworkSettings(sender, out ownTitle, out aeTitle, out ip, out port))
                PingTest(ip);
        }

        /// <summary>
        /// Clears the pressed state of the clicked button, then reads the live, unsaved worklist
        /// values, using the device AE as the calling title. The out values are filled even when
        /// validation fails.
        /// </summary>
        private bool CheckWorklistNetworkSettings(object sender, out string ownTitle, out string aeTitle, out string ip, out string port)
        {
            ((UniversalButton)sender).IsChecked = false;
            ownTitle = Properties.Settings.Default.pacsDeviceAETitle;
            aeTitle = Properties.Settings.Default.pacsWorklistAETitle;
            ip = Properties.Settings.Default.pacsWorklistIP;
            port = Properties.Settings.Default.pacsWorklistPort;
            return CheckNetworkSettings(ownTitle, aeTitle, ip, port);
        }
        /// <summary>
        /// Same flow as the worklist echo, using the store server's values.
        /// </summary>
        private void verifyStoreEchoButton_Click(object sender, RoutedEventArgs e)
        {
            string ownTitle, aeTitle, ip, port;
            if (CheckStoreNetworkSettings(sender, out ownTitle, out aeTitle, out ip, out port))
                EchoTest(ownTitle, ip, port, aeTitle);
        }

        private void verifyStorePingButton_Click(object sender, RoutedEventArgs e)
        {
            string ownTitle, aeTitle, ip, port;
            if (CheckStoreNetworkSettings(sender, out ownTitle, out aeTitle, out ip, out port))
                PingTest(ip);
        }

        /// <summary>
        /// Store counterpart of CheckWorklistNetworkSettings. Both use the device AE title as the
        /// own title.
        /// </summary>
        private bool CheckStoreNetworkSettings(object sender, out string ownTitle, out string aeTitle, out string ip, out string port)
        {
            ((UniversalButton)sender).IsChecked = false;
            ownTitle = Properties.Settings.Default.pacsDeviceAETitle;
            aeTitle = Properties.Settings.Default.pacsStoreAETitle;
            ip = Properties.Settings.Default.pacsStoreIP;
            port = Properties.Settings.Default.pacsStorePort;
            return CheckNetworkSettings(ownTitle, aeTitle, ip, port);
        }

        /// <summary>
        /// Fields are checked in a fixed order, and only the first failure is reported. The port
        /// must be digits that fit in an int, because it is parsed as an int here and again in EchoTest.
        /// A port of "0" counts as missing.
        /// </summary>
        private bool CheckNetworkSettings(string ownTitle, string aeTitle, string ip, string port)
        {
            if (ownTitle == "")
            {
                ShowWarning(Properties.Resources.CHECKDEVICEAE);
                return false;
            }
            else if (aeTitle == "")
            {
                ShowWarning(Properties.Resources.CHECKSERVERAE);
                return false;
            }
            else if (ip == "")
            {
                ShowWarning(Properties.Resources.CHECKIP);
                return false;
            }
            else if (port == "" || !int.TryParse(port, out int portNumber) || portNumber == 0)
            {
                ShowWarning(Properties.Resources.CHECKPORT);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Modal: returns only after the user closes the warning.
        /// </summary>
        private void ShowWarning(string message)
        {
            var wnd = new MessageWindow
            {
                Title = Properties.Resources.WARNING,
                Message = message,
                Image = MessageBoxImage.Warning,
                Button = MessageWindowButton.OK
            };
            wnd.ShowDialog();
        }
        /// <summary>
        /// Utils.PingTest decides the outcome. Both results use the same exclamation icon and modal
        /// window.
        /// </summary>
        private void PingTest(string ip)
        {
            var wnd = new MessageWindow
            {
                Title = Properties.Resources.VERIFICATION,
                Message = Utils.PingTest(ip) ? Properties.Resources.PINGOK : Properties.Resources.PINGFAIL,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.OK
            };
            wnd.ShowDialog();
        }
        /// <summary>
        /// result starts at -1, so when no network is available the native call is skipped and
        /// ECHOFAIL is shown directly. Otherwise a non-modal wait window stays up while the echo
        /// runs on a pool thread. The await then resumes on the UI thread, where that window is
        /// closed.
        /// </summary>
        private async void EchoTest(string ownAE, string ip, string port, string peerAE)
        {
            int result = -1;
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                var waitWnd = new ProgressWindow
                {
                    Title = Properties.Resources.SETUP,
                    Message = Properties.Resources.PLEASEWAIT
                };
                waitWnd.Show();

                await Task.Run(() =>
                {
                    // int.Parse relies on CheckNetworkSettings having already accepted the port.
                    result = RunDcmEcho(ownAE, ip, int.Parse(port), peerAE);
                });

                waitWnd.Close();
            }
            
            var wnd = new MessageWindow
            {
                Title = Properties.Resources.VERIFICATION,
                Message = result == 0 ? Properties.Resources.ECHOOK : Properties.Resources.ECHOFAIL,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.OK
            };
            wnd.ShowDialog();
        }

    }
}
