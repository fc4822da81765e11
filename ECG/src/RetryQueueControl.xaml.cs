/*
 * A WPF control that shows a retry button only while the study table holds rows whose Status is
 * above zero. It raises PageOpened when that button is clicked, and PageUpdate after each status
 * refresh. When constructed, it loads icon images chosen by dark or light mode into its own
 * resources. Once loaded, it refreshes the button state. The host can call UpdateStatus again at
 * any time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Database;
using CommonLibs;

namespace ECG
{
    /// <summary>
    /// Interaction logic for RetryQueueControl.xaml
    /// </summary>
    public partial class RetryQueueControl : UserControl
    {
        public delegate void RetryQueueClicked();
        public event RetryQueueClicked PageOpened;

        public delegate void RetryQueueUpdated();
        public event RetryQueueUpdated PageUpdate;

        private enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        public RetryQueueControl()
        {
            InitializeComponent();

            // Theme icons are added to this control's resources before the Loaded handler is
            // attached, so they exist before the first refresh.
            InitializeTheme();
            Loaded += RetryQueueControl_Loaded;
        }

        private void RetryQueueControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateStatus();
        }

        private void RetryQueueButton_Click(object sender, RoutedEventArgs e)
        {
            PageOpened?.Invoke();
        }

        public void UpdateStatus()
        {
            string whereClause = "WHERE Status > 0";
            // Counts rows with Status above zero. For example, three such rows make the button
            // visible, while zero rows collapse it so it takes no layout space.
            int queuedCount = ECGModule.DB.ReadRecordCountFrom("StudyTable", whereClause);
            RetryQueueButton.Visibility = queuedCount > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Fires after every refresh, even when the button's visibility did not change.
            PageUpdate?.Invoke();
        }

        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
            {
                SetDarkTheme();
                // Returning here keeps the white icons from being added after the dark ones.
                return;
            }

            SetWhiteTheme();
        }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;

                case ResourceEnum.PngImageWhite:
                    // The file name is appended to a pack URI, so the image loads from resources
                    // compiled into the ECG assembly under Resources/White.
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;

                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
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
            // Dark mode takes its images from the Black folder.
            AddIconImages(ResourceEnum.PngImageBlack);
        }

        private void AddIconImages(ResourceEnum blackOrWhite)
        {
            // All three keys point to the same image file.
            AddResource(blackOrWhite, "IconU", "retry-icon-default.png");
            AddResource(blackOrWhite, "IconC", "retry-icon-default.png");
            AddResource(blackOrWhite, "IconO", "retry-icon-default.png");
        }
    }
}
