using ECG;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// LockWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LockWindow : Window
    {
        private LockWindow()
        {
            InitializeComponent();
        }
        private static readonly LockWindow _instance = new LockWindow();
        public static LockWindow GetInstance()
        {
            return _instance;
        }
        private void Window_UserEvent()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(
                delegate ()
                {
                    var pw = new ECG.PasswordWindow();
                    pw.RealPassword = ECG.ECGModule.User.Password;
                    // Owned by the lock screen, so that the prompt shows above this topmost window.
                    pw.Owner = this;
                    // Blocks until the prompt closes; on a wrong or cancelled entry the lock
                    // screen stays up.
                    pw.ShowDialog();
                    if (pw.IsPassed)
                    {
                        // Hide rather than Close, since a closed WPF window cannot be shown again
                        // and this single instance is reused.
                        Hide();
                    }
                })
            );
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Window_UserEvent();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Window_UserEvent();
        }

        /// <summary>
        /// Only the password hides the lock screen: closing it is refused.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
        }
    }
}
