/*
 * Shows or hides a barcode status control depending on whether the peripherals monitor reports a
 * barcode device, and adds theme-specific icon resources when the control is built. The
 * constructor applies the theme once and hooks Loaded and Unloaded. Loaded reads the current
 * connection state and subscribes to the monitor's KeyboardChanged event, and Unloaded
 * unsubscribes. Each change reported by that event is queued to the UI thread before Visibility is
 * set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLibs;

namespace ECG
{
    /// <summary>
    /// Interaction logic for BarCodeStatusControl.xaml
    /// </summary>
    public partial class BarCodeStatusControl : UserControl
    {
        private enum ResourceEnum
        {
            ColorBrush, 
            PngImageWhite,
            PngImageBlack
        }

        public BarCodeStatusControl()
        {
            InitializeComponent();
            // The theme is applied once, here. ResourceDictionary.Add throws on a key that already
            // exists, so calling InitializeTheme a second time would fail on IconU.
            InitializeTheme();

            Loaded += BarCodeStatusControl_Loaded;
            Unloaded += BarCodeStatusControl_Unloaded;
        }

        private void BarCodeStatusControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Collapsed rather than Hidden, so the control takes no layout space when no reader is
            // attached.
            Visibility = ECGModule.PeripheralsMonitor.IsBarcodeConnected() ? Visibility.Visible : Visibility.Collapsed;
            ECGModule.PeripheralsMonitor.KeyboardChanged += UpdateStatus;
            StatusButton.Focusable = false;
        }

        private void BarCodeStatusControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler stops the monitor's delegate from referencing this control
            // after it leaves the visual tree. A later Loaded subscribes again.
            ECGModule.PeripheralsMonitor.KeyboardChanged -= UpdateStatus;
        }

        void UpdateStatus(bool show)
        {
            // BeginInvoke queues the change on the control's dispatcher without blocking the
            // thread that raised the event. Visibility may only be set on that dispatcher thread.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                }));
        }

        void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new System.Windows.Media.BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
                default:
                    break;
            }
        }

        private void SetWhiteTheme()
        {
            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddIconImages(ResourceEnum.PngImageBlack);
        }

        void AddIconImages(ResourceEnum blackOrWhite)
        {
            // All three keys point to the same file name. Only the folder, White or Black, differs
            // by theme.
            AddResource(blackOrWhite, "IconU", "barcode-icon-default.png");
            AddResource(blackOrWhite, "IconC", "barcode-icon-default.png");
            AddResource(blackOrWhite, "IconO", "barcode-icon-default.png");
        }
    }
}
