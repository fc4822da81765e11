/*
 * Shows a login form that stays open until the user either logs in or presses exit. Like
 * HomeWindow, it sets ScaleX and ScaleY from the primary screen before loading the XAML, then
 * fills its resources for the light or dark theme. loginButton_Click checks the typed name and
 * SHA-1 hashed password against the user record from ECGModule.DB, applying a lock count and an
 * expiry date. On success it stores the user in ECGModule.User. Both exits set _closable, raise
 * Selected with true for login or false for exit, and close; loginWindow_Closing cancels every
 * other close attempt.
 */
using CommonLibs;
using System;
using System.Windows;
using System.Windows.Input;
using ECG;



namespace ZALRINIX.Desktop
{
    /// <summary>
    /// LoginWindow.xaml 的互動邏輯
    /// </summary>
    /// 
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Receives true after a successful login and false when the exit button is pressed.
        /// </summary>
        public delegate void LoginHandler(bool enterOrLeave);
        public event LoginHandler Selected;

        /// <summary>
        /// Set by logging in and by the exit button, the only ways that close the window.
        /// </summary>
        private bool _closable;

        public LoginWindow()
        {
            InitializeScale();
            InitializeComponent();
            InitializeTheme();
        }

        #region 視窗縮放時取得比例功能
        private const double InitialScreenWidth = 1920;
        private const double InitialScreenHeight = 1080;

        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register("ScaleX", typeof(double), typeof(LoginWindow),
                new UIPropertyMetadata((double)1, OnScaleValueChanged,
                    OnCoerceScaleValue));

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register("ScaleY", typeof(double), typeof(LoginWindow),
                new UIPropertyMetadata((double)1, OnScaleValueChanged,
                    OnCoerceScaleValue));

        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            if (o is LoginWindow mainWindow)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is LoginWindow mainWindow)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Same clamping as HomeWindow: NaN becomes 1 and values under 0.1 become 0.1.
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
        /// Ratios always come from the primary screen; for example, a width of 1366 gives ScaleX of
        /// about 0.711.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            //設定新的DPI值
            ScaleX = SystemParameters.PrimaryScreenWidth / InitialScreenWidth;
            ScaleY = SystemParameters.PrimaryScreenHeight / InitialScreenHeight;
        }

        // 初始化設定DPI值
        private void InitializeScale()
        {
            // Runs before InitializeComponent so the markup is created with the screen-based
            // ratios already in place.
            ScaleX = SystemParameters.PrimaryScreenWidth / InitialScreenWidth;
            ScaleY = SystemParameters.PrimaryScreenHeight / InitialScreenHeight;
        }
        #endregion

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

        /// <summary>
        /// Ten brushes plus eleven images; SetDarkTheme registers the same keys with other colours
        /// and the Black image folder.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#5a8cbf");

            AddResource(ResourceEnum.ColorBrush, "LabelFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "FooterFrBrush", "#99a7b6");

            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#7e98b2");

            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush", "#ffa200");

            AddResource(ResourceEnum.ColorBrush, "LabelFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "FooterFrBrush", "#7d8cab");

            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#70788e");

            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private enum ResourceEnum
        {
            Color,
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        };

        /// <summary>
        /// Keys go into this window's own dictionary, and a repeated key throws, so the theme is
        /// set up once per window.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    Resources.Add(name, (System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(content)));
                    break;
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new System.Windows.Media.BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/Black/" + content));
                    break;
            }
        }

        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "backGridImage", "bg.png");
            AddResource(blackOrWhite, "loginPanelImage", "board-680-x-320.png");

            AddResource(blackOrWhite, "cardioSyncImage", "cardio-sync.png");

            AddResource(blackOrWhite, "LoginEU", "button-120-x-120-default.png");
            AddResource(blackOrWhite, "LoginEC", "button-120-x-120-select.png");
            AddResource(blackOrWhite, "LoginO", "button-120-x-120-over.png");
            AddResource(blackOrWhite, "LoginD", "button-120-x-120-disable.png");

            AddResource(blackOrWhite, "ExitEU", "button-120-x-48-default.png");
            AddResource(blackOrWhite, "ExitEC", "button-120-x-48-select.png");
            AddResource(blackOrWhite, "ExitO", "button-120-x-48-over.png");
            AddResource(blackOrWhite, "ExitD", "button-120-x-48-disable.png");
        }

        /// <summary>
        /// Runs the credential checks in order and returns early, leaving the window open, at the
        /// first one that fails.
        /// </summary>
        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecks the login toggle and hides any expiry message left from a previous attempt
            // before checking again.
            loginButton.IsChecked = false;
            //check userName & password
            msgLabel.Visibility = Visibility.Hidden;

            Database.User user = ECGModule.DB.ReadUserInfo(userNameBox.Text);
            string psd = Utils.GetSHA1HashString(passwordBox.Password);
            // A role-0 user whose password hash equals the system password skips the lock,
            // password and expiry checks below entirely; every other case goes through them.
            if (user.Role != 0 || psd != Utils.GetSystemPassword())
            {
                // Lockout is tested before the password, so once the count exceeds 4 even the
                // right password is refused while an admin user exists; with no admin user the
                // count is not checked here.
                if(ECGModule.DB.IsExistAdminUser() && user.LockCount > 4)
                {
                    lockLabel.Visibility = Visibility.Visible;
                    Utils.DoShakeAnimation(loginPanel);
                    return;
                }

                // A wrong password adds one to the count only for users whose Role is not 0, and
                // the count is saved at once; the fifth failure takes it from 4 to 5, and the next
                // attempt hits the lockout above.
                if (psd != user.Password)
                {
                    Utils.DoShakeAnimation(loginPanel);

                    if (user.Role != 0)
                    {
                        user.LockCount += 1;
                        ECGModule.DB.UpdateRecord(user);
                    }
                    return;
                }

                // An expired account is refused after its password matched, showing msgLabel; its
                // lock count is left as it was.
                if (user.ExpireDate < DateTime.Now)
                {
                    msgLabel.Visibility = Visibility.Visible;
                    Utils.DoShakeAnimation(loginPanel);
                    return;
                }
            }

            // Success resets the count to 0 and saves it, then sets _closable before raising
            // Selected so the Close call below is not cancelled.
            Log.Write(user.Name + " logged in.");
            ECGModule.User = user;
            user.LockCount = 0;
            ECGModule.DB.UpdateRecord(user);
            _closable = true;
            LoginHandler loginHandler = Selected;
            if (loginHandler != null)
                loginHandler(true);
            Close();
        }

        private void exitButton_Click(object sender, RoutedEventArgs e)
        {
            _closable = true;
            LoginHandler loginHandler = Selected;
            if (loginHandler != null)
                loginHandler(false);
            Close();
        }

        /// <summary>
        /// Enter in the password box submits as if login were clicked; the null args are never
        /// read.
        /// </summary>
        private void passwordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                loginButton_Click(sender, null);
        }

        /// <summary>
        /// Keeps the window open against title-bar or system close requests until one of the two
        /// paths above has set _closable.
        /// </summary>
        private void loginWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !_closable;
        }

        /// <summary>
        /// Puts keyboard focus in the user name field when the window first appears.
        /// </summary>
        private void loginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(userNameBox);
        }
    }
}
