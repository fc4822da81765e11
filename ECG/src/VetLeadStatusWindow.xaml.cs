/*
 * Shows a dialog with the state of four electrodes for one lead-status reading: it colours each
 * marker and lists the leads that are faulted or saturated. The constructor stores the first
 * status word and saturation byte and sets the scale from the screen size. It then adds theme
 * brushes and images to the window resources, sets the electrode letters for the notation setting,
 * and fills two parallel marker lists. On Loaded the window centres itself over the main window,
 * draws the stored reading and subscribes to DispatchLeadStatus; on Unloaded it unsubscribes. Each
 * update runs on the UI thread, and a one-shot 500 ms timer then greys the faulted markers.
 */
using CommonLibs;
using ECG.Properties;
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;

namespace ECG
{
    /// <summary>
    /// Interaction logic for VetLeadStatusWindow.xaml
    /// </summary>
    public partial class VetLeadStatusWindow : Window
    {
        /// <summary>
        /// Default 1.0. Every assignment is first coerced by OnCoerceScaleValue (NaN becomes 1.0,
        /// the minimum is 0.1) before OnScaleValueChanged is told of the change.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX",
            typeof(double), typeof(VetLeadStatusWindow), new UIPropertyMetadata(1.0,
                new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY",
            typeof(double), typeof(VetLeadStatusWindow), new UIPropertyMetadata(1.0,
                new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Only used for the first render in Loaded. Later readings arrive as arguments to
        /// OnLeadStatus and are not stored here.
        /// </summary>
        private ushort _leadstate;
        private byte _saturation;
        /// <summary>
        /// _lead and _place are parallel lists. OnLeadStatus casts index i to LeadPositionEnum, so
        /// the order in which the constructor adds controls decides which marker shows which lead.
        /// </summary>
        private List<Ellipse> _lead = new List<Ellipse>();
        private List<Grid> _place = new List<Grid>();

        public VetLeadStatusWindow(ushort leadstate, byte saturation)
        {
            _leadstate = leadstate;
            _saturation = saturation;

            //use the smaller value
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            // Both factors are capped at 1.0 and only ever scale down. For example, a 1366x768
            // screen gives 1366/1920 ≈ 0.711 and 768/1080 ≈ 0.711, while a 2560x1440 screen gives
            // 1.0 for both.
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);

            // Must run before the theme, label and list steps below, because those steps use the
            // named XAML elements.
            InitializeComponent();

            // InitializeTheme and UpdateLabelByStandard both call Resources.Add. Each key may be
            // added only once per window, so these run a single time, from the constructor.
            InitializeTheme();

            UpdateLabelByStandard();

            _lead.Add(StatusRA);
            _lead.Add(StatusLL);
            _lead.Add(StatusLA);
            _lead.Add(StatusV1);

            _place.Add(PlaceRA);
            _place.Add(PlaceLL);
            _place.Add(PlaceLA);
            _place.Add(PlaceV1);

            // Subscribing is put off until Loaded, when ActualWidth and ActualHeight are known.
            // Unloaded removes the handler so the closed window stops receiving readings.
            Loaded += VetLeadStatusWindow_Loaded;
            Unloaded += VetLeadStatusWindow_Unloaded;
        }

        private void VetLeadStatusWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the scaled size over the main window. With x = 0, a main width of 1920,
            // ActualWidth 800 and ScaleX 0.8: Left = 0 + (1920 - 640) / 2 = 640.
            double x = Utils.GetWindowLeft(Application.Current.MainWindow);
            double y = Utils.GetWindowTop(Application.Current.MainWindow);
            double parent_width = Application.Current.MainWindow.RenderSize.Width;
            double parent_height = Application.Current.MainWindow.RenderSize.Height;

            Left = x + (parent_width - this.ActualWidth * ScaleX) / 2;
            Top = y + (parent_height - this.ActualHeight * ScaleY) / 2;

            // The stored reading is drawn before subscribing, so the window shows the
            // constructor's values at once. After that, each DispatchLeadStatus call replaces
            // them.
            OnLeadStatus(_leadstate, _saturation);
            ECGModule.Dispatcher.DispatchLeadStatus += OnLeadStatus;
        }

