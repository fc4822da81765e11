/*
 * Shows a home screen of four feature buttons and reports which one the user picks. The
 * constructor first derives ScaleX and ScaleY from the primary screen size against a 1920×1080
 * reference. It then loads the XAML and fills the window's resource dictionary with brushes and
 * images for the light or dark theme. Last, it sizes the buttons for that theme. A button click,
 * or the E, P, W or F key, goes through Button_Click, which raises Selected with an integer code
 * and then closes the window.
 */
using CommonLibs;
using System;
using System.Windows;
using System.Windows.Input;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// HomeWindow.xaml 的互動邏輯
    /// </summary>
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// Subscribers get 1 for ecgButton, 2 for fileButton, 3 for patientButton, 4 for
        /// worklistButton, and 0 if the clicked button has any other name.
        /// </summary>
        public delegate void FeatureHandler(int selectedFeature);
        public event FeatureHandler Selected;

        /// <summary>
        /// Order matters: scale is set before the XAML loads, and InitializeLayout must follow
        /// InitializeComponent because the named button fields are only assigned there; calling it
        /// earlier would hit null references.
        /// </summary>
        public HomeWindow()
        {
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
            InitializeLayout();
        }

        /// <summary>
        /// Picks one set of size, font and placement values and applies it to all four buttons.
        /// Light mode uses wide 584×184 buttons with bold size-44 text pushed left by 220 of
        /// padding. Dark mode uses 320×320 squares with normal size-32 text, centred, pushed down
        /// by 160 and with a margin of 4.
        /// </summary>
        private void InitializeLayout()
        {
            int width = 584;
            int height = 184;
            int fontSize = 44;
            FontWeight fontWeight = FontWeights.Bold;
            Thickness padding = new Thickness(220, 0, 0, 20);
            HorizontalAlignment alignment = HorizontalAlignment.Left;
            Thickness margin = new Thickness(0);
            // Queried here separately from InitializeTheme, so layout and theme each follow what
            // IsDarkMode returns at their own call.
            if (Utils.IsDarkMode())
            {
                width = height = 320;
                fontSize = 32;
                fontWeight = FontWeights.Normal;
                padding = new Thickness(0, 160, 0, 0);
                alignment = HorizontalAlignment.Center;
                margin = new Thickness(4);
            }
            SetButtonProperties(ecgButton, width, height, fontSize, fontWeight, padding, alignment, margin);
            SetButtonProperties(patientButton, width, height, fontSize, fontWeight, padding, alignment, margin);
            SetButtonProperties(worklistButton, width, height, fontSize, fontWeight, padding, alignment, margin);
            SetButtonProperties(fileButton, width, height, fontSize, fontWeight, padding, alignment, margin);
        }

        private void SetButtonProperties(UniversalButton button, int width, int height, int contentSize, System.Windows.FontWeight fontWeight, System.Windows.Thickness padding, System.Windows.HorizontalAlignment alignment, Thickness margin)
        {
            button.Width = width;
            button.Height = height;
            button.ContentSize = contentSize;
            button.ContentWeight = fontWeight;
            button.ContentPadding = padding;
            button.ContentHorizontalAlignment = alignment;
            button.Margin = margin;
        }

        #region 視窗縮放時取得比例功能
        /// <summary>
        /// Reference resolution; a primary screen of exactly this size gives ScaleX and ScaleY of
        /// 1.
        /// </summary>
        private const double InitialScreenWidth = 1920;
        private const double InitialScreenHeight = 1080;

        /// <summary>
        /// Both scale properties default to 1, and every value set passes OnCoerceScaleValue before
        /// OnScaleValueChanged sees it.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(HomeWindow),
                new UIPropertyMetadata((double)1, OnScaleValueChanged,
                    OnCoerceScaleValue));

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(HomeWindow),
                new UIPropertyMetadata((double)1, OnScaleValueChanged,
                    OnCoerceScaleValue));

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
        /// Static callbacks required by the property metadata; they forward to the instance
        /// virtuals so derived windows can override them, and pass the value through unchanged for
        /// any other object type.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            if (o is HomeWindow mainWindow)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is HomeWindow mainWindow)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1 and anything below 0.1 is raised to 0.1, so a zero or negative ratio never
        /// reaches the property; for example 0 coerces to 0.1 while 1.5 passes unchanged.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty here; it runs after coercion with the old and new values, for derived windows to
        /// react to a scale change.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Recomputes both ratios when the window's DPI changes, always from the primary screen
        /// rather than the monitor the window is on; a primary screen reporting 2560×1440 gives
        /// 1.333 for both.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            //設定新的DPI值
            ScaleX = SystemParameters.PrimaryScreenWidth / InitialScreenWidth;
            ScaleY = SystemParameters.PrimaryScreenHeight / InitialScreenHeight;
        }

        // 初始化設定DPI值
        private void InitializeScale()
        {
            System.Windows.Media.VisualTreeHelper.GetDpi(this);
            // Same ratios as OnDpiChanged, set before InitializeComponent so the properties
            // already hold screen-based values when the markup is created.
            ScaleX = SystemParameters.PrimaryScreenWidth / InitialScreenWidth;
            ScaleY = SystemParameters.PrimaryScreenHeight / InitialScreenHeight;
        }
        #endregion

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
        /// Registers fifteen brushes and then the eighteen images from AddBackgroundImages;
        /// SetDarkTheme uses exactly the same keys, only with other colours and the Black image
        /// folder.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#92a5b8");

            AddResource(ResourceEnum.ColorBrush, "FooterFrBrush", "#99a7b6");

            AddResource(ResourceEnum.ColorBrush, "EcgTextF", "#466e8e");
            AddResource(ResourceEnum.ColorBrush, "EcgTextO", "#ff58e9");
            AddResource(ResourceEnum.ColorBrush, "EcgTextS", "#ff58e9");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#c0ccd6");

            AddResource(ResourceEnum.ColorBrush, "PatientTextF", "#466e8e");
            AddResource(ResourceEnum.ColorBrush, "PatientTextO", "#ff8200");
            AddResource(ResourceEnum.ColorBrush, "PatientTextS", "#ff8200");

            AddResource(ResourceEnum.ColorBrush, "WorklistTextF", "#466e8e");
            AddResource(ResourceEnum.ColorBrush, "WorklistTextO", "#84c940");
            AddResource(ResourceEnum.ColorBrush, "WorklistTextS", "#84c940");

            AddResource(ResourceEnum.ColorBrush, "FileTextF", "#466e8e");
            AddResource(ResourceEnum.ColorBrush, "FileTextO", "#61b0ff");
            AddResource(ResourceEnum.ColorBrush, "FileTextS", "#61b0ff");


            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#9fa0b7");
            AddResource(ResourceEnum.ColorBrush, "FooterFrBrush", "#7d8cab");

            AddResource(ResourceEnum.ColorBrush, "EcgTextF", "#ff5555");
            AddResource(ResourceEnum.ColorBrush, "EcgTextO", "#ff5555");
            AddResource(ResourceEnum.ColorBrush, "EcgTextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#555d6e");

            AddResource(ResourceEnum.ColorBrush, "PatientTextF", "#ff8f0f");
            AddResource(ResourceEnum.ColorBrush, "PatientTextO", "#ff8f0f");
            AddResource(ResourceEnum.ColorBrush, "PatientTextS", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "WorklistTextF", "#88d03a");
            AddResource(ResourceEnum.ColorBrush, "WorklistTextO", "#88d03a");
            AddResource(ResourceEnum.ColorBrush, "WorklistTextS", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "FileTextF", "#37bef0");
            AddResource(ResourceEnum.ColorBrush, "FileTextO", "#37bef0");
            AddResource(ResourceEnum.ColorBrush, "FileTextS", "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Chooses which converter AddResource applies to the content string.
        /// </summary>
        private enum ResourceEnum
        {
            Color,
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        };
        /// <summary>
        /// Converts the string and stores it in the window's own ResourceDictionary under name; Add
        /// throws on a key that already exists, so the theme can be set up only once per window,
        /// and a colour string the converter cannot parse throws too.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    Resources.Add(name, (System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(content)));
                    break;
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new System.Windows.Media.BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    // Image paths are pack URIs into the application's Assets/White or
                    // Assets/Black folder, so both folders need every file name
                    // AddBackgroundImages passes.
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// Adds the background, the logo and four state images for each of the four buttons, all
        /// from the folder chosen by blackOrWhite; passing Color or ColorBrush here would try to
        /// parse the file names as colours.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "backGridImage", "bg.png");
            AddResource(blackOrWhite, "cardioSyncLog", "cardio-sync-logo.png");

            AddResource(blackOrWhite, "EcgButtonEU", "button-ecg-default.png");
            AddResource(blackOrWhite, "EcgButtonEC", "button-ecg-select.png");
            AddResource(blackOrWhite, "EcgButtonO", "button-ecg-over.png");
            AddResource(blackOrWhite, "EcgButtonD", "button-ecg-disable.png");

            AddResource(blackOrWhite, "PatientButtonEU", "button-patient-default.png");
            AddResource(blackOrWhite, "PatientButtonEC", "button-patient-select.png");
            AddResource(blackOrWhite, "PatientButtonO", "button-patient-over.png");
            AddResource(blackOrWhite, "PatientButtonD", "button-patient-disable.png");

            AddResource(blackOrWhite, "WorklistButtonEU", "button-worklist-default.png");
            AddResource(blackOrWhite, "WorklistButtonEC", "button-worklist-select.png");
            AddResource(blackOrWhite, "WorklistButtonO", "button-worklist-over.png");
            AddResource(blackOrWhite, "WorklistButtonD", "button-worklist-disable.png");

            AddResource(blackOrWhite, "FileButtonEU", "button-file-default.png");
            AddResource(blackOrWhite, "FileButtonEC", "button-file-select.png");
            AddResource(blackOrWhite, "FileButtonO", "button-file-over.png");
            AddResource(blackOrWhite, "FileButtonD", "button-file-disable.png");
        }

        /// <summary>
        /// Reached from a button's click and from homeWindow_KeyDown; sender must be a
        /// UniversalButton, since its Name picks the code.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            UniversalButton button = sender as UniversalButton;

            // Copying the event to a local before the null check keeps a subscriber that detaches
            // in between from causing a null call.
            FeatureHandler featureHandler = Selected;
            if (featureHandler != null)
            {
                int feature = 0;
                switch (button.Name)
                {
                    case "ecgButton":
                        feature = 1;
                        break;
                    case "patientButton":
                        feature = 3;
                        break;
                    case "worklistButton":
                        feature = 4;
                        break;
                    case "fileButton":
                        feature = 2;
                        break;
                }
                featureHandler(feature);
            }
            // The window closes whether or not anyone subscribed, so a click with no Selected
            // handler just dismisses it.
            Close();
        }

        /// <summary>
        /// Shortcut keys reuse the click path with null event args, which Button_Click never reads;
        /// all other keys are ignored.
        /// </summary>
        private void homeWindow_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.E:
                    Button_Click(ecgButton, null);
                    break;
                case Key.P:
                    Button_Click(patientButton, null);
                    break;
                case Key.W:
                    Button_Click(worklistButton, null);
                    break;
                case Key.F:
                    Button_Click(fileButton, null);
                    break;
            }
        }
    }
}
