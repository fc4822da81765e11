/*
 * Runs a modal dialog that creates a new user account or edits an existing one. The caller assigns
 * User before showing it: null or a non-positive Id means a new account, otherwise the controls
 * are filled from that record when the window loads. OK checks the name, that both password boxes
 * match, and password strength. It then either updates the record or checks the name is free and
 * inserts a new one through ECGModule.DB, and closes. Theme brushes and button images are placed
 * in the window's own Resources at construction. Scale factors shrink the layout on screens
 * smaller than 1920x1080.
 */
using CommonLibs;
using Database;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ECG.Properties;

namespace ECG
{
    /// <summary>
    /// UserSetupWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class UserSetupWindow : Window
    {
        /// <summary>
        /// ScaleX and ScaleY are set before InitializeComponent, so the XAML already sees the final
        /// factors when it is built; the theme resources are added only after the component tree
        /// exists.
        /// </summary>
        public UserSetupWindow()
        {
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
        }

        /// <summary>
        /// Record to edit. It is read only in LoadUser and OKButton_Click, so it must be assigned
        /// before the window loads.
        /// </summary>
        public UserListItem User { get; set; }

        private void userSetupWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Centres the dialog on the main window, using the scaled size. Example: main window at
        /// Left 100 and 1000 wide, dialog 600 wide at ScaleX 1, gives Left = 100 + (1000 - 600) / 2
        /// = 300. Top is then pushed 100 units further down, also scaled by ScaleY.
        /// </summary>
        private void userSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            double left = CommonLibs.Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = CommonLibs.Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;
            Left = left + (width - ActualWidth * ScaleX) / 2;
            Top = top + (height - ActualHeight * ScaleY) / 2 + 100.0 * ScaleY;
            LoadUser();
        }

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        /// <summary>
        /// Both scale properties default to 1.0. Every assignment passes through the coercion below
        /// before the change callback runs.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(UserSetupWindow),
                new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(UserSetupWindow),
                new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Static adapters let a subclass override the instance coercion and change handlers; a
        /// non-UserSetupWindow owner gets the value back unchanged.
        /// </summary>
        static private object OnCoerceScaleValue(DependencyObject o, object value)
        {
            UserSetupWindow w = o as UserSetupWindow;
            if (w != null)
                return w.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        static private void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            UserSetupWindow w = o as UserSetupWindow;
            if (w != null)
                w.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1, and anything below 0.1, including zero or negatives, is raised to 0.1, so
        /// the layout can never collapse to nothing.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// A DPI change recomputes the factors exactly as InitializeScale does, from the primary
        /// screen size rather than from the new DPI values.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080);
        }

        /* スケーリング処理関連メソッド */

        private void InitializeScale()
        {
            DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
            // Ratio to a 1920x1080 reference, capped at 1. A 1366-wide screen gives 1366 / 1920 ≈
            // 0.711, while 2560 gives 1.0, so the dialog only ever shrinks.
            ScaleX = Math.Min(1.0, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1.0, SystemParameters.PrimaryScreenHeight / 1080);
        }

        /* テーマカラー処理関連メソッド */

        private enum ResourceEnum
        {
            /// <summary>
            /// Chooses how AddResource reads its content string: as a colour, or as a file name in
            /// the White or Black image folder.
            /// </summary>
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        /// <summary>
        /// Picks one palette per window instance; SetWhiteTheme and SetDarkTheme add the same keys,
        /// so XAML lookups resolve in either mode.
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
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#c7d4e1");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#737a8e");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SubTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "DividerBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");
            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// ResourceDictionary.Add throws on a key that already exists, so each theme may be applied
        /// only once per window.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    // BrushConverter parses hex strings, including the short three-digit form such
                    // as "#888".
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    // Builds a pack URI to an image compiled into the ECG assembly, under the
                    // folder matching the theme.
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The same ten keys and file names are used for both themes; only the folder differs, so
        /// each themed variant must exist under both folders.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "VerifyEU", "button-200-x-40-default.png");
            AddResource(blackOrWhite, "VerifyEC", "button-200-x-40-select.png");
            AddResource(blackOrWhite, "VerifyO", "button-200-x-40-over.png");
            AddResource(blackOrWhite, "VerifyD", "button-200-x-40-disable.png");
            AddResource(blackOrWhite, "ButtonEU", "button-208-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-208-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-208-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-208-x-48-disable.png");
        }

        /// <summary>
        /// Fills the controls from User when editing, or sets defaults for a new account.
        /// </summary>
        private void LoadUser()
        {
            // A null User makes the lifted comparison false, so it falls into the new-account
            // branch.
            if (User?.Id > 0)
            {
                userNameBox.Text = User.Name;
                // The name is fixed once an account exists, which is why only new names are
                // checked for duplicates in OKButton_Click.
                userNameBox.IsEnabled = false;
                // Casts enum values straight to combo indexes, so the item order in the XAML must
                // match UserRoleEnum and ValidityPeriodEnum.
                roleCombo.SelectedIndex = (int)User.RoleVal;
                // Role and period can be changed only when the signed-in user is an administrator.
                roleCombo.IsEnabled = ECGModule.User.Role == UserRoleEnum.Administrator;
                // The stored period is rebuilt from the span between creation and expiry, with
                // slack for month lengths. For example, 365 days maps to Year1, 182 to Month6 and
                // 92 to Month3.
                TimeSpan semi = User.Expire - User.Creation;
                if (semi.TotalDays > 330.0) { periodCombo.SelectedIndex = (int)ValidityPeriodEnum.Year1; }
                else if (semi.TotalDays > 150.0) { periodCombo.SelectedIndex = (int)ValidityPeriodEnum.Month6; }
                else { periodCombo.SelectedIndex = (int)ValidityPeriodEnum.Month3; }
                periodCombo.IsEnabled = ECGModule.User.Role == UserRoleEnum.Administrator;
            }
            else
            {
                // Defaults for a new account are Doctor with a six-month validity.
                roleCombo.SelectedIndex = (int)UserRoleEnum.Doctor;
                periodCombo.SelectedIndex = (int)ValidityPeriodEnum.Month6;
            }

        }

