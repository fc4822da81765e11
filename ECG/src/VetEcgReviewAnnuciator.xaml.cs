/*
 * A page with four toggle buttons that choose a review view and report the choice through
 * ECGReviewSelected. Exactly one button is checked at a time: the one whose position in
 * _buttonList matches the mode. Callers enable or disable the ST, beat and measurement buttons to
 * fit the record type. The theme's brushes and a DPI-scaled corner radius are added to the page
 * resources once, in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CommonLibs;

namespace ECG
{
    /// <summary>
    /// VetECGReviewAnnuciator.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class VetECGReviewAnnuciator : Page
    {
        public delegate void ViewSelectionHandler(VetECGReviewMode viewMode);
        public event ViewSelectionHandler ECGReviewSelected;

        private List<System.Windows.Controls.Primitives.ToggleButton> _buttonList = new List<System.Windows.Controls.Primitives.ToggleButton>();

        public VetECGReviewAnnuciator()
        {
            // DataContext is set before InitializeComponent, so XAML bindings resolve against this
            // page as soon as they are created.
            DataContext = this;
            InitializeComponent();
            InitializeTheme();

            // The list can only be filled after InitializeComponent has created the buttons. The
            // Add order must match the numeric order of VetECGReviewMode, because SetButtonStatus
            // casts each list index to a mode.
            _buttonList.Add(fullButton);
            _buttonList.Add(stButton);
            _buttonList.Add(beatButton);
            _buttonList.Add(measureButton);
            SetButtonStatus(VetECGReviewMode.SevenChannel);

            // Starts with the ST, beat and measurement buttons enabled, as for a normal record.
            SetLontermFileMode(false, RecordPeriodEnum.NORMAL);
        }

        public void SetButtonStatus(VetECGReviewMode mode = VetECGReviewMode.SevenChannel)
        {
            for (int idx = 0; idx < _buttonList.Count; idx++)
            {
                // A button is checked only when its index, cast to VetECGReviewMode, equals mode.
                // A mode outside indexes 0–3 leaves every button unchecked.
                _buttonList.ElementAt(idx).IsChecked = (mode == (VetECGReviewMode)idx);
            }
        }

        /// <summary>
        /// flag true disables ST and beat. Measurement is then disabled only for a LONGTERM period.
        /// flag false enables all three. The full button's state is never changed here.
        /// </summary>
        public void SetLontermFileMode(bool flag, RecordPeriodEnum period)
        {
            stButton.IsEnabled = !flag;
            beatButton.IsEnabled = !flag;
            if (flag == true)
            {
                measureButton.IsEnabled = !(period == RecordPeriodEnum.LONGTERM);
            }
            else
            {
                measureButton.IsEnabled = true;
            }
        }

        private void fullButton_Click(object sender, RoutedEventArgs e)
        {
            // The check state is updated before the event is raised, so listeners see the new
            // state.
            SetButtonStatus(VetECGReviewMode.SevenChannel);
            ECGReviewSelected?.Invoke(VetECGReviewMode.SevenChannel);
        }

        private void stButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(VetECGReviewMode.STMap);
            ECGReviewSelected?.Invoke(VetECGReviewMode.STMap);
        }

        private void beatButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(VetECGReviewMode.Beat);
            ECGReviewSelected?.Invoke(VetECGReviewMode.Beat);
        }

        private void measureButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonStatus(VetECGReviewMode.Measurement);
            ECGReviewSelected?.Invoke(VetECGReviewMode.Measurement);
        }

        // Theme Change Function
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
            title.Foreground = MakeBrush("#758fa9");

            Resources.Add("DefaultBdBrush", MakeBrush("#7e98b2"));
            Resources.Add("DefaultBkBrush", MakeBrush("#eaf0f5"));
            Resources.Add("DefaultTxtColor", MakeBrush("#758fa9"));

            Resources.Add("MouseOverBdBrush", MakeBrush("#ffffff"));
            Resources.Add("MouseOverBkBrush", MakeBrush("#61aaf5"));
            Resources.Add("MouseOverTxtColor", MakeBrush("#ffffff"));

            Resources.Add("SelectBdBrush", MakeBrush("#ffffff"));
            Resources.Add("SelectBkBrush", MakeBrush("#758fa9"));
            Resources.Add("SelectTxtColor", MakeBrush("#ffffff"));

            Resources.Add("DisableBdBrush", MakeBrush("#ffffff"));
            Resources.Add("DisableBkBrush", MakeBrush("#eaf0f5"));
            Resources.Add("DisableTxtColor", MakeBrush("#ffffff"));

            // Dividing by the DPI scale keeps the physical corner radius constant. For example, at
            // 150% scaling (DpiScaleX 1.5) the white theme's 22 becomes about 14.67.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            Resources.Add("BdRadius", new CornerRadiusConverter().ConvertFrom(22.0 / dpi.DpiScaleX));
        }

        private void SetDarkTheme()
        {
            title.Foreground = MakeBrush("#cbd2e6");

            Resources.Add("DefaultBdBrush", MakeBrush("#1b1e28"));
            Resources.Add("DefaultBkBrush", MakeBrush("#373c4a"));
            Resources.Add("DefaultTxtColor", MakeBrush("#cbd2e6"));

            Resources.Add("MouseOverBdBrush", MakeBrush("#111319"));
            Resources.Add("MouseOverBkBrush", MakeBrush("#ffa200"));
            Resources.Add("MouseOverTxtColor", MakeBrush("#ffffff"));

            Resources.Add("SelectBdBrush", MakeBrush("#111319"));
            Resources.Add("SelectBkBrush", MakeBrush("#111319"));
            Resources.Add("SelectTxtColor", MakeBrush("#ffa200"));

            Resources.Add("DisableBdBrush", MakeBrush("#1f222c"));
            Resources.Add("DisableBkBrush", MakeBrush("#373c4a"));
            Resources.Add("DisableTxtColor", MakeBrush("#656a79"));

            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            Resources.Add("BdRadius", new CornerRadiusConverter().ConvertFrom(8.0 / dpi.DpiScaleX));
        }

        /// <summary>
        /// Parses a hex string such as "#758fa9" into a brush. A new converter is created on each
        /// call.
        /// </summary>
        private Brush MakeBrush(string color)
        {
            return (Brush)new BrushConverter().ConvertFrom(color);
        }
    }
}
