/*
 * Shows and edits the connection settings for a remote service: server address, hospital code,
 * gateway id, client id and secret. The constructor sets the scale, loads the XAML, registers the
 * theme resources, then copies the stored application settings into private fields and onto the
 * labels. Import reads a JSON file into OpenCardioIQSettings and overwrites both the fields and
 * the labels. Only OK writes the fields back to Settings.Default and saves them. Cancel and Escape
 * close the window without writing anything. ScaleX and ScaleY are coerced to a usable range and
 * recomputed when the DPI changes.
 */
using System;
using CommonLibs;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ECG.Properties;
using Microsoft.Win32;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ECG.FileFormat
{
    /// <summary>
    /// OpenCardioIQSetupWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class OpenCardioIQSetupWindow : Window
    {
        #region 멤버 변수

        /// <summary>
        /// Defaults to 1.0. The coerce callback turns NaN into 1 and raises values below 0.1 to
        /// 0.1. The change callback forwards to the instance virtual, which does nothing here.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register(
            "ScaleX", typeof(double), typeof(OpenCardioIQSetupWindow),
            new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register(
            "ScaleY", typeof(double), typeof(OpenCardioIQSetupWindow),
            new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// Working copy of the settings. It is filled from Settings.Default at construction or from
        /// an imported file, and reaches persistent storage only through OKButton_Click.
        /// </summary>
        private string _hospitalCode;
        private string _gatewayId;
        private string _clientId;
        private string _clientSecret;

        // Settings
        private string _serverAddr;

        // Data
        private OpenCardioIQSettings _serviceSettings;

        /// <summary>
        /// Tells AddResource how to read its content string: a colour for a brush, or a PNG file
        /// name under the White or Black resource folder.
        /// </summary>
        enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack };

        #endregion        

        #region 생성자, 소멸자

        public OpenCardioIQSetupWindow()
        {
            // Order matters here. The scale is set before the XAML loads. The theme adds keys to
            // Resources, which throws on a duplicate key, so it must run only once.
            // InitializeSettings writes to named controls, which exist only after
            // InitializeComponent.
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
            InitializeSettings();
        }

        #endregion

        #region 이벤트

        /// <summary>
        /// Escape closes without saving, the same as Cancel.
        /// </summary>
        private void openCardioIQSetupWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Centers the dialog over the main window using its scaled size, then moves it down by 100
        /// * ScaleY. For example, with main left 100, width 1600, ActualWidth 800 and ScaleX 0.8,
        /// Left = 100 + (1600 - 640) / 2 = 580.
        /// </summary>
        private void openCardioIQSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            double left = Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;

            Left = left + (width - (ActualWidth * ScaleX)) / 2;
            Top = top + ((height - (ActualHeight * ScaleY)) / 2) + (100 * ScaleY);
        }

        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        public double ScaleY
        {
            get => (double)GetValue(ScaleYProperty);
            set => SetValue(ScaleYProperty, value);
        }

        /// <summary>
        /// Static entry point required by the dependency property metadata. It hands the value to
        /// the instance override and returns any other object's value unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            if (o is OpenCardioIQSetupWindow setupWindow)
                return setupWindow.OnCoerceScaleValue((double)value);

            return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is OpenCardioIQSetupWindow setupWindow)
                setupWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Has a lower bound only. NaN becomes 1.0, 0.05 becomes 0.1, and 2.0 stays 2.0. The 1.0f
        /// literal widens to the double 1.0.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook for derived windows that need to react to a scale change.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Ignores the DPI values passed in. It rescales against a 1920x1080 reference capped at 1,
        /// so a 1280-wide primary screen gives ScaleX 0.667 and a 2560-wide one gives 1.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);

            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        #endregion

        #region 함수

        private void InitializeScale()
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            // Same formula as OnDpiChanged: the primary screen size divided by the reference size,
            // never above 1. Smaller screens shrink the dialog, and larger ones do not enlarge it.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        /// <summary>
        /// Utils.IsDarkMode picks the theme. The light and dark sets register the same 24 brush
        /// keys and 10 image keys, so XAML references resolve whichever theme is used.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode() == false)
            {
                SetWhiteTheme();
                return;
            }
            SetDarkTheme();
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
        /// BrushConverter parses hex colour strings, including short forms such as "#888". Image
        /// entries become pack URIs into the ECG assembly's Resources/White or Resources/Black
        /// folder. Resources.Add throws if the key is already present.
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
            }
        }

        /// <summary>
        /// The file names are the same for both themes. Only the folder chosen by blackOrWhite
        /// differs.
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
        /// Copies all five working fields into Settings.Default and saves them. Values that were
        /// never imported keep what InitializeSettings loaded, so the stored settings are only
        /// changed by an import followed by OK.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.bimServerAddr = _serverAddr;
            Settings.Default.bimHospitalCode = _hospitalCode;
            Settings.Default.bimGatewayId = _gatewayId;
            Settings.Default.bimClientId = _clientId;
            Settings.Default.bimSecret = _clientSecret;
            Settings.Default.Save();
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Accepts a single .json file.
            var ofd = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "AI Server settings file (*.json)|*.json"
            };
            // ShowDialog returns a bool?, and only true (not false or null) leads to the import.
            if (ofd.ShowDialog() == true) // when user clicked OK
            {
                OpenSettingsFile(ofd.FileName);                
            }
            // Resets the toggle-style import button whether or not a file was chosen.
            ImportButton.IsChecked = false;
        }

        private void OpenSettingsFile(string filename)
        {
            // Any read or deserialization error is shown in a message box owned by this window.
            // The method then returns, leaving the fields and labels as they were.
            try
            {
                var settings = System.IO.File.ReadAllText(filename);
                _serviceSettings = (OpenCardioIQSettings)JsonSerializer.Deserialize(settings, typeof(OpenCardioIQSettings));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message);
                return;
            }
            // A file whose JSON is the literal null deserializes to null. This check then skips
            // the update, so nothing changes.
            if (_serviceSettings != null)
            {
                ServerAddr.Content = _serviceSettings.EndPoint;
                HospitalCode.Content = _serviceSettings.HospitalCode;
                GatewayId.Content = _serviceSettings.GatewayID;
                ClientId.Content = _serviceSettings.ClientID;
                _serverAddr = _serviceSettings.EndPoint;
                _hospitalCode = _serviceSettings.HospitalCode;
                _gatewayId = _serviceSettings.GatewayID;
                _clientId = _serviceSettings.ClientID;
                // The secret is kept for saving but is not shown on any label.
                _clientSecret = _serviceSettings.ClientSecretCode;
            }
        }
        
        /// <summary>
        /// Loads the stored values into the working fields and shows all of them except the secret.
        /// Until an import happens, OK writes these same values back.
        /// </summary>
        private void InitializeSettings()
        {
            _serverAddr = Settings.Default.bimServerAddr;
            _hospitalCode = Settings.Default.bimHospitalCode;
            _gatewayId = Settings.Default.bimGatewayId;
            _clientId = Settings.Default.bimClientId;
            _clientSecret = Settings.Default.bimSecret;
            
            ServerAddr.Content = _serverAddr;
            HospitalCode.Content = _hospitalCode;
            GatewayId.Content = _gatewayId;
            ClientId.Content = _clientId;
        }

        #endregion
    }
}