        /// <summary>
        /// Each failed check shows a warning and returns, leaving the dialog open with its input
        /// intact; only a completed save reaches Close.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (userNameBox.Text.Length == 0)
            {
                ShowWarning(Properties.Resources.CHECKNAME);
                return;
            }
            // A password is required for both new and existing accounts, and the two boxes must
            // match exactly.
            if (passwordBox1.Password.Length == 0 || passwordBox2.Password.Length == 0 ||
                passwordBox1.Password != passwordBox2.Password || !IsAcceptablePassword())
            {
                ShowWarning(Properties.Resources.CHECKPASSWORD);
                return;
            }

            if (User?.Id > 0)
            {
                EditUser();
            }
            else
            {
                // Only new accounts are checked against existing names; the same CHECKNAME message
                // covers both an empty and a taken name.
                if (ECGModule.DB.IsExistSameUserName(userNameBox.Text))
                {
                    ShowWarning(Properties.Resources.CHECKNAME);
                    return;
                }
                AddNewUser();
            }
            Close();
        }

        /// <summary>
        /// Counts the character classes present: uppercase, lowercase, digit and other. It accepts
        /// at least 10 characters with two classes, or at least 8 with three. For example,
        /// "abcdefgh12" passes with 10 characters and two classes; "abcdef12" fails with 8 and two;
        /// "Abcdef12" passes with 8 and three.
        /// </summary>
        private bool IsAcceptablePassword()
        {
            int length = passwordBox1.Password.Length;
            bool upperExist = new Regex(@"[A-Z]").IsMatch(passwordBox1.Password);
            bool lowerExist = new Regex(@"[a-z]").IsMatch(passwordBox1.Password);
            bool digitExist = new Regex(@"[0-9]").IsMatch(passwordBox1.Password);
            bool anothExist = new Regex(@"[^A-Za-z0-9]").IsMatch(passwordBox1.Password);
            int countExist = (upperExist ? 1 : 0) + (lowerExist ? 1 : 0) + (digitExist ? 1 : 0) + (anothExist ? 1 : 0);
            // Because the tests use > 9 and > 7, the minimum lengths are 10 and 8.
            if ((length > 9 && countExist > 1) || (length > 7 && countExist > 2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores a SHA-1 hash of the password, never the text itself.
        /// </summary>
        private void AddNewUser()
        {
            string hash = Utils.GetSHA1HashString(passwordBox1.Password);
            // The creation date is today's date; expiry is that date plus the months
            // Utils.MonthsFrom gives for the selected period.
            DateTime now = Utils.Truncate(DateTime.Now.Date);
            DateTime exp = now.AddMonths(Utils.MonthsFrom((ValidityPeriodEnum)periodCombo.SelectedIndex));
            // Moves the expiry to 23:59:59 on the final day, so the account stays valid for the
            // whole of that day.
            DateTime ex = exp.Add(new TimeSpan(23, 59, 59));
            ECGModule.DB.CreateRecord(new Database.User() { Name = userNameBox.Text, Password = hash, Role = (UserRoleEnum)roleCombo.SelectedIndex, CreationDate = now, ExpireDate = ex, LockCount = 0 });
        }

        /// <summary>
        /// Editing restarts the validity period from today and resets LockCount to 0, so saving
        /// also clears the lock counter and renews the account.
        /// </summary>
        private void EditUser()
        {
            string hash = passwordBox1.Password.Length > 0 ? Utils.GetSHA1HashString(passwordBox1.Password) : User.Password;
            DateTime now = Utils.Truncate(DateTime.Now.Date);
            DateTime exp = now.AddMonths(Utils.MonthsFrom((ValidityPeriodEnum)periodCombo.SelectedIndex));
            DateTime ex = exp.Add(new TimeSpan(23, 59, 59));
            // UpdateRecord is matched by User.Id; the name comes from the disabled box, so it
            // stays the stored name.
            ECGModule.DB.UpdateRecord(new Database.User() { Id = User.Id, Name = userNameBox.Text, Password = hash, Role = (UserRoleEnum)roleCombo.SelectedIndex, CreationDate = now, ExpireDate = ex, LockCount = 0 });
        }

        /// <summary>
        /// Shows a blocking OK-only warning; the calling handler resumes only after it is
        /// dismissed.
        /// </summary>
        private void ShowWarning(string message)
        {
            MessageWindow warningWindow = new MessageWindow()
            {
                Title = Properties.Resources.WARNING,
                Message = message,
                Image = MessageBoxImage.Warning,
                Button = MessageWindowButton.OK
            };
            warningWindow.ShowDialog();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
