/*
 * Shows a message dialog with an icon and up to three buttons, and reports which choice closed it
 * through Result. The constructor fits the window to the primary screen relative to 1920x1080,
 * loads the XAML, adds light or dark theme resources and binds to itself. On Loaded it centres
 * itself over the main window and, if TimeOutMs is positive, starts a timer that closes it with
 * Result None. Button, Escape and timer handlers each set Result before calling Close, and cancel
 * outcomes also cancel the shared Cts. Button1Content to Button3Content replace the labels that
 * Button writes, so they take effect only when set after Button.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLibs;

namespace ECG
{
    public partial class MessageWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created only in the Loaded handler when TimeOutMs is positive; its Elapsed event is
        /// handled off the UI thread, so the handler marshals back through the Dispatcher.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Set in OnClosed so that a timer callback arriving after the user closed the window does
        /// nothing.
        /// </summary>
        private bool _isClosed;

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(MessageWindow), new PropertyMetadata(""));

        /// <summary>
        /// Remembered so the click handlers can decide whether buttons mean OK/Cancel or Yes/No.
        /// </summary>
        private MessageWindowButton _button;
        private string _button1Content;
        private string _button2Content;
        private string _button3Content;

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set
            {
                SetValue(MessageProperty, value);
                // SetValue already notifies bindings on the dependency property; this also raises
                // INotifyPropertyChanged, but only when the value is set through this wrapper.
                OnPropertyChanged("Message");
            }
        }

        /// <summary>
        /// Stays at its default (None) if the window is closed in a way none of the handlers below
        /// cover.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// Optional; cancelled on Escape, the third button, and a Cancel result from the second
        /// button, but not on timeout or a Yes/No choice.
        /// </summary>
        public CancellationTokenSource Cts { get; set; }
        /// <summary>
        /// Read only when the window loads, so it must be set before showing; zero or negative
        /// means no timeout.
        /// </summary>
        public double TimeOutMs { get; set; }

        public MessageWindow()
        {
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
            // Lets bindings resolve against this window's own properties such as Message and
            // IconSource.
            DataContext = this;
            Loaded += MessageWindow_Loaded;
        }

        private void MessageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            double left = Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;
            // Uses ActualWidth times ScaleX as the on-screen size; e.g. main window at left 100,
            // width 1200, dialog 400 wide at ScaleX 0.5 gives Left = 100 + (1200 - 200) / 2 = 600.
            Left = left + (width - (ActualWidth * ScaleX))/2;
            Top = top + (height - (ActualHeight * ScaleY))/2;

            // With zero or negative TimeOutMs no timer is created.
            if (TimeOutMs > 0)
            {
                _timer = new System.Timers.Timer()
                {
                    Interval = TimeOutMs,
                };
                _timer.Elapsed += Timer_Elapsed;
                _timer.Start();
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping and detaching first makes the timer fire at most once, even though it would
            // otherwise keep repeating.
            _timer.Stop();
            _timer.Elapsed -= Timer_Elapsed;
            _timer = null;
            // Invoke blocks the timer thread until the UI thread has run the close logic.
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, 
                new Action( () =>
                {
                    // Skips closing again and keeps the Result the user already chose.
                    if (_isClosed)
                        return;
                    Result = MessageBoxResult.None;
                    Close();
                }));
        }

        protected override void OnClosed(EventArgs e)
        {
            _isClosed = true;
            base.OnClosed(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape is handled; it always yields Cancel whatever button set is shown.
            switch (e.Key)
            {
                case Key.Escape:
                    Result = MessageBoxResult.Cancel;
                    Cts?.Cancel();
                    Close();
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }

        /// <summary>
        /// Write-only; IconSource raises no change notification, so the icon must be chosen before
        /// bindings read it.
        /// </summary>
        public MessageBoxImage Image
        {
            set
            {
                IconSource = GetIconImage(value);
            }
        }

        public ImageSource IconSource { get; private set; }
        /// <summary>
        /// Question, Asterisk (same as Information) and Hand (same as Error and Stop) get their own
        /// icons; anything else, including None and Warning, gets the exclamation icon.
        /// </summary>
        private ImageSource GetIconImage(MessageBoxImage image)
        {
            Uri uri;
            switch (image)
            {
                case MessageBoxImage.Question:
                    uri = new System.Uri("Resources/question-icon.png", UriKind.Relative);
                    break;
                case MessageBoxImage.Asterisk:
                    uri = new System.Uri("Resources/information-icon.png", UriKind.Relative);
                    break;
                case MessageBoxImage.Hand:
                    uri = new System.Uri("Resources/error-icon.png", UriKind.Relative);
                    break;
                default:
                    uri = new System.Uri("Resources/exclamation-icon.png", UriKind.Relative);
                    break;
            }
            return new BitmapImage(uri);
        }

        /// <summary>
        /// Write-only; sets labels from localized resources and hides unused buttons with Hidden,
        /// which keeps their layout space. OKCancel and YesNo show two buttons, YesNoCancel shows
        /// three.
        /// </summary>
        public MessageWindowButton Button
        {
            set
            {
                _button = value;
                switch (_button)
                {
                    case MessageWindowButton.OK:
                        button1.Content = Properties.Resources.OK;
                        button2.Visibility = Visibility.Hidden;
                        button3.Visibility = Visibility.Hidden;
                        break;
                    case MessageWindowButton.OKCancel:
                        button1.Content = Properties.Resources.OK;
                        button2.Content = Properties.Resources.CANCEL;
                        button3.Visibility = Visibility.Hidden;
                        break;
                    case MessageWindowButton.Cancel:
                        button1.Content = Properties.Resources.CANCEL;
                        button2.Visibility = Visibility.Hidden;
                        button3.Visibility = Visibility.Hidden;
                        break;
                    case MessageWindowButton.YesNo:
                        button1.Content = Properties.Resources.YES;
                        button2.Content = Properties.Resources.NO;
                        button3.Visibility = Visibility.Hidden;
                        break;
                    case MessageWindowButton.YesNoCancel:
                        button1.Content = Properties.Resources.YES;
                        button2.Content = Properties.Resources.NO;
                        button3.Content = Properties.Resources.CANCEL;
                        break;
                    case MessageWindowButton.Close:
                        button1.Content = Properties.Resources.CLOSE;
                        button2.Visibility = Visibility.Hidden;
                        button3.Visibility = Visibility.Hidden;
                        break;
                }
            }
        }
        /// <summary>
        /// Overwrites the label chosen by Button, so assign after Button.
        /// </summary>
        public string Button1Content
        {
            set
            {
                _button1Content = value;
                button1.Content = _button1Content;
            }
        }
        public string Button2Content
        {
            set
            {
                _button2Content = value;
                button2.Content = _button2Content;
            }
        }
        public string Button3Content
        {
            set
            {
                _button3Content = value;
                button3.Content = _button3Content;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Compares numeric enum values against Cancel, so which button sets count as Yes/No
            // depends on the declared order of MessageWindowButton.
            Result = _button > MessageWindowButton.Cancel ? MessageBoxResult.Yes : MessageBoxResult.OK;
            Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Only a Cancel outcome cancels Cts; a No answer leaves it running.
            Result = _button > MessageWindowButton.Cancel ? MessageBoxResult.No : MessageBoxResult.Cancel;
            if (Result == MessageBoxResult.Cancel)
                Cts?.Cancel();
            Close();
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // The third button is shown only for YesNoCancel, where it always means Cancel.
            Result = MessageBoxResult.Cancel;
            Cts?.Cancel();
            Close();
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

        // Using a DependencyProperty as the backing store for ScaleX.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(MessageWindow),
                    new UIPropertyMetadata(1.0,
                            new PropertyChangedCallback(OnScaleValueChanged),
                            new CoerceValueCallback(OnCoerceScaleValue)));

        // Using a DependencyProperty as the backing store for ScaleY.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(MessageWindow),
                    new UIPropertyMetadata(1.0,
                            new PropertyChangedCallback(OnScaleValueChanged),
                            new CoerceValueCallback(OnCoerceScaleValue)));
        /// <summary>
        /// The static callbacks forward to virtual instance methods so derived windows can change
        /// coercion and react to changes.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MessageWindow messageWindow = o as MessageWindow;
            if (messageWindow != null)
                return messageWindow.OnCoerceScaleValue((double)value);
            else return value;
        }
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MessageWindow messageWindow = o as MessageWindow;
            if (messageWindow != null)
                messageWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN becomes 1 and anything below 0.1 is raised to 0.1; e.g. 0.05 becomes 0.1, while
        /// values above 1 pass unchanged.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook for derived classes.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Recomputed on DPI change using the same formula as at construction.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);
        }

        private void InitializeScale()
        {
            // Scales down only, never up: a 1280x720 screen gives 0.667 on each axis, while
            // 2560x1440 stays at 1.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);
        }

        /// <summary>
        /// Chosen once at construction; later system theme changes are not followed.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
            {
                SetDarkTheme();
                return;
            }
            SetWhiteTheme();

        }

        /// <summary>
        /// Both theme methods add the same nine keys, so only one of them runs per window.
        /// </summary>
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
        /// <summary>
        /// Selects how AddResource converts its string value.
        /// </summary>
        private enum ResourceEnum 
        {
            ColorBrush = 0,
            Radius = 1,
            Thick = 2,
        }

        /// <summary>
        /// Colours are parsed from hex strings by BrushConverter; Radius and Thick parse one number
        /// applied uniformly to all corners or sides, and a non-numeric string makes Double.Parse
        /// throw.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch(resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.Radius:
                    Resources.Add(name, new CornerRadius(Double.Parse(content)));
                    break;
                case ResourceEnum.Thick:
                    Resources.Add(name, new Thickness(Double.Parse(content)));
                    break;
            }
        }
    }
}
