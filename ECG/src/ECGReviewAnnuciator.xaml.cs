/*
 * Hosts a row of five toggle buttons that pick how a recorded ECG is reviewed, and raises
 * ECGReviewSelected with the chosen mode whenever one is clicked. The buttons are kept in a list
 * whose order matches the mode values, so one mode always shows as the single checked button. A
 * host can call SetButtonStatus to sync the checks and SetLontermFileMode to enable or disable
 * buttons for long-term files. Light or dark brushes and a corner radius are added to the page
 * resources once, during construction.
 */
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

using ECG;
namespace ECG
{
    public partial class ECGReviewAnnuciator : Page
    {
        /// <summary>
        /// Receives the mode the user just picked; a click raises the event only after the buttons
        /// have been re-checked.
        /// </summary>
        public delegate void ViewSelectionHandler(ECGReviewMode viewMode);
        public event ViewSelectionHandler ECGReviewSelected;

        /// <summary>
        /// Index in this list must equal the integer value of the matching ECGReviewMode, because
        /// SetButtonStatus compares the two directly.
        /// </summary>
        List<ToggleButton> _buttonList = new List<ToggleButton>();
        public ECGReviewAnnuciator()
        {
            DataContext = this;
            InitializeComponent();
            // Runs after InitializeComponent so that title already exists when its Foreground is
            // set.
            InitializeTheme();
            _buttonList.Add(halfButton);
            _buttonList.Add(fullButton);
            _buttonList.Add(stButton);
            _buttonList.Add(beatButton);
            _buttonList.Add(measureButton);

            // The page starts with SixChannel checked and in short-term mode with every button
            // enabled.
            SetButtonStatus();
            SetLontermFileMode(false, CommonLibs.RecordPeriodEnum.Period30s);
        }

        public void SetButtonStatus(ECGReviewMode mode = ECGReviewMode.SixChannel)
        {
            for (int i = 0; i < _buttonList.Count; i++)
            {
                // Checks only the button at the enum's integer value and unchecks the rest; a
                // value outside the list leaves all buttons unchecked.
                _buttonList.ElementAt(i).IsChecked = ((int)mode == i);
            }
        }

        public void SetLontermFileMode(bool isLongterm, CommonLibs.RecordPeriodEnum period)
        {
            // Long-term files label the first button with SIXCH, and other files with SIXCH1.
            halfButton.Content = isLongterm ? global::ECG.Properties.Resources.SIXCH : global::ECG.Properties.Resources.SIXCH1;
            stButton.IsEnabled = !isLongterm;
            beatButton.IsEnabled = !isLongterm;
            if (isLongterm)
            {
                // In long-term mode, measurement stays available except for a ten-minute period,
                // e.g. Period30s leaves it enabled and Period10m disables it.
                measureButton.IsEnabled = !(period == CommonLibs.RecordPeriodEnum.Period10m);
            }
            else
            {
                measureButton.IsEnabled = true;
            }
        }

        #region Event
        private void halfButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(ECGReviewMode.SixChannel);
            // The null-conditional call lets clicks work when nothing has subscribed yet.
            ECGReviewSelected?.Invoke(ECGReviewMode.SixChannel);
        }

        private void fullButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(ECGReviewMode.TwelveChannel);
            ECGReviewSelected?.Invoke(ECGReviewMode.TwelveChannel);
        }

        private void stButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(ECGReviewMode.STMap);
            ECGReviewSelected?.Invoke(ECGReviewMode.STMap);
        }

        private void beatButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(ECGReviewMode.Beat);
            ECGReviewSelected?.Invoke(ECGReviewMode.Beat);
        }

        private void measureButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(ECGReviewMode.Measurement);
            ECGReviewSelected?.Invoke(ECGReviewMode.Measurement);
        }
        #endregion

        #region Theme
        /// <summary>
        /// Must run once only, because ResourceDictionary.Add throws on a key that is already
        /// present.
        /// </summary>
        private void InitializeTheme()
        {
            if (CommonLibs.Utils.IsDarkMode())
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
            title.Foreground = MakeBrush("#758fa9");
            this.Resources.Add("DefaultBdBrush", MakeBrush("#7e98b2"));
            this.Resources.Add("DefaultBkBrush", MakeBrush("#eaf0f5"));
            this.Resources.Add("DefaultTxtColor", MakeBrush("#758fa9"));

            this.Resources.Add("MouseOverBdBrush", MakeBrush("#ffffff"));
            this.Resources.Add("MouseOverBkBrush", MakeBrush("#61aaf5"));
            this.Resources.Add("MouseOverTxtColor", MakeBrush("#ffffff"));

            this.Resources.Add("SelectBdBrush", MakeBrush("#ffffff"));
            this.Resources.Add("SelectBkBrush", MakeBrush("#758fa9"));
            this.Resources.Add("SelectTxtColor", MakeBrush("#ffffff"));

            this.Resources.Add("DisableBdBrush", MakeBrush("#ffffff"));
            this.Resources.Add("DisableBkBrush", MakeBrush("#eaf0f5"));
            this.Resources.Add("DisableTxtColor", MakeBrush("#ffffff"));

            // Dividing by the horizontal DPI scale keeps the radius at a fixed count of device
            // pixels, e.g. 22 at 150% scaling gives 22 / 1.5 ≈ 14.67 units.
            DpiScale srcDpi = VisualTreeHelper.GetDpi(this);
            this.Resources.Add("BdRadius", new CornerRadiusConverter().ConvertFrom(22.0 / srcDpi.DpiScaleX));
        }

        private void SetDarkTheme()
        {
            title.Foreground = MakeBrush("#cbd2e6");

            this.Resources.Add("DefaultBdBrush", MakeBrush("#1b1e28"));
            this.Resources.Add("DefaultBkBrush", MakeBrush("#373c4a"));
            this.Resources.Add("DefaultTxtColor", MakeBrush("#cbd2e6"));

            this.Resources.Add("MouseOverBdBrush", MakeBrush("#111319"));
            this.Resources.Add("MouseOverBkBrush", MakeBrush("#ffa200"));
            this.Resources.Add("MouseOverTxtColor", MakeBrush("#ffffff"));

            this.Resources.Add("SelectBdBrush", MakeBrush("#111319"));
            this.Resources.Add("SelectBkBrush", MakeBrush("#111319"));
            this.Resources.Add("SelectTxtColor", MakeBrush("#ffa200"));

            this.Resources.Add("DisableBdBrush", MakeBrush("#1f222c"));
            this.Resources.Add("DisableBkBrush", MakeBrush("#373c4a"));
            this.Resources.Add("DisableTxtColor", MakeBrush("#656a79"));

            DpiScale srcDpi = VisualTreeHelper.GetDpi(this);
            // The dark theme uses a smaller 8-pixel radius, scaled the same way.
            this.Resources.Add("BdRadius", new CornerRadiusConverter().ConvertFrom(8.0 / srcDpi.DpiScaleX));
        }

        private static Brush MakeBrush(string color)
        {
            // BrushConverter turns a "#rrggbb" string into a brush, and it throws on text it
            // cannot parse.
            return (Brush)new BrushConverter().ConvertFrom(color);
        }
        #endregion
    }
}
