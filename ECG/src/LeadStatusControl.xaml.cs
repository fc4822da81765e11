/*
 * Shows one ECG lead's electrode state as a colored ellipse icon and a title label. The
 * constructor loads theme-dependent brushes and icons into the control's own Resources, then
 * paints the initial state. Setting Status repaints from those resources, and setting Position
 * relabels the title with the lead notation setting. Saturation and lead-fault states start a
 * one-shot 500 ms timer that switches the look back to gray if the state still holds then. Title
 * clicks are passed on through Clicked.
 */
using CommonLibs;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Converters;
using System.Windows.Controls;

namespace ECG
{
    /// <summary>
    /// Interaction logic for LeadStatusControl.xaml
    /// </summary>
    public partial class LeadStatusControl : UserControl
    {
        public delegate void StateChangeHandler(object sender, RoutedEventArgs e);

        public event StateChangeHandler Clicked;

        private LeadPositionEnum position;
        public LeadPositionEnum Position
        {
            get { return position; }
            set
            {
                position = value;
                // The label depends on isVet as it is at this moment, so isVet should be set
                // before Position.
                Title.Content = Utils.LeadPosition((LeadNotationEnum)Properties.Settings.Default.generalLeadNotation, position, isVet);
            }
        }

        private LeadStatusEnum status;
        public LeadStatusEnum Status
        {
            get { return status; }
            set
            {
                status = value;
                UpdateStatus();
            }
        }

        /// <summary>
        /// isVet is read only when Position or Status is set, so changing it later leaves the title
        /// as it was until one of them is set again.
        /// </summary>
        public bool isVet = false;

        public LeadStatusControl()
        {
            InitializeComponent();
            // UpdateStatus looks up the brushes and icons that InitializeTheme adds to Resources,
            // so the theme has to be loaded first.
            InitializeTheme();
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            Title.Content = Utils.LeadPosition((LeadNotationEnum)Properties.Settings.Default.generalLeadNotation, position, isVet);

            // When lead-fault recording is off, every status is drawn with the None look.
            if (Properties.Settings.Default.recordLeadFault == false)
            {
                BkImage.ImageSource = Resources["NoneIcon"] as ImageSource;
                Title.Foreground = Resources["NoneBrush"] as Brush;

                return;
            }

            switch (status)
            {
                case LeadStatusEnum.None:
                    BkImage.ImageSource = Resources["NoneIcon"] as ImageSource;
                    Title.Foreground = Resources["NoneBrush"] as Brush;
                    break;

                case LeadStatusEnum.Ok:
                    BkImage.ImageSource = Resources["OkIcon"] as ImageSource;
                    Title.Foreground = Resources["OkBrush"] as Brush;
                    break;

                case LeadStatusEnum.Saturation:
                    BkImage.ImageSource = Resources["SaturationIcon"] as ImageSource;
                    Title.Foreground = Resources["SaturationBrush"] as Brush;

                    BlinkStatus();
                    break;

                case LeadStatusEnum.LeadFault:
                    BkImage.ImageSource = Resources["FaultIcon"] as ImageSource;
                    Title.Foreground = Resources["FaultBrush"] as Brush;

                    BlinkStatus();
                    break;
            }
        }

        private void BlinkStatus()
        {
            // AutoReset is false, so the color shows for 500 ms and then turns gray once; nothing
            // toggles back afterward.
            var timer = new Timer { Interval = 500, AutoReset = false };
            timer.Elapsed += (sender, e) =>
            {
                // Elapsed runs on a thread-pool thread, so UI changes go through the Dispatcher;
                // status is reread here, so a newer Ok or None set in the meantime is not
                // overwritten.
                Dispatcher.Invoke(() =>
                {
                    if (status != LeadStatusEnum.Saturation && status != LeadStatusEnum.LeadFault)
                        return;

                    BkImage.ImageSource = Resources["NoneIcon"] as ImageSource;
                    Title.Foreground = Resources["NoneBrush"] as Brush;
                });
            };

            timer.Start();
        }

        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    // ResourceDictionary.Add throws on an existing key, so the theme setup must
                    // run only once per control, as the constructor does.
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;

                case ResourceEnum.PngImageWhite:
                    // content is appended to a pack URI inside the ECG assembly's Resources/White
                    // folder.
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;

                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }
        
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "NoneBrush", "#ffffff");

            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            // Only NoneBrush and the icon folder differ between themes; the other brushes are
            // shared.
            AddResource(ResourceEnum.ColorBrush, "NoneBrush", "#687084");

            AddIconImages(ResourceEnum.PngImageBlack);
        }

        private void AddIconImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "NoneIcon", "ellipse-gray.png");
            AddResource(blackOrWhite, "OkIcon", "ellipse-green.png");
            AddResource(blackOrWhite, "SaturationIcon", "ellipse-yellow.png");
            AddResource(blackOrWhite, "FaultIcon", "ellipse-red.png");

            // These brushes are added whichever icon folder was chosen.
            AddResource(ResourceEnum.ColorBrush, "OkBrush", "#27e145");
            AddResource(ResourceEnum.ColorBrush, "SaturationBrush", "#ffa200");
            AddResource(ResourceEnum.ColorBrush, "FaultBrush", "#ff0000");
        }

        private void Title_Click(object sender, RoutedEventArgs e)
        {
            // Passes on the original sender, which is the clicked title element, not this control.
            Clicked?.Invoke(sender, e);
        }
    }
}
