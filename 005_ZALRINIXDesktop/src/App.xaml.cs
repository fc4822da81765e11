using System.Windows;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// The program: its start opens MainWindow, which loads the ECG module and opens the login window or the start page.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
