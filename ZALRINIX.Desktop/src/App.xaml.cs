using System.Linq;
using System.Windows;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// The program: its start opens MainWindow, which loads the ECG module and opens the login window or the start page.
    /// Started with --vet, it runs in veterinary mode: the module analyses pets and every menu opens the vet pages.
    /// </summary>
    public partial class App : Application
    {
        public static bool IsVet { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            IsVet = e.Args.Contains("--vet");
            new MainWindow().Show();
        }
    }
}