        private void VetLeadStatusWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            ECGModule.Dispatcher.DispatchLeadStatus -= OnLeadStatus;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void vetLeadStatusWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window the same way the close button does.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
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

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            // Forwards to the virtual instance method so a derived window can change the rule. Any
            // other DependencyObject gets the value back unchanged.
            if (o is VetLeadStatusWindow window)
                return window.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is VetLeadStatusWindow window)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        //Protected override coerce method. Override this method, if you're interested in coersion for this property
        //in derived classes
        //Default value of 1.0 will be returned if the Zoom value is NaN.
        //Ideally, you would like to implement at least this default behavior when you override the coersion method
        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN becomes 1.0. Any value below 0.1, including negatives, is raised to 0.1, so 0.05
            // becomes 0.1.
            if (double.IsNaN(value))
                return 1.0f;

            //set the lowest zoom factor to be 0.1
            value = Math.Max(0.1, value);
            return value;
        }

        //Protected overriden PropertyChanged method. Override if you want to be informed about the changes
        //to the scale values in your derived class.
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);

            // Uses the same formula as the constructor, so the factors follow the primary screen
            // after a DPI change.
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        private void InitializeTheme()
        {
            // The theme is chosen once, at construction. A later change of mode does not restyle
            // an open window.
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
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "StatusBkBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "LabelFrBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "StatusFrBrush", "#ffd800");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#737a8e");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "StatusBkBrush", "#22262f");
            AddResource(ResourceEnum.ColorBrush, "LabelFrBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "StatusFrBrush", "#ffa200");
            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack };

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            // For ColorBrush, content is a colour string parsed by BrushConverter. For the image
            // kinds, content is a file name under Resources/White/ or Resources/Black/ of the ECG
            // assembly, loaded through a pack URI. The name becomes the resource key.
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/" + "Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/" + "Resources/Black/" + content));
                    break;
            }
        }

        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            // Both themes add the same three keys, so each key always exists whichever theme is
            // chosen.
            AddResource(blackOrWhite, "CloseButton", "close-button-28-px.png");
            AddResource(blackOrWhite, "Body1", "v-body-gray-1.png");
            AddResource(blackOrWhite, "Body2", "v-body-gray-2.png");
        }

        public void OnLeadStatus(ushort lead, byte saturation)
        {
            // Readings can come from the dispatcher event on another thread. Invoke runs the body
            // on the UI thread and blocks the caller until the controls are updated.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
              delegate
              {
                  // For the exact value 0x400, or when recordLeadFault is off, both labels show
                  // NONE and the method returns. Markers keep whatever state they had before.
                  if (lead == 0x400 || !Settings.Default.recordLeadFault)
                  {
                      LabelLeadFault.Content = Properties.Resources.NONE;
                      LabelSaturation.Content = Properties.Resources.NONE;
                      return;
                  }

                  List<int> faults = new List<int>();
                  List<int> saturations = new List<int>();
                  List<LeadStatusEnum> stats = new List<LeadStatusEnum>();
                  // For each position, GetLeadStatus derives a status from the lead word and
                  // saturation byte. The marker is repainted and its grid made visible again,
                  // which undoes the previous blink. Any status above Normal counts: Saturation
                  // goes to saturations, every other status to faults.
                  for (int i = 0; i < 4; i++)
                  {
                      LeadStatusEnum e = Utils.GetLeadStatus((LeadPositionEnum)i, lead, saturation);
                      _lead[i].Fill = Utils.GetLeadBrush(e);
                      _place[i].Visibility = Visibility.Visible;
                      stats.Add(e);
                      if (e > LeadStatusEnum.Normal)
                      {
                          if (e == LeadStatusEnum.Saturation)
                              saturations.Add(i);
                          else
                              faults.Add(i);
                      }
                  }
                  // Label outcomes: faults {0} with no saturations lists lead 0 and clears the
                  // saturation label. No faults with saturations {1,2} clears the fault label and
                  // lists both saturated leads. If both lists are empty, both labels show NORMAL.
                  // If both are non-empty, both labels list their leads.
                  BlinkStatus(stats);
                  // leadFault
                  if (faults.Count == 0 && saturations.Count > 0)
                      ClearFaultLabel();
                  else
                      UpdateStatusLabel(faults, PanelFaults, FaultInfo, LabelLeadFault, Properties.Resources.ALLFAULT);

                  // saturation
                  if (faults.Count > 0 && saturations.Count == 0)
                      ClearSaturationLabel();
                  else
                      UpdateStatusLabel(saturations, PanelSaturations, SaturationInfo, LabelSaturation, Properties.Resources.ALLSATURATION);
              }));
        }

        // 闪烁
        private void BlinkStatus(List<LeadStatusEnum> stats)
        {
            // After 500 ms, every non-normal marker is painted DarkGray and its grid hidden until
            // the next OnLeadStatus shows it again. Repeated readings therefore make faulted leads
            // flash. The closure acts on the statuses of the call that started it.
            Timer t = new Timer();
            t.Interval = 500;
            t.Elapsed += delegate (object sender, ElapsedEventArgs e)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                 delegate
                 {
                     for (int i = 0; i < stats.Count; i++)
                     {
                         if (stats[i] > LeadStatusEnum.Normal)
                         {
                             _lead[i].Fill = Brushes.DarkGray;
                             _place[i].Visibility = Visibility.Hidden;
                         }
                     }
                 }));
            };
            // Elapsed fires only once, on a thread-pool thread, which is why its body goes through
            // Dispatcher.Invoke.
            t.AutoReset = false;
            t.Start();
        }

        private void UpdateStatusLabel(List<int> list, StackPanel panel, Label title, Label content, string allmsg)
        {
            // All four leads show allmsg with the title hidden. None shows NORMAL. Any count from
            // 1 to 3 shows the title and the joined lead names, with the panel stretched instead
            // of centred.
            if (list.Count == 4)
            {
                title.Visibility = Visibility.Hidden;
                content.Content = allmsg;
                panel.HorizontalAlignment = HorizontalAlignment.Center;
            }
            else if (list.Count == 0)
            {
                title.Visibility = Visibility.Hidden;
                content.Content = Properties.Resources.NORMAL;
                panel.HorizontalAlignment = HorizontalAlignment.Center;
            }
            else
            {
                title.Visibility = Visibility.Visible;
                content.Content = GetLeadString(list);
                panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }

        private string GetLeadString(List<int> list)
        {
            string str = String.Empty;
            // Names come from LeadPosition using the current notation setting and are joined with
            // ", ". For example, {0, 2} gives name0 + ", " + name2. An empty list gives an empty
            // string.
            for (int i = 0; i < list.Count; i++)
            {
                str += Utils.LeadPosition((LeadNotationEnum)Settings.Default.generalLeadNotation, (LeadPositionEnum)list[i], true);
                if (i < list.Count - 1)
                    str += list.Count > 7 ? "," : ", ";
            }
            return str;
        }

        private void ClearFaultLabel()
        {
            // Hides the title and empties the text, so the label shows nothing rather than NORMAL.
            FaultInfo.Visibility = Visibility.Hidden;
            LabelLeadFault.Content = String.Empty;
            PanelFaults.HorizontalAlignment = HorizontalAlignment.Center;
        }

        private void ClearSaturationLabel()
        {
            SaturationInfo.Visibility = Visibility.Hidden;
            LabelSaturation.Content = String.Empty;
            PanelSaturations.HorizontalAlignment = HorizontalAlignment.Center;
        }

        private void UpdateLabelByStandard()
        {
            // Theme colours are set first, then letters for the notation setting. If the setting
            // is neither Ha nor Am, the XAML letters and colours stay as they are and
            // ChestLabelBrush is never added.
            if (Utils.IsDarkMode())
            {
                UpdateLabelForDarkTheme();
            }
            else
            {
                UpdateLabelForWhiteTheme();
            }

            switch (Settings.Default.generalLeadNotation)
            {
                case (int)LeadNotationEnum.Ha:
                    LabelRA.Content = "R";
                    LabelLA.Content = "L";
                    LabelRL.Content = "N";
                    LabelLL.Content = "F";
                    LabelV1.Content = "C";
                    break;
                case (int)LeadNotationEnum.Am:
                    LabelRA.Content = "RA";
                    LabelLA.Content = "LA";
                    LabelRL.Content = "RL";
                    LabelLL.Content = "LL";
                    LabelV1.Content = "V";
                    break;
            }
        }

        private void UpdateLabelForWhiteTheme()
        {
            // In the white theme, markers are white with lead-coloured outlines, and each notation
            // has its own colour set. ChestLabelBrush is added only within a matched case.
            switch (Settings.Default.generalLeadNotation)
            {
                case (int)LeadNotationEnum.Ha:
                    EllpiseRA.Stroke = Brushes.Red;
                    EllpiseRA.Fill = Brushes.White;
                    EllpiseLA.Stroke = Brushes.Yellow;
                    EllpiseLA.Fill = Brushes.White;
                    EllpiseRL.Stroke = Brushes.Black;
                    EllpiseRL.Fill = Brushes.White;
                    EllpiseLL.Stroke = Brushes.Green;
                    EllpiseLL.Fill = Brushes.White;

                    LabelRA.Foreground = Brushes.Red;
                    LabelLA.Foreground = Brushes.Yellow;
                    LabelRL.Foreground = Brushes.Black;
                    LabelLL.Foreground = Brushes.Green;
                    this.Resources.Add("ChestLabelBrush", Brushes.White);
                    break;
                case (int)LeadNotationEnum.Am:
                    EllpiseRA.Stroke = Brushes.DarkGray;
                    EllpiseRA.Fill = Brushes.White;
                    EllpiseLA.Stroke = Brushes.Black;
                    EllpiseLA.Fill = Brushes.White;
                    EllpiseRL.Stroke = Brushes.Green;
                    EllpiseRL.Fill = Brushes.White;
                    EllpiseLL.Stroke = Brushes.Red;
                    EllpiseLL.Fill = Brushes.White;
                    LabelRA.Foreground = Brushes.DarkGray;
                    LabelLA.Foreground = Brushes.Black;
                    LabelRL.Foreground = Brushes.Green;
                    LabelLL.Foreground = Brushes.Red;
                    this.Resources.Add("ChestLabelBrush", Brushes.Brown);
                    break;
            }

            // Added whatever the notation, after the switch.
            AddResource(ResourceEnum.ColorBrush, "LimbStrokeBrush", "#758fa9");
        }

        private void UpdateLabelForDarkTheme()
        {
            // In the dark theme, the lead colour moves to the fill and the outlines are mostly
            // white. Label text colours are picked to contrast with each fill.
            switch (Settings.Default.generalLeadNotation)
            {
                case (int)LeadNotationEnum.Ha:
                    EllpiseRA.Stroke = Brushes.White;
                    EllpiseRA.Fill = Brushes.Red;
                    EllpiseLA.Stroke = Brushes.White;
                    EllpiseLA.Fill = Brushes.Yellow;
                    EllpiseRL.Stroke = Brushes.White;
                    EllpiseRL.Fill = Brushes.Black;
                    EllpiseLL.Stroke = Brushes.White;
                    EllpiseLL.Fill = Brushes.Green;

                    LabelRA.Foreground = Brushes.White;
                    LabelLA.Foreground = Brushes.Black;
                    LabelRL.Foreground = Brushes.White;
                    LabelLL.Foreground = Brushes.White;
                    this.Resources.Add("ChestLabelBrush", Brushes.White);
                    break;
                case (int)LeadNotationEnum.Am:
                    EllpiseRA.Stroke = Brushes.DarkGray;
                    EllpiseRA.Fill = Brushes.White;
                    EllpiseLA.Stroke = Brushes.White;
                    EllpiseLA.Fill = Brushes.Black;
                    EllpiseRL.Stroke = Brushes.White;
                    EllpiseRL.Fill = Brushes.Green;
                    EllpiseLL.Stroke = Brushes.White;
                    EllpiseLL.Fill = Brushes.Red;
                    LabelRA.Foreground = Brushes.DarkGray;
                    LabelLA.Foreground = Brushes.White;
                    LabelRL.Foreground = Brushes.White;
                    LabelLL.Foreground = Brushes.White;
                    this.Resources.Add("ChestLabelBrush", Brushes.Brown);
                    break;
            }

            AddResource(ResourceEnum.ColorBrush, "LimbStrokeBrush", "#ffffff");
        }
    }
}
