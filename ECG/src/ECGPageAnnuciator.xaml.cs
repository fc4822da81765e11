/*
 * Hosts two toggle buttons that act as a one-of-two selector between the channel view and the
 * disclosure view. Picking one raises ECGViewSelected with the matching ECGViewMode. The private
 * flags remember the last selection, so SetButtonEnabled(false) can clear both check marks and
 * SetButtonEnabled(true) can put the remembered one back. The constructor builds the named
 * controls, loads theme brushes into the page resources, and starts with channel view checked.
 */
using CommonLibs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ECG
{
    public partial class ECGPageAnnuciator : Page
    {
        /// <summary>
        /// Last selection, kept apart from the buttons' IsChecked so it survives a disable; only
        /// SetButtonStatus writes these two flags.
        /// </summary>
        private bool isChannelView;
        private bool isDisclosureView;

        public ECGPageAnnuciator()
        {
            // Must run first: it creates channelView, disclosureView and title, which the theme
            // and status calls below touch.
            InitializeComponent();
            InitializeTheme();
            SetButtonStatus(true, false);
        }

        public delegate void ViewSelectionHandler(ECGViewMode viewMode);
        public event ViewSelectionHandler ECGViewSelected;

        /// <summary>
        /// Updates the visible check marks and the remembered flags together, so this path never
        /// lets them drift apart.
        /// </summary>
        public void SetButtonStatus(bool cvChecked = true, bool dvChecked = false)
        {
            channelView.IsChecked = cvChecked;
            disclosureView.IsChecked = dvChecked;
            isChannelView = cvChecked;
            isDisclosureView = dvChecked;
        }

        public void SetButtonEnabled(bool enabled)
        {
            channelView.IsEnabled = enabled;
            disclosureView.IsEnabled = enabled;

            // Disabling clears only the check marks and leaves the flags alone. For example, after
            // disclosure was chosen, disable then enable checks disclosureView again.
            if (!enabled)
            {
                channelView.IsChecked = false;
                disclosureView.IsChecked = false;
            }
            else
            {
                SetButtonStatus(isChannelView, isDisclosureView);
            }
        }

        /// <summary>
        /// A ToggleButton unchecks itself when clicked while checked, so the else branch checks it
        /// again. Clicking the active view therefore changes nothing and raises no event, which
        /// keeps one view selected.
        /// </summary>
        private void channelView_Click(object sender, RoutedEventArgs e)
        {
            if (channelView.IsChecked == true)
            {
                // The stored flags are updated here, so a later SetButtonEnabled(true)
                // restores the last click.
                SetButtonStatus(true, false);
                ECGViewSelected?.Invoke(ECGViewMode.ChannelView);
            }
            else
            {
                channelView.IsChecked = true;
            }
        }

        /// <summary>
        /// Same pattern as channelView_Click, for the disclosure button.
        /// </summary>
        private void disclosureView_Click(object sender, RoutedEventArgs e)
        {
            if (disclosureView.IsChecked == true)
            {
                SetButtonStatus(false, true);
                ECGViewSelected?.Invoke(ECGViewMode.DisclosureView);
            }
            else
            {
                disclosureView.IsChecked = true;
            }
        }

        private void InitializeTheme()
        {
            // Runs once, from the constructor. Both theme methods use Resources.Add, so their keys
            // must not already be in this page's dictionary.
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private void SetWhiteTheme()
        {
            this.title.Foreground = this.MakeBrush("#758fa9");
            this.Resources.Add("DefaultBdBrush", this.MakeBrush("#7e98b2"));
            this.Resources.Add("DefaultBkBrush", this.MakeBrush("#eaf0f5"));
            this.Resources.Add("DefaultTxtColor", this.MakeBrush("#758fa9"));
            this.Resources.Add("MouseOverBdBrush", this.MakeBrush("#ffffff"));
            this.Resources.Add("MouseOverBkBrush", this.MakeBrush("#61aaf5"));
            this.Resources.Add("MouseOverTxtColor", this.MakeBrush("#ffffff"));
            this.Resources.Add("SelectBdBrush", this.MakeBrush("#ffffff"));
            this.Resources.Add("SelectBkBrush", this.MakeBrush("#758fa9"));
            this.Resources.Add("SelectTxtColor", this.MakeBrush("#ffffff"));
            this.Resources.Add("DisableBdBrush", this.MakeBrush("#ffffff"));
            this.Resources.Add("DisableBkBrush", this.MakeBrush("#eaf0f5"));
            this.Resources.Add("DisableTxtColor", this.MakeBrush("#ffffff"));
            // The radius is divided by the horizontal DPI scale to keep it a fixed number of
            // device pixels. At 150% scaling, 22 / 1.5 ≈ 14.67 units, which is drawn as about 22
            // pixels.
            var dpi = VisualTreeHelper.GetDpi(this);
            this.Resources.Add("BdRadius", new CornerRadiusConverter().ConvertFrom(22.0 / dpi.DpiScaleX));
        }

        private void SetDarkTheme()
        {
            this.title.Foreground = this.MakeBrush("#cbd2e6");
            this.Resources.Add("DefaultBdBrush", this.MakeBrush("#1b1e28"));
            this.Resources.Add("DefaultBkBrush", this.MakeBrush("#373c4a"));
            this.Resources.Add("DefaultTxtColor", this.MakeBrush("#cbd2e6"));
            this.Resources.Add("MouseOverBdBrush", this.MakeBrush("#111319"));
            this.Resources.Add("MouseOverBkBrush", this.MakeBrush("#ffa200"));
            this.Resources.Add("MouseOverTxtColor", this.MakeBrush("#ffffff"));
            this.Resources.Add("SelectBdBrush", this.MakeBrush("#111319"));
            this.Resources.Add("SelectBkBrush", this.MakeBrush("#111319"));
            this.Resources.Add("SelectTxtColor", this.MakeBrush("#ffa200"));
            this.Resources.Add("DisableBdBrush", this.MakeBrush("#1f222c"));
            this.Resources.Add("DisableBkBrush", this.MakeBrush("#373c4a"));
            this.Resources.Add("DisableTxtColor", this.MakeBrush("#656a79"));
            var dpi = VisualTreeHelper.GetDpi(this);
            this.Resources.Add("BdRadius", new CornerRadiusConverter().ConvertFrom(8.0 / dpi.DpiScaleX));
        }

        private Brush MakeBrush(string color)
        {
            // BrushConverter parses hex strings such as "#758fa9". The as-cast gives null rather
            // than an exception if the result is not a Brush.
            return new BrushConverter().ConvertFrom(color) as Brush;
        }

        public void SetChannelViewTitle(string title)
        {
            channelView.Content = title;
        }
    }
}
