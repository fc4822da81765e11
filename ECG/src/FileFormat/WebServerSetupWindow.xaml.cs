/*
 * A WPF dialog for editing the web server URL, ID, password and shared folder held in
 * Settings.Default. The constructor sizes the window from the screen resolution, fills its
 * resources with a light or dark palette, and snapshots the current settings; Escape and Cancel
 * write that snapshot back, while OK encrypts the password box contents with AES256, stores it and
 * saves all settings. Verify checks that the URL and folder are well formed, then sends an HTTP
 * HEAD request with optional Basic authentication and reports the resulting status code.
 * Restricted user roles get the second settings panel and the default button disabled once the
 * window loads.
 */
using CommonLibs;
using System;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net;
using System.Threading.Tasks;
using ECG.Properties;
using System.Text.RegularExpressions;

namespace ECG.FileFormat
{
    public partial class WebServerSetupWindow : Window
    {
        /// <summary>
        /// Values copied from Settings.Default by BackupSettings before editing and written back by
        /// RestoreSettings; the password is kept in its stored, encrypted form.
        /// </summary>
        private string _webServerURL;
        private string _webServerID;
        private string _webServerPassword;
        private string _webServerSharedFolder;
        /// <summary>
        /// BackupSettings must follow InitializeComponent because it writes to passwordBox, which
        /// does not exist before the XAML is loaded.
        /// </summary>
        public WebServerSetupWindow()
        {
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
            BackupSettings(); 
        }

