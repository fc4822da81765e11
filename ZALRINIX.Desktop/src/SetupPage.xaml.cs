/*
 * Hosts four settings sub-pages (ECG, file, system, service) in one frame and switches among them
 * through toggle buttons that all route through InitStatus, which also records the active mode.
 * The Default button resets only the sub-page for that mode. Cancel asks every sub-page to restore
 * its settings. OK saves ECGSettings, drops the worklist table if the file server setting changed
 * since load, and saves and logs a ConfigurationFile. Both OK and Cancel then raise GoBack with
 * the Enabled, Checked and PrevPage values the caller supplied. A second page class shows a title
 * whose text brush follows dark or light mode.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLibs;
using Database;
using ECG;
using ECG.FileFormat;
using System.Text.Json;


namespace ZALRINIX.Desktop
{
    public partial class SetupPage : Page, ECG.Print.IPrintMenu
    {
        /// <summary>
        /// The two invocations in this page never pass backAnnuciator, so handlers always receive
        /// its default of true from here.
        /// </summary>
        public delegate void GoBackHandler(bool[] enabled, bool[] check, object page, bool backAnnuciator = true);
        public event GoBackHandler GoBack;
        public event ECG.Print.IPrintMenu.Enabler SetEnable;

        /// <summary>
        /// This page never assigns Enabled, Checked or PrevPage; the caller must set them before OK
        /// or Cancel, since they are handed back unchanged through GoBack.
        /// </summary>
        public bool[] Enabled { get; set; }
        public bool[] Checked { get; set; }
        public object PrevPage { get; set; }        

        /// <summary>
        /// Stays None until InitStatus selects a tab; RestoreSettings treats None as nothing to
        /// restore.
        /// </summary>
        private SetupPage.SetupMode _setupMode = SetupMode.None;
        /// <summary>
        /// Each sub-page is created once per SetupPage and reused on every navigation, so edits
        /// made on one tab survive switching tabs and can all be restored together on Cancel.
        /// </summary>
        private ECG.ECGSetupPage _ecgSetupPage = new ECG.ECGSetupPage(App.IsVet);
        private ECG.FileFormat.FileSetupPage _fileSetupPage = new ECG.FileFormat.FileSetupPage(App.IsVet);
        private SystemSetupPage _systemSetupPage = new SystemSetupPage(App.IsVet);
        private ServiceSetupPage _serviceSetupPage = new ServiceSetupPage(App.IsVet);
        
        /// <summary>
        /// Snapshot of ECGSettings.FileServer that ResetWorklist compares against on OK.
        /// </summary>
        private int _backupFileServerSettnig;

        public SetupPage()
        {
            InitializeComponent();
            InitializeTheme();
            sidePanelButton.IsEnabled = false;

            Loaded += SetupPage_Loaded;
        }

        private void SetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Opens on the ECG tab.
            InitStatus(true, false, false, false);

            // The only use of SetEnable in this page; it tells the listener to disable while setup
            // is shown.
            SetEnable?.Invoke(false);
            // Retaken on each Loaded, so the comparison is always against the value seen at the
            // most recent load.
            _backupFileServerSettnig = ECGSettings.FileServer;
        }

        #region Initialize Theme & Resources

        private void InitializeTheme()
        {
            if (CommonLibs.Utils.IsDarkMode())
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
            // ResourceDictionary.Add throws on a duplicate key; this is safe here only because
            // InitializeTheme runs once, from the constructor.
            AddResource(ResourceEnum.ColorBrush, "PageBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "PageBkBrush", "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");
            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        /// <summary>
        /// Colour entries convert the hex string to a brush; image entries prefix the file name
        /// with a pack URI into the White or Black asset folder. The default branch adds nothing.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {            
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name,
                        new System.Windows.Media.BrushConverter().ConvertFrom(content));
                    break;

                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name,
                        new System.Windows.Media.ImageSourceConverter().ConvertFromString(
                            "pack://application:,,,/Assets/White/" + content));
                    break;

                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name,
                        new System.Windows.Media.ImageSourceConverter().ConvertFromString(
                            "pack://application:,,,/Assets/Black/" + content));
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Both themes register the same keys and differ only in folder, so the XAML can reference
        /// one key set.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {            
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            AddResource(blackOrWhite, "SidePanelDisabled", "close-button-default.png");
            AddResource(blackOrWhite, "SetupU", "button-120-x-40-default.png");
            AddResource(blackOrWhite, "SetupC", "button-120-x-40-select.png");
            AddResource(blackOrWhite, "SetupO", "button-120-x-40-over.png");
            AddResource(blackOrWhite, "SetupD", "button-120-x-40-disable.png");
            AddResource(blackOrWhite, "ButtonEU", "button-208-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-208-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-208-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-208-x-48-disable.png");
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// The clicked button is set checked even if its tab is already active; in that case
        /// InitStatus is skipped and the frame is not re-navigated.
        /// </summary>
        private void ecgSetup_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = true;
            if (_setupMode != SetupMode.Ecg)
            {
                InitStatus(esChecked: true);
            }
        }

        private void fileSetup_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = true;
            if (_setupMode != SetupMode.File)
            {
                InitStatus(fsChecked: true);
            }
        }
        private void systemSetup_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = true;
            if (_setupMode != SetupMode.System)
            {
                InitStatus(sysChecked: true);
            }
        }
        private void serviceSetup_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = true;
            if (_setupMode != SetupMode.Service)
            {
                InitStatus(svsChecked: true);
            }
        }

        /// <summary>
        /// All four flags are written before the checks, so if several are true the first in order
        /// ECG, file, system, service wins; if all are false the buttons are cleared but the frame
        /// and mode stay as they were.
        /// </summary>
        public void InitStatus(bool esChecked = false, bool fsChecked = false, bool sysChecked = false, bool svsChecked = false)
        {
            ecgSetup.IsChecked = esChecked;
            fileSetup.IsChecked = fsChecked;
            systemSetup.IsChecked = sysChecked;
            serviceSetup.IsChecked = svsChecked;
            
            if (ecgSetup.IsChecked)
            {
                setupFrame.Navigate(_ecgSetupPage);
                _setupMode = SetupMode.Ecg;
                DefaultButton.IsEnabled = true;
            }
            else if (fileSetup.IsChecked)
            {
                setupFrame.Navigate(_fileSetupPage);
                _setupMode = SetupMode.File;
                DefaultButton.IsEnabled = true;
            }
            else if (systemSetup.IsChecked)
            {
                setupFrame.Navigate(_systemSetupPage);
                _setupMode = SetupMode.System;
                DefaultButton.IsEnabled = true;
            }
            else if (serviceSetup.IsChecked)
            {
                setupFrame.Navigate(_serviceSetupPage);
                _setupMode = SetupMode.Service;
                // The Default button is disabled only for the service tab.
                DefaultButton.IsEnabled = false;
            }
        }

        private enum SetupMode
        {
            None,
            Ecg,
            File,
            System,
            Service
        }

        private void DefualtButton_Click(object sender, RoutedEventArgs e)
        {            
            // Cleared so the Default button does not remain shown as selected after its action.
            DefaultButton.IsChecked = false;
            SetDefaultSettings();
        }        

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved first, then the worklist check, then a ConfigurationFile is
            // built, saved and serialized into the log line.
            ECGSettings.Save();
            ResetWorklist();
            ConfigurationFile config = new ConfigurationFile();
            config.Save();            
            // JsonSerializer writes the public properties of config.
            Log.Write("Configurations accepted are " + JsonSerializer.Serialize(config) + ".");            

            GoBack?.Invoke(Enabled, Checked, PrevPage);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Restoring happens before GoBack so the caller returns to the restored values.
            RestoreSettings();
            GoBack?.Invoke(Enabled, Checked, PrevPage);
        }


        private void SetDefaultSettings()
        {
            // Only the sub-page of the current mode is reset; in mode None nothing changes.
            switch (_setupMode)
            {
                case SetupMode.Ecg:
                    _ecgSetupPage.SetDefaultSettings();
                    break;

                case SetupMode.File:
                    _fileSetupPage.SetDefaultSettings();
                    break;

                case SetupMode.System:
                    _systemSetupPage.SetDefaultSettings();
                    break;

                case SetupMode.Service:
                    _serviceSetupPage.SetDefaultSettings();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Every retained sub-page restores its settings. In mode None nothing happens.
        /// </summary>
        private void RestoreSettings()
        {
            if (_setupMode == SetupMode.None)
            {
                return;
            }

            _ecgSetupPage.RestoreSettings();
            _fileSetupPage.RestoreSettings();
            _systemSetupPage.RestoreSettings();
            _serviceSetupPage.RestoreSettings();
        }

        /// <summary>
        /// Empty implementation of the IPrintMenu member.
        /// </summary>
        public void PrintMenuSelected()
        {
        }

        private void ResetWorklist()
        {
            // For example, a snapshot of 0 and a current value of 1 drops WorklistTable; equal
            // values leave it untouched.
            if (_backupFileServerSettnig != ECGSettings.FileServer)
            {
                ProgressWindow indWindow = new ProgressWindow
                {
                    Title = Properties.Resources.SETUP,
                    Message = Properties.Resources.PLEASEWAIT
                };
                // The progress window is shown while DeleteTable runs on the calling thread and
                // closed right after.
                indWindow.Show();
                SecureSQLite3Interface.GetInstance().DeleteTable("WorklistTable");
                indWindow.Close();
            }
        }
        #endregion
    }

    public partial class TitleOnlyAnnuciator : Page
    {
        /// <summary>
        /// Page that shows only the given title text.
        /// </summary>
        public TitleOnlyAnnuciator(string title)
        {
            InitializeComponent();
            FuncTitle.Content = title;
            
            Loaded += TitleOnlyAnnuciator_Loaded;
        }

        private void TitleOnlyAnnuciator_Loaded(object sender, RoutedEventArgs e)
        {
            // Removed before Add because Add throws if the key already exists, whether it came
            // from the XAML or a previous Loaded.
            Resources.Remove("DefaultTxtColor");
            Resources.Add("DefaultTxtColor",
                new System.Windows.Media.BrushConverter().ConvertFrom(Utils.IsDarkMode() ? "#cbd2e6" : "#758fa9"));
        }
    }
}
