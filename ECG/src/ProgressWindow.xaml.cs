/*
 * Shows a small progress dialog with a spinning icon and a message, centered over the
 * application's main window. The constructor first works out a scale from the primary screen size,
 * then builds the XAML, then adds light or dark theme resources, and binds the window to itself.
 * Cancellation works through the Cts source that the caller assigns. When Cts is set, Escape or
 * the cancel button cancels it and closes the window. When Cts is null, the cancel button is
 * hidden and Escape does nothing.
 */
using CommonLibs;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ECG
{
    /// <summary>
    /// ProgressWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ProgressWindow : Window, INotifyPropertyChanged
    {
        public ProgressWindow()
        {
            // ScaleX and ScaleY get their values here, before InitializeComponent builds the XAML.
            // The theme is added afterwards so that it can reach resources the XAML defines.
            InitializeScale();
            InitializeComponent();
            InitializeTheme();

            DataContext = this;

            Loaded += ProgressWindow_Loaded;
            KeyDown += ProgressWindow_KeyDown;
        }

        /// <summary>
        /// Must be set before the window loads for the cancel button to show, because Loaded checks
        /// it only once.
        /// </summary>
        public CancellationTokenSource Cts { get; set; }

        private void ProgressWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape only cancels and closes when a token source exists; otherwise the key is
            // ignored and the dialog stays open.
            if (e.Key == Key.Escape)
            {
                if (Cts != null)
                {
                    Cts.Cancel();
                    Close();
                }

            }
        }

        private void ProgressWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Debug.WriteLine("ProgressWindow_Loaded");

            double left = Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;

            // Centers the scaled dialog over the main window. For example, with the main window at
            // left 100 and width 1200, and the dialog 400 wide at ScaleX 0.5: 100 + (1200 - 200) /
            // 2 = 600.
            Left = left + (width - ActualWidth * ScaleX) / 2;
            Top = top + (height - ActualHeight * ScaleY) / 2;

            if (Cts == null)
            {
                // Progress Window ( X ) 버튼 숨김
                CancelButton.Visibility = Visibility.Hidden;
            }

            // 이미지 아이콘 회전 애니메이션
            StartAnimation();
        }

        public void StartAnimation()
        {
            // One full turn every 2 seconds, repeated until the window goes away.
            Storyboard sb = new Storyboard
            {
                Duration = new Duration(TimeSpan.FromSeconds(2)),
                RepeatBehavior = RepeatBehavior.Forever
            };

            var rotationAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = sb.Duration
            };

            // A fresh RotateTransform must be in place before the property path below can resolve
            // its Angle. The icon turns about the point (35, 35).
            messageIcon.RenderTransform = new RotateTransform
            {
                CenterX = 35,
                CenterY = 35
            };

            Storyboard.SetTarget(rotationAnimation, messageIcon);
            Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));

            sb.Children.Add(rotationAnimation);

            sb.Begin();
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(nameof(Message), typeof(string), typeof(ProgressWindow),
                new PropertyMetadata(""));

        /// <summary>
        /// The value is stored as a dependency property, and PropertyChanged is also raised, but
        /// only when it is assigned through this setter; a binding that writes the dependency
        /// property directly skips the event.
        /// </summary>
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set
            {
                SetValue(MessageProperty, value);
                OnPropertyChanged(nameof(Message));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }

        public static readonly DependencyProperty ScaleXProperty =
        DependencyProperty.Register(nameof(ScaleX), typeof(double), typeof(ProgressWindow),
           new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register(nameof(ScaleY), typeof(double), typeof(ProgressWindow),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        /// <summary>
        /// Routes WPF's static coerce callback to the instance method so subclasses can override
        /// it. A non-ProgressWindow object gets the value back unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            ProgressWindow mainWindow = o as ProgressWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ProgressWindow mainWindow = o as ProgressWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1, and any other value is raised to at least 0.1. For example, 0.05 becomes
        /// 0.1 and 0.7 stays 0.7.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Recomputes the scale from the primary screen size rather than from newDpi, with the same
        /// formula used at construction.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);
        }

        private void InitializeScale()
        {
            DpiScale dpiScale = VisualTreeHelper.GetDpi(this);
            // Shrinks the dialog on screens smaller than 1920x1080 and never enlarges it. For
            // example, a width of 1366 gives 1366 / 1920 ≈ 0.711, while 2560 is capped at 1.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);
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

        private void SetWhiteTheme()
        {
            // Each key is added with Resources.Add, which throws on a key that already exists, so
            // a theme can be applied only once per window.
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

            // Uses the indexer, which replaces the existing entries instead of throwing, to swap
            // the cancel button images for their _B variants found through FindResource.
            Resources["imgCancelButton"] = FindResource("imgCancelButton_B");
            Resources["imgCancelClick"] = FindResource("imgCancelClick_B");
        }

        private enum ResourceEnum { ColorBrush, Radius, Thick }
        /// <summary>
        /// Turns the string into a brush, a uniform CornerRadius or a uniform Thickness.
        /// double.Parse uses the current culture, and a bad string throws.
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
                default:
                    break;
            }
        }

        /// <summary>
        /// The button is hidden when Cts is null, so this handler relies on Cts having been set
        /// before Loaded.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Cts.Cancel();
            Close();
        }
    }
}
