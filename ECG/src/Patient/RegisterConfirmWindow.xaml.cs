/*
 * Code-behind for a modal dialog that shows an ID in idBox and reports the user's choice through
 * Result. The Change button yields Yes, Overwrite yields No, and Cancel or Escape yields Cancel.
 * Change stays disabled until the ID text differs from the value captured when the window loaded.
 * The constructor sets the ScaleX and ScaleY dependency properties from the primary screen size
 * relative to 1920x1080, then builds the XAML, then adds light or dark brush and shape resources.
 * On load the window centers itself over the main window using its scaled size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ECG.Patient
{
    /// <summary>
    /// Interaction logic for RegisterConfirmWindow.xaml
    /// </summary>
    public partial class RegisterConfirmWindow : Window
    {
        /// <summary>
        /// Snapshot of the ID as it stood at load time, compared on every text change.
        /// </summary>
        private string _id;
        /// <summary>
        /// Reads and writes idBox directly. A value set before the window is shown becomes the
        /// baseline captured in Window_Loaded.
        /// </summary>
        public string ID
        {
            get => idBox.Text; set
            {
                idBox.Text = value;
            }
        }
        /// <summary>
        /// Stays MessageBoxResult.None if the window closes any way other than the three buttons or
        /// Escape.
        /// </summary>
        public MessageBoxResult Result { get; private set; }
        public RegisterConfirmWindow()
        {
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var left = CommonLibs.Utils.GetWindowLeft(Application.Current.MainWindow);
            var top = CommonLibs.Utils.GetWindowTop(Application.Current.MainWindow);
            var width = Application.Current.MainWindow.RenderSize.Width;
            var height = Application.Current.MainWindow.RenderSize.Height;

            // Example: main window at left 100 and width 1920, with ActualWidth 800 and ScaleX
            // 0.5, gives 100 + (1920 - 400) / 2 = 860.
            Left = left + (width - ActualWidth * ScaleX) / 2;
            Top = top + (height - ActualHeight * ScaleY) / 2;
            // TextChanged can fire before load while _id is still null, which enables Change, so
            // the button is reset to disabled right after the snapshot.
            _id = ID;
            buttonChange.IsEnabled = false;
        }

        private void buttonChange_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }

        private void buttonOverwrite_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Result = MessageBoxResult.Cancel;
                Close();
            }
        }


        #region Scaling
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
        /// Both scales default to 1.0 and pass through OnCoerceScaleValue before being stored.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(RegisterConfirmWindow),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(RegisterConfirmWindow),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            var window = o as RegisterConfirmWindow;
            if (window != null)
                return window.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var window = o as RegisterConfirmWindow;
            if (window != null)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0, and values below 0.1 clamp to 0.1, so 0.05 is stored as 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0;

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

            // Uses only the primary screen size and is capped at 1.0. A width of 1366 gives 1366 /
            // 1920 ≈ 0.711, while 2560 gives 1.0.
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);
            
        }
        private void InitializeScale()
        {
            var dpi = VisualTreeHelper.GetDpi(this);

            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);
        }
        #endregion

        #region Theme
        private void InitializeTheme()
        {
            if (CommonLibs.Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "ContentBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ContentFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "ButtonBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ButtonBdBrush", "#7e98b2");

            AddResource(ResourceEnum.Radius, "ButtonCornerRadius", "24");
            AddResource(ResourceEnum.Thick, "ButtonBorderThickness", "1");
        }
        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBrush", "#737a8e");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "ContentBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "ContentFrBrush", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "ButtonBkBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ButtonBdBrush", "#111319");

            AddResource(ResourceEnum.Radius, "ButtonCornerRadius", "12");
            AddResource(ResourceEnum.Thick, "ButtonBorderThickness", "2");
        }
        private enum ResourceEnum { ColorBrush, Radius, Thick };
        /// <summary>
        /// Resources.Add throws ArgumentException on a duplicate key, so a theme can be applied to
        /// a window only once.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.Radius:
                    Resources.Add(name, new CornerRadius(double.Parse(content)));
                    break;
                case ResourceEnum.Thick:
                    Resources.Add(name, new Thickness(double.Parse(content)));
                    break;
            }
        }
        #endregion

        private void idBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The comparison is ordinal and case-sensitive, so changing "abc" to "ABC" enables
            // Change, and typing back the original text disables it again.
            buttonChange.IsEnabled = !idBox.Text.Equals(_id);
        }
    }
}