        /// <summary>
        /// Escape behaves like Cancel: the snapshot is restored before closing, so edits made to
        /// Settings.Default while the dialog was open are undone.
        /// </summary>
        private void webServerSetupWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                RestoreSettings();
                Close();
            }
        }

        /// <summary>
        /// Centres the dialog horizontally over the main window and places it 100 scaled pixels
        /// below the vertical centre; for a main window at left 0 and 1920 wide, with an 800-wide
        /// dialog at ScaleX 1, Left becomes 560.
        /// </summary>
        private void webServerSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var mainLeft = Utils.GetWindowLeft(Application.Current.MainWindow);
            var mainTop = Utils.GetWindowTop(Application.Current.MainWindow);
            var mainWidth = Application.Current.MainWindow.RenderSize.Width;
            var mainHeight = Application.Current.MainWindow.RenderSize.Height;

            Left = mainLeft + ((mainWidth - ActualWidth * ScaleX) / 2);
            Top = mainTop + ((mainHeight - ActualHeight * ScaleY) / 2) + 100 * ScaleY;

            SetUserRestriction();
        }

        private void SetUserRestriction()
        {
            // Users with the Restricted1 or Restricted2 role can neither edit settingPanel2 nor
            // reset to defaults.
            if (ECGModule.User.Role == UserRoleEnum.Restricted1 || ECGModule.User.Role == UserRoleEnum.Restricted2)
            {
                settingPanel2.IsEnabled = false;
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
        /// Both scale properties default to 1.0 and share one coerce callback and one change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(WebServerSetupWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(WebServerSetupWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// The static callbacks forward to the instance methods below; for any other
        /// DependencyObject the value passes through unchanged.
        /// </summary>
        static private object OnCoerceScaleValue(DependencyObject o, object value)
        {
            var uc = o as WebServerSetupWindow;
            if (uc != null) return uc.OnCoerceScaleValue((double)value);
            else return value;
        }

        static private void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var uc = o as WebServerSetupWindow;
            if (uc != null) uc.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN falls back to 1, and any value below 0.1 is raised to 0.1, so a request for 0.05
            // ends up as 0.1.
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook that derived windows can override to react to a scale change.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Scale is the screen size relative to 1920x1080, capped at 1; a 1366x768 screen gives
            // about 0.711 on both axes, while a 2560x1440 screen stays at 1.0.
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080);
        }

        private void InitializeScale()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Same formula as OnDpiChanged, applied before InitializeComponent so the scale values
            // are already set when the XAML is built.
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080);
        }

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
        /// Light palette; SetDarkTheme registers exactly the same keys, so the window's markup can
        /// refer to them whichever theme is active.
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

        private enum ResourceEnum
        {
            ColorBrush, PngImageWhite, PngImageBlack
        }
        /// <summary>
        /// Resources.Add throws on a key that is already present, so the theme can be applied only
        /// once per window, which the constructor does.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    // BrushConverter turns the hex colour text into a brush.
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    // Image names are resolved through pack URIs to the White or Black resource
                    // folder of the ECG assembly.
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }
        /// <summary>
        /// Registers the same file names from the folder picked by blackOrWhite; the suffixes
        /// follow the file names: default, select, over and disable states.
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

        private void DefaultButton_Click(object sender, RoutedEventArgs e)
        {
            // The default button is checkable, so it is unchecked straight away to make it behave
            // like a plain push button.
            DefaultButton.IsChecked = false;
            SetDefaultSettings();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The URL, ID and folder already live in Settings.Default; only the password is copied
            // in here, encrypted, before Save persists everything.
            string tmp = AES256.Instance.EncryptText(passwordBox.Password);
            Settings.Default.webServerPassword = tmp;
            Settings.Default.Save();
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreSettings();
            Close();
        }

        private void SetDefaultSettings()
        {
            // Text settings become empty strings, but the password becomes null; nothing is saved,
            // so Cancel can still bring back the snapshot.
            Settings.Default.webServerURL = "";
            Settings.Default.webServerID = "";
            Settings.Default.webServerPassword = null;
            Settings.Default.webServerSharedFolder = "";
            passwordBox.Clear();
        }

        private void BackupSettings()
        {
            _webServerURL = Settings.Default.webServerURL;
            _webServerID = Settings.Default.webServerID;
            _webServerPassword = Settings.Default.webServerPassword;
            _webServerSharedFolder = Settings.Default.webServerSharedFolder;
            // The stored encrypted password is decrypted into the password box for editing.
            passwordBox.Password = AES256.Instance.DecryptText(_webServerPassword);
        }

        private void RestoreSettings()
        {
            // Reverts only the in-memory settings; since Save is not called, whatever was
            // persisted earlier stays as it is.
            Settings.Default.webServerURL = _webServerURL;
            Settings.Default.webServerID = _webServerID;
            Settings.Default.webServerPassword = _webServerPassword;
            Settings.Default.webServerSharedFolder = _webServerSharedFolder;
            passwordBox.Password = AES256.Instance.DecryptText(_webServerPassword);
        }

        private async void verifyButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecks the verify toggle so it acts as a push button; when validation fails,
            // CheckNetworkSettings has already shown a warning and no request is sent.
            verifyButton.IsChecked = false;
            if (CheckWebServerSettings(out string url, out string sharedFolder, out string id, out string passwd))
            {
                // The request goes to the base URL only; the shared folder is checked for form but
                // not contacted.
                var ret = await IsValidURL(url, id, passwd);

                // A status of OK gives the success text; anything else appends the status name,
                // for example "(Unauthorized).".
                var resultWindow = new MessageWindow
                {
                    Title = ECG.Properties.Resources.VERIFICATION,
                    Image = MessageBoxImage.Exclamation,
                    Button = MessageWindowButton.OK,
                    Message = (ret == HttpStatusCode.OK) ? ECG.Properties.Resources.VERIFYOK : $"{ECG.Properties.Resources.VERIFYFAIL}({ret})."
                };
                resultWindow.ShowDialog();  
            }
        }

        private bool CheckWebServerSettings(out string url, out string folder, out string id, out string passwd)
        {
            url = Settings.Default.webServerURL;
            folder = Settings.Default.webServerSharedFolder;
            id =  Settings.Default.webServerID;
            // The password is read from the box because the settings hold only its encrypted form.
            passwd = passwordBox.Password;
            return CheckNetworkSettings(url, folder); 
        }

        private bool CheckNetworkSettings(string url, string folder)
        {
            // The URL must be non-empty and an absolute URI.
            if (url == "" || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                ShowWarning(Properties.Resources.CHECKURL);
                return false;
            }
            if (folder == "" || !Uri.IsWellFormedUriString($"{url}{folder}", UriKind.Absolute))
            {
                ShowWarning(Properties.Resources.CHECKFOLDER);
                return false;
            }
            return true;
        }

        private void ShowWarning(string message)
        {
            MessageWindow warningWindow = new MessageWindow
            {
                Title = Properties.Resources.WARNING,
                Message = message,
                Image = MessageBoxImage.Exclamation,
                Button = MessageWindowButton.OK
            };
            warningWindow.ShowDialog();
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var url = (sender as TextBox).Text;
            if (url.Length > 0 && !Regex.IsMatch(url, @"^https?:\/\/", RegexOptions.IgnoreCase))
            {
                url = "https://" + url;
                // The prefixed value is written to the setting, not to the text box.
                Settings.Default.webServerURL = url;
            }
        }

        /// <summary>
        /// Sends a HEAD request and returns the response status; any exception, such as an
        /// unreachable host, is reported as BadRequest, so that code can mean either a real 400 or
        /// a failed request.
        /// </summary>
        private async Task<HttpStatusCode> IsValidURL(string url, string id, string passwd)
        {
            try
            {
                HttpClient client = new HttpClient();
                using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    // False for both a null and an empty ID, so no Authorization header is sent
                    // then.
                    if (id?.Length > 0)
                    {
                        // Basic credentials are "id:password" encoded as Base64.
                        string base64 = id + ":" + passwd;
                        base64 = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(base64));
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64);
                    }                    
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        return response.StatusCode;
                    }
                }
            }
            catch (System.Exception)
            {
                return HttpStatusCode.BadRequest;
            }
        }
    }
}
