/*
 * Shows a dialog with the connection status of nine ECG electrodes, decoded from a ushort lead
 * word and a saturation byte, and keeps it current while the window is loaded. The constructor
 * sizes the window to the screen, adds the theme brushes and images to the window's resources,
 * sets electrode labels and colours for the chosen lead notation, and fills two parallel lists of
 * indicators. On Loaded the window centres itself on the main window, shows the initial status and
 * subscribes to ECGModule.Dispatcher.DispatchLeadStatus; Unloaded unsubscribes. Each update runs
 * on the UI thread, colours each indicator, and starts a one-shot timer that greys out any problem
 * electrodes half a second later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using System.Threading;
using ECG.Properties;

using CommonLibs;

namespace ECG
{
    /// <summary>
    /// LeadStatusWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LeadStatusWindow : Window
    {
        /// <summary>
        /// Status ellipses, where list index i is the electrode for (LeadPositionEnum)i in
        /// OnLeadStatus, so the order of the Add calls below must follow that enum.
        /// </summary>
        private List<Ellipse> _lead = new List<Ellipse>();
        /// <summary>
        /// Placement grids kept in step with _lead by index; a problem electrode's grid is hidden
        /// by BlinkStatus and made visible again by the next OnLeadStatus.
        /// </summary>
        private List<Grid> _place = new List<Grid>();
        /// <summary>
        /// Status passed in at construction and shown once on Loaded, before any live update
        /// arrives.
        /// </summary>
        private ushort _leadstate;
        private byte _saturation;
        public LeadStatusWindow(ushort leadstate, byte saturation)
        {
            _leadstate = leadstate;
            _saturation = saturation;

            // Ratio of screen size to a 1920x1080 reference, capped at 1 so the window only
            // shrinks: a 1366-wide screen gives 0.711, a 2560-wide screen gives 1. The coerce
            // callback then keeps the value at or above 0.1.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);

            // InitializeComponent must run first, because the theme and label methods set
            // properties on named elements it creates.
            InitializeComponent();
            InitializeTheme();
            UpdateLabelByStandard();

            //将肢体与胸导联的名称加入到数组中，方便通过循环改变导联关系
            _lead.Add(this.StatusRA);
            // Nine entries only; RL has a label and ellipse but no status indicator, so it never
            // takes part in the status loop.
            _lead.Add(this.StatusLL);
            _lead.Add(this.StatusLA);
            _lead.Add(this.StatusV1);
            _lead.Add(this.StatusV2);
            _lead.Add(this.StatusV3);
            _lead.Add(this.StatusV4);
            _lead.Add(this.StatusV5);
            _lead.Add(this.StatusV6);
            _place.Add(this.PlaceRA);
            _place.Add(this.PlaceLL);
            _place.Add(this.PlaceLA);
            _place.Add(this.PlaceV1);
            _place.Add(this.PlaceV2);
            _place.Add(this.PlaceV3);
            _place.Add(this.PlaceV4);
            _place.Add(this.PlaceV5);
            _place.Add(this.PlaceV6);

            // Subscribing in Loaded rather than here pairs the subscription with the removal in
            // Unloaded.
            this.Loaded += LeadStatusWindow_Loaded;
            this.Unloaded += LeadStatusWindow_Unloaded;
        }

        private void LeadStatusWindow_Loaded(object sender, RoutedEventArgs e)
        {
            double left = Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;
            // Centres the scaled window over the main window: a main window at Left 0 and 1920
            // wide with a window 800 wide and ScaleX 1 gives Left = 0 + (1920 - 800) / 2 = 560.
            this.Left = left + (width - this.ActualWidth * ScaleX) / 2;
            this.Top = top + (height - this.ActualHeight * ScaleY) / 2;

            // Draws the status given to the constructor before live updates start, so the window
            // never opens blank.
            OnLeadStatus(_leadstate, _saturation);
            ECGModule.Dispatcher.DispatchLeadStatus += OnLeadStatus;
        }

        private void LeadStatusWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without this the dispatcher would keep a reference to the closed window and go on
            // calling OnLeadStatus on it.
            ECGModule.Dispatcher.DispatchLeadStatus -= OnLeadStatus;
        }

        ///<summary>关闭按钮点击事件</summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Escape closes the dialog the same way as the close button.
        /// </summary>
        private void leadStatusWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        /// <summary>更新界面上的导联信息</summary>
        public void OnLeadStatus(ushort lead, byte saturation)
        {
            // Lead events may come from another thread; Invoke blocks the caller until the UI
            // thread has applied the update.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate
            {
                // When lead equals 1024 or lead-fault recording is off, both labels read NONE and
                // the indicators keep whatever they last showed.
                if (lead == 1024 || !ECG.Properties.Settings.Default.recordLeadFault)
                {
                    this.LabelLeadFault.Content = ECG.Properties.Resources.NONE;
                    this.LabelSaturation.Content = ECG.Properties.Resources.NONE;
                    return;
                }
                // Indices (0-8) of faulted and of saturated electrodes, turned into names for the
                // summary labels.
                List<int> faultList = new List<int>();
                List<int> saturationList = new List<int>();
                List<LeadStatusEnum> stats = new List<LeadStatusEnum>();

                //循环显示导联状态
                for (int i = 0; i < 9; i++)
                {
                    // Each index is cast straight to LeadPositionEnum, which is why _lead and
                    // _place must follow that enum's order.
                    LeadStatusEnum state = Utils.GetLeadStatus((LeadPositionEnum)i, lead, saturation);
                    this._lead[i].Fill = Utils.GetLeadBrush(state);
                    this._place[i].Visibility = Visibility.Visible;
                    stats.Add(state);
                    // Relies on enum order: any state above Ok is a problem; Saturation goes to
                    // its own list and every other problem state counts as a fault.
                    if (state > LeadStatusEnum.Ok)
                    {
                        if (state == LeadStatusEnum.Saturation)
                        {
                            saturationList.Add(i);
                        }
                        else
                        {
                            faultList.Add(i);
                        }
                    }
                }
                // Starts the delayed grey-out; paired with the fill and Visible set above, problem
                // electrodes blink once per update.
                BlinkStatus(stats);
                // With only saturated electrodes the fault row is cleared instead of reading
                // NORMAL. Example: faults {} and saturation {2} clear the fault row; faults {} and
                // saturation {} show NORMAL in both rows; faults {3} and saturation {4} list both.
                if (faultList.Count == 0 && saturationList.Count > 0)
                {
                    ClearFaultLabel();
                }
                else
                {
                    UpdateStatusLabel(faultList, PanelFaults, FaultInfo, LabelLeadFault, ECG.Properties.Resources.ALLFAULT);
                }
                // Mirror of the rule above: faults with no saturation clear the saturation row
                // rather than report it as normal.
                if (faultList.Count > 0 && saturationList.Count == 0)
                {
                    ClearSaturationLabel();
                }
                else
                {
                    UpdateStatusLabel(saturationList, PanelSaturations, SaturationInfo, LabelSaturation, ECG.Properties.Resources.ALLSATURATION);
                }
            }));
        }

        /// <summary>
        /// One-shot 500 ms timer; its Elapsed handler runs on a thread-pool thread, so the UI work
        /// is marshalled back through the Dispatcher. stats[i] lines up with _lead[i] and
        /// _place[i].
        /// </summary>
        private void BlinkStatus(List<LeadStatusEnum> stats)
        {
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = 500;
            timer.AutoReset = false;
            timer.Elapsed += delegate (object sender, System.Timers.ElapsedEventArgs e)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate
                {
                    for (int i = 0; i < stats.Count; i++)
                    {
                        if (stats[i] > LeadStatusEnum.Ok)
                        {
                            // Only problem electrodes are greyed and their placement hidden; Ok
                            // electrodes keep the colour set in OnLeadStatus.
                            this._lead[i].Fill = Brushes.DarkGray;
                            this._place[i].Visibility = Visibility.Hidden;
                        }
                    }
                }));
            };
            timer.Start();
        }

        /// <summary>
        /// Three layouts: all nine listed shows allmsg centred with the title hidden, none listed
        /// shows NORMAL centred with the title hidden, and any other count shows the title and the
        /// joined names stretched across the panel.
        /// </summary>
        private void UpdateStatusLabel(List<int> list, StackPanel panel, Label title, Label content, string allmsg)
        {
            if (list.Count == 9)
            {
                title.Visibility = Visibility.Hidden;
                content.Content = allmsg;
                panel.HorizontalAlignment = HorizontalAlignment.Center;
                return;
            }
            else if (list.Count == 0)
            {
                title.Visibility = Visibility.Hidden;
                content.Content = ECG.Properties.Resources.NORMAL;
                panel.HorizontalAlignment = HorizontalAlignment.Center;
                return;
            }

            title.Visibility = Visibility.Visible;
            content.Content = GetLeadString(list);
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        /// <summary>
        /// Joins the names of the listed electrodes in the current notation, using ", " between
        /// them, or a bare "," when there are more than seven so the text stays short; for example
        /// three entries give two ", " separators and eight entries give seven "," separators.
        /// </summary>
        private string GetLeadString(List<int> list)
        {
            string msg = string.Empty;
            for (int i = 0; i < list.Count; i++)
            {
                msg += Utils.LeadPosition((LeadNotationEnum)Settings.Default.generalLeadNotation, (LeadPositionEnum)list[i], false);
                if (i < list.Count - 1)
                {
                    msg += list.Count > 7 ? "," : ", ";
                }
            }
            return msg;
        }

        /// <summary>
        /// Hides the fault row entirely, used when only saturation is reported.
        /// </summary>
        private void ClearFaultLabel()
        {
            this.FaultInfo.Visibility = Visibility.Hidden;
            this.LabelLeadFault.Content = "";
            this.PanelFaults.HorizontalAlignment = HorizontalAlignment.Center;
        }

        private void ClearSaturationLabel()
        {
            this.SaturationInfo.Visibility = Visibility.Hidden;
            this.LabelSaturation.Content = "";
            this.PanelSaturations.HorizontalAlignment = HorizontalAlignment.Center;
        }

        /// <summary>
        /// Colours are set first, for the current theme and notation, then label text; a notation
        /// other than CEI or AHA leaves the text from the XAML untouched.
        /// </summary>
        private void UpdateLabelByStandard()
        {
            if (Utils.IsDarkMode())
            {
                UpdateLabelForDarkTheme();
            }
            else
            {
                UpdateLabelForWhiteTheme();
            }
            switch (ECG.Properties.Settings.Default.generalLeadNotation)
            {
                case (int)LeadNotationEnum.CEI:              //欧洲导联方式
                    this.LabelRA.Content = "R";
                    this.LabelLA.Content = "L";
                    this.LabelRL.Content = "N";
                    this.LabelLL.Content = "F";
                    this.LabelV1.Content = "C1";
                    this.LabelV2.Content = "C2";
                    this.LabelV3.Content = "C3";
                    this.LabelV4.Content = "C4";
                    this.LabelV5.Content = "C5";
                    this.LabelV6.Content = "C6";
                    break;
                case (int)LeadNotationEnum.AHA:              //美国导联方式
                    this.LabelRA.Content = "RA";
                    this.LabelLA.Content = "LA";
                    this.LabelRL.Content = "RL";
                    this.LabelLL.Content = "LL";
                    this.LabelV1.Content = "V1";
                    this.LabelV2.Content = "V2";
                    this.LabelV3.Content = "V3";
                    this.LabelV4.Content = "V4";
                    this.LabelV5.Content = "V5";
                    this.LabelV6.Content = "V6";
                    break;
            }
        }

        /// <summary>
        /// Limb electrodes get a coloured outline and label on a white fill; the V4 and V5 fills
        /// and the chest label brush also depend on the notation.
        /// </summary>
        private void UpdateLabelForWhiteTheme()
        {
            switch (Settings.Default.generalLeadNotation)
            {
                case (int)LeadNotationEnum.CEI:              //欧洲导联方式
                    this.EllpiseRA.Stroke = Brushes.Red;
                    this.EllpiseRA.Fill = Brushes.White;
                    this.EllpiseLA.Stroke = Brushes.Yellow;
                    this.EllpiseLA.Fill = Brushes.White;
                    this.EllpiseRL.Stroke = Brushes.Black;
                    this.EllpiseRL.Fill = Brushes.White;
                    this.EllpiseLL.Stroke = Brushes.Green;
                    this.EllpiseLL.Fill = Brushes.White;

                    this.LabelRA.Foreground = Brushes.Red;
                    this.LabelLA.Foreground = Brushes.Yellow;
                    this.LabelRL.Foreground = Brushes.Black;
                    this.LabelLL.Foreground = Brushes.Green;

                    this.EllpiseV4.Fill = Brushes.Brown;
                    this.EllpiseV5.Fill = Brushes.Black;

                    // ChestLabelBrush is added only in the CEI and AHA branches, so any other
                    // notation leaves that key out of the window resources.
                    this.Resources.Add("ChestLabelBrush", Brushes.White);
                    break;
                case (int)LeadNotationEnum.AHA:              //美国导联方式
                    this.EllpiseRA.Stroke = Brushes.DarkGray;
                    this.EllpiseRA.Fill = Brushes.White;
                    this.EllpiseLA.Stroke = Brushes.Black;
                    this.EllpiseLA.Fill = Brushes.White;
                    this.EllpiseRL.Stroke = Brushes.Green;
                    this.EllpiseRL.Fill = Brushes.White;
                    this.EllpiseLL.Stroke = Brushes.Red;
                    this.EllpiseLL.Fill = Brushes.White;

                    this.LabelRA.Foreground = Brushes.DarkGray;
                    this.LabelLA.Foreground = Brushes.Black;
                    this.LabelRL.Foreground = Brushes.Green;
                    this.LabelLL.Foreground = Brushes.Red;

                    this.EllpiseV4.Fill = Brushes.Blue;
                    this.EllpiseV5.Fill = Brushes.Orange;

                    this.Resources.Add("ChestLabelBrush", Brushes.Brown);
                    break;
            }
            // Added for every notation, after the switch.
            AddResource(ResourceEnum.ColorBrush, "LimbStrokeBrush", "#758fa9");
        }

        /// <summary>
        /// Dark variant: most limb electrodes are filled with their colour and given a white
        /// outline, and label text is mostly white for contrast.
        /// </summary>
        private void UpdateLabelForDarkTheme()
        {
            switch (ECG.Properties.Settings.Default.generalLeadNotation)
            {
                case (int)LeadNotationEnum.CEI:              //欧洲导联方式
                    this.EllpiseRA.Stroke = Brushes.White;
                    this.EllpiseRA.Fill = Brushes.Red;
                    this.EllpiseLA.Stroke = Brushes.White;
                    this.EllpiseLA.Fill = Brushes.Yellow;
                    this.EllpiseRL.Stroke = Brushes.White;
                    this.EllpiseRL.Fill = Brushes.Black;
                    this.EllpiseLL.Stroke = Brushes.White;
                    this.EllpiseLL.Fill = Brushes.Green;

                    this.LabelRA.Foreground = Brushes.White;
                    this.LabelLA.Foreground = Brushes.Black;
                    this.LabelRL.Foreground = Brushes.White;
                    this.LabelLL.Foreground = Brushes.White;

                    this.EllpiseV4.Fill = Brushes.Brown;
                    this.EllpiseV5.Fill = Brushes.Black;
                    
                    this.Resources.Add("ChestLabelBrush", Brushes.White);

                    break;
                case (int)LeadNotationEnum.AHA:              //美国导联方式
                    this.EllpiseRA.Stroke = Brushes.DarkGray;
                    this.EllpiseRA.Fill = Brushes.White;
                    this.EllpiseLA.Stroke = Brushes.White;
                    this.EllpiseLA.Fill = Brushes.Black;
                    this.EllpiseRL.Stroke = Brushes.White;
                    this.EllpiseRL.Fill = Brushes.Green;
                    this.EllpiseLL.Stroke = Brushes.White;
                    this.EllpiseLL.Fill = Brushes.Red;

                    this.LabelRA.Foreground = Brushes.DarkGray;
                    this.LabelLA.Foreground = Brushes.White;
                    this.LabelRL.Foreground = Brushes.White;
                    this.LabelLL.Foreground = Brushes.White;

                    this.EllpiseV4.Fill = Brushes.Blue;
                    this.EllpiseV5.Fill = Brushes.Orange;

                    this.Resources.Add("ChestLabelBrush", Brushes.Brown);

                    break;
            }
            // White limb outline for the dark background, added for every notation as in the white
            // theme.
            AddResource(ResourceEnum.ColorBrush, "LimbStrokeBrush", "#ffffff");
        }

        /// <summary>
        /// Parses a colour string such as "#758fa9" into a Brush with BrushConverter.
        /// </summary>
        private Brush NewBrush(string content)
        {
            return (Brush)new BrushConverter().ConvertFrom(content);
        }

        #region ScaleProperty

        /// <summary>
        /// Both scale properties default to 1.0 and pass through OnCoerceScaleValue, so any value
        /// set is clamped before it is stored.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(LeadStatusWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(LeadStatusWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public double ScaleX
        {
            get
            {
                return (double)GetValue(ScaleXProperty);
            }
            set
            {
                SetValue(ScaleXProperty, value);
            }
        }

        public double ScaleY
        {
            get
            {
                return (double)GetValue(ScaleYProperty);
            }
            set
            {
                SetValue(ScaleYProperty, value);
            }
        }
        /// <summary>
        /// Static WPF callback that forwards to the instance's overridable coerce method; for any
        /// other object the value passes through unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            LeadStatusWindow leadStatusWindow = o as LeadStatusWindow;
            if (leadStatusWindow != null)
                return leadStatusWindow.OnCoerceScaleValue((double)value);
            else return value;
        }

        /// <summary>
        /// Forwards change notifications to the instance's overridable hook.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LeadStatusWindow leadStatusWindow = o as LeadStatusWindow;
            if (leadStatusWindow != null)
                leadStatusWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 is raised to 0.1 (0.05 becomes 0.1); with the
        /// screen-ratio values set here the result stays between 0.1 and 1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook that a derived window can override to react to a new scale.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }
        /// <summary>
        /// Recomputes both scales from the current screen size when the window's DPI changes, using
        /// the same formula as the constructor.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);
        }
        #endregion

        #region UI
        /// <summary>
        /// Chooses the colour and image set from Utils.IsDarkMode; this runs once, before the label
        /// colours are set.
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
        private void SetWhiteTheme()
        {
            //背景图片相关
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "StatusBkBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "LabelFrBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "StatusFrBrush", "#ffd800");
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        /// <summary>
        /// Same resource keys as the white theme with darker values and the black image folder, so
        /// either theme satisfies the same resource lookups.
        /// </summary>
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

        /// <summary>
        /// Colours are parsed from hex strings; images are loaded from pack URIs in the ECG
        /// assembly's Resources/White or Resources/Black folder. ResourceDictionary.Add throws when
        /// the key already exists, so each key can be added only once per window.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    {
                        this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    }
                    break;
                case ResourceEnum.PngImageWhite:
                    {
                        this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    }
                    break;
                case ResourceEnum.PngImageBlack:
                    {
                        this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Selects how AddResource reads its content string: as a colour, or as a file name in the
        /// white or black image folder.
        /// </summary>
        private enum ResourceEnum
        {
            ColorBrush = 0,
            PngImageWhite,
            PngImageBlack,
        }

        /// <summary>
        /// Loads the close button and two body images under fixed keys from the folder that matches
        /// the theme.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CloseButton", "close-button-28-px.png");
            AddResource(blackOrWhite, "Body1", "body-gray-1.png");
            AddResource(blackOrWhite, "Body2", "body-gray-2.png");
        }
        #endregion
    }
}
