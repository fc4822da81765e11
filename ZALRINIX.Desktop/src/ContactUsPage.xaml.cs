/*
 * Shows two service hotline numbers on a page that otherwise only reports itself to the print menu
 * with SetEnable(false) on load. The numbers are read from ECGSettings on load, and every text
 * change is written straight back to ECGSettings. The register button toggles between locked and
 * editable: unlocking needs a passed PasswordWindow, and locking again calls ECGSettings.Save.
 * Typed input is limited to digits, dots and hyphens. Dark mode swaps the page's resources, and
 * hyperlinks open through the shell.
 */
using CommonLibs;
using ECG;
using ECG.Print;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using ZALRINIX.Desktop.Properties;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// ContactUsPage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ContactUsPage : Page, IPrintMenu
    {
        public event IPrintMenu.Enabler SetEnable;
        public void PrintMenuSelected() { }
        public ContactUsPage()
        {
            InitializeComponent();
            InitializeTheme();
            this.Loaded += ContactUsPage_Loaded;
        }
        /// <summary>
        /// Matches any character other than a digit, dot or hyphen, so "02-1" passes and "a" or "+"
        /// is rejected.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9.-]+");
        private void ContactUsPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetEnable?.Invoke(false);

            // Setting Text raises HotlineBox_TextChanged, which writes the same value back into
            // ECGSettings.
            HotlineBox1.Text = ECGSettings.HotLine1;
            HotlineBox2.Text = ECGSettings.HotLine2;
        }
        private void RegiseterButton_Click(object sender, RoutedEventArgs e)
        {
            // The read-only state serves as the mode: locked boxes mean this click asks for a
            // password, while editable boxes mean this click commits.
            if (HotlineBox1.IsReadOnly)
            {
                PasswordWindow passwordWindow = new PasswordWindow();
                passwordWindow.ShowDialog();

                if (passwordWindow.IsPassed)
                {
                    passwordWindow.IsPassed = false;
                    this.SetHotlineReadOnly(false);

                    HotlineBorder.UpdateLayout();
                    HotlinePanel.UpdateLayout();

                    HotlineBox1.Focus();
                };
            }
            else
            {
                // Focus leaves the text box before it becomes read-only again.
                phone_image.Focus();
                this.SetHotlineReadOnly(true);
                // Edits already sit in ECGSettings through TextChanged, and this is the only place
                // they are saved.
                ECGSettings.Save();
            }
        }
        private void HotlineBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            // Any sender not named HotlineBox1 updates HotLine2.
            if (tb.Name == "HotlineBox1")
            {
                ECGSettings.HotLine1 = tb.Text;
            }
            else
            {
                ECGSettings.HotLine2 = tb.Text;
            }
        }
        private void SetHotlineReadOnly(bool readOnly)
        {
            HotlineBox1.IsReadOnly = readOnly;
            HotlineBox2.IsReadOnly = readOnly;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        private void Hyperlink_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the link on mouse-down through the shell, just as RequestNavigate does.
            Process.Start(new ProcessStartInfo((sender as Hyperlink).NavigateUri.AbsoluteUri) { UseShellExecute = true });
        }

        private void InitializeTheme()
        {
            // The theme is checked once, during construction, and the light resources from XAML
            // stay unless dark mode is on.
            if (Utils.IsDarkMode())
            {
                this.SetDarkTheme();
            }
        }

        private void SetDarkTheme()
        {
            this.ColorChange();
            this.IconChange();
        }

        private void ColorChange()
        {
            // Each key in the page's own dictionary gets the value of the same key with a _B
            // suffix; FindResource throws if that key can't be found.
            this.Resources["Background"] = this.FindResource("Background_B");
            this.Resources["BorderBackground"] = this.FindResource("BorderBackground_B");

            this.Resources["btnBackground"] = this.FindResource("btnBackground_B");
            this.Resources["btnForeground"] = this.FindResource("btnForeground_B");

            this.Resources["txtNumber"] = this.FindResource("txtNumber_B");
            this.Resources["ServiceHotLine"] = this.FindResource("ServiceHotLine_B");

            this.Resources["lblForeground"] = this.FindResource("lblForeground_B");
            this.Resources["BodyForeground"] = this.FindResource("BodyForeground_B");

            this.Resources["RegisterOver"] = this.FindResource("RegisterOver_B");
            this.Resources["RegisterSelect"] = this.FindResource("RegisterSelect_B");
            this.Resources["RegisterForegroundOver"] = this.FindResource("RegisterForegroundOver_B");
            this.Resources["RegisterForegroundSelect"] = this.FindResource("RegisterForegroundSelect_B");
        }

        private void IconChange()
        {
            // Only this image gets its source set directly, while the other icons change through
            // resource keys.
            phone_image.Source = new BitmapImage(new Uri(@"Resources/phone-imageB.png", UriKind.Relative));

            this.Resources["imgAddress"] = this.FindResource("imgAddress_B");
            this.Resources["imgPhone"] = this.FindResource("imgPhone_B");
            this.Resources["imgMail"] = this.FindResource("imgMail_B");
            this.Resources["imgWeb"] = this.FindResource("imgWeb_B");
        }

        private void HotlineBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true stops the text from being inserted when it contains a
            // disallowed character.
            e.Handled = !IsTextAllowed(e.Text);
        }
        private static bool IsTextAllowed(string text)
        {
            return !_regex.IsMatch(text);
        }

        private void HotlineBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space and IME-processed keystrokes are rejected at key level, alongside the
            // character filter.
            if (e.Key == Key.Space || e.Key == Key.ImeProcessed)
            {
                e.Handled = true;
            }
        }
    }
}
