/*
 * Drives the service settings page. It handles loading, exporting and printing the configuration,
 * the factory reset, erasing all data, wave calibration and log export. On each load it takes a
 * copy of two log settings, shows the last log backup date, enables the tools only for admins and
 * shows the stored calibration factor. On unload it stops any calibration still running and saves
 * the settings. The theme resources are registered once in the constructor. Most tool handlers
 * reset their toggle button and then ask for the current user's password through PasswordAccepted
 * before doing anything.
 */
using System;
using CommonLibs;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Threading.Tasks;
using Database;

namespace ECG
{
    public partial class ServiceSetupPage : Page
    {
        /// <summary>
        /// Chooses the model label shown on load and which form defaults RestoreDefaultSettings
        /// writes.
        /// </summary>
        bool _isVet;
        /// <summary>
        /// Copy of the log retention setting, taken by BackupSettings on every Loaded and written
        /// back by RestoreSettings.
        /// </summary>
        int _logRetentionPeriod;
        /// <summary>
        /// Copy of the log file removal setting, kept and restored in the same way as
        /// _logRetentionPeriod.
        /// </summary>
        int _logRemoveFile;
        /// <summary>
        /// Cancellation source for the log export in progress. The progress window receives it so
        /// it can cancel, and a new one is made for each export.
        /// </summary>
        CancellationTokenSource _cts;

        /// <summary>
        /// isVet defaults to false, so callers that pass nothing get the non-vet label and
        /// defaults.
        /// </summary>
        public ServiceSetupPage(bool isVet = false)
        {
            _isVet = isVet;

            InitializeComponent();
            // Must run before the page is shown so the keys looked up by the XAML already exist.
            // It runs only once here, because ResourceDictionary.Add throws when a key is already
            // present.
            InitializeTheme();

            // Loaded and Unloaded can each fire more than once if the page is navigated away from
            // and back to, so their handlers must be safe to repeat.
            this.Loaded += ServiceSetupPage_Loaded;
            this.Unloaded += ServiceSetupPage_Unloaded;
        }

        private void ServiceSetupPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // The toggle is still checked only while calibration runs. Stopping it and
            // unsubscribing here keeps the dispatcher from calling UpdateCalFactor on a page that
            // is no longer shown.
            if (CalibrationButton.IsChecked)
            {
                ECGModule.Dispatcher.CalibrationStop();
                ECGModule.Dispatcher.UpdateCalFactor -= UpdateCalFactor;
            }

            // Persists any setting changes made while the page was open, including values written
            // back by RestoreSettings.
            ECG.Properties.Settings.Default.Save();
        }

        private void ServiceSetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            P1Version.Content = "- USB Module : " + ECGModule.GetP1Version();

            // Retaken on every load, so the copy reflects the settings at the most recent Loaded.
            BackupSettings();

            ShowLastBackupLogDate();

            SetFeatureEnabled();

            // Shows the stored factor in the text box before any calibration is started.
            UpdateCalFactor(ECG.Properties.Settings.Default.waveCalFactor);

            if (_isVet)
            {
                lbModel.Content = "[Model] CardioSync Vet";
            }
        }

        /// <summary>
        /// Only the Admin role gets these seven controls enabled. Every other role has all of them
        /// disabled, so none of their handlers can be reached from the UI.
        /// </summary>
        void SetFeatureEnabled()
        {
            if (ECGModule.User.Role == UserRoleEnum.Admin)
            {
                LoadButton.IsEnabled = true;
                ExportButton.IsEnabled = true;
                PrintButton.IsEnabled = true;
                RestoreButton.IsEnabled = true;
                DeleteButton.IsEnabled = true;
                CalibrationButton.IsEnabled = true;
                LogExport.IsEnabled = true;
            }
            else
            {
                LoadButton.IsEnabled = false;
                ExportButton.IsEnabled = false;
                PrintButton.IsEnabled = false;
                RestoreButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
                CalibrationButton.IsEnabled = false;
                LogExport.IsEnabled = false;
            }
        }


        #region Theme

        /// <summary>
        /// The mode is checked once, at construction, so this page instance keeps that theme for
        /// its whole life.
        /// </summary>
        void InitializeTheme()
        {
            if (Utils.IsDarkMode()) SetDarkTheme();
            else SetWhiteTheme();
        }

        /// <summary>
        /// Both themes register exactly the same set of keys, so every resource the XAML refers to
        /// exists whichever theme was chosen.
        /// </summary>
        void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableHighBkBrush", "#e5f4fc");
            // These two are registered as Color values, not brushes, for places in the XAML where
            // a Color is expected rather than a Brush.
            AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#f0f4f6");
            AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#80a8d0");
            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#f5f8fa");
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
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");
            // Uses the button images from the White resource folder.
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        void SetDarkTheme()
        {
            // Same keys as SetWhiteTheme with the dark values. Adding a key to one theme without
            // the other would leave it undefined in that theme.
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "TableHighBkBrush", "#273c7c");
            AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#585e6e");
            AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#383e4b");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#abbdf2");
            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#494f5e");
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
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");
            // Uses the button images from the Black resource folder.
            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }
        /// <summary>
        /// The first two values select a colour converter. The last two select which image folder
        /// the file name is resolved in.
        /// </summary>
        enum ResourceEnum { Color, ColorBrush, PngImageWhite, PngImageBlack };

        /// <summary>
        /// Converts content according to the resource kind and adds it under name. Called from the
        /// constructor, a duplicate name or a string the converter cannot parse throws and stops
        /// the page from being built.
        /// </summary>
        void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    // The static converter returns object, so the cast is needed to store a real
                    // Color value.
                    this.Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    // Stores the converted brush object under the key.
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    // Builds a pack URI into the ECG assembly. For example,
                    // "button-200-x-40-over.png" resolves to
                    // component/Resources/White/button-200-x-40-over.png, which must be compiled
                    // into the assembly as a resource.
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// Registers four button images under fixed keys. The file names are the same for both
        /// themes; only the folder changes with blackOrWhite.
        /// </summary>
        void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "ButtonEU", "button-200-x-40-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-200-x-40-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-200-x-40-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-200-x-40-disable.png");
        }
        #endregion

        /// <summary>
        /// Reads the current values into the two fields so RestoreSettings can put them back later.
        /// </summary>
        void BackupSettings()
        {
            _logRetentionPeriod = ECG.Properties.Settings.Default.logRetentionPeriod;
            _logRemoveFile = ECG.Properties.Settings.Default.logRemoveFile;
        }

        /// <summary>
        /// Zeroes both log settings and saves at once, unlike RestoreSettings, which does not save.
        /// </summary>
        public void SetDefaultSettings()
        {
            ECG.Properties.Settings.Default.logRetentionPeriod = 0;
            ECG.Properties.Settings.Default.logRemoveFile = 0;

            ECG.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Writes the copy back only in memory. It is persisted by a later Save, such as the one in
        /// the Unloaded handler.
        /// </summary>
        public void RestoreSettings()
        {
            ECG.Properties.Settings.Default.logRetentionPeriod = _logRetentionPeriod;
            ECG.Properties.Settings.Default.logRemoveFile = _logRemoveFile;
        }

        /// <summary>
        /// Resetting IsChecked first makes the toggle behave like a push button, whatever the
        /// password check decides.
        /// </summary>
        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;
            if (PasswordAccepted())
            {
                // Fully qualified because System.Windows.Forms, also imported here, has its own
                // OpenFileDialog.
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Config File (*.config)|*.config";
                dlg.Multiselect = false;
                // ShowDialog returns bool?, and comparing to true treats both cancel (false) and
                // null as no selection.
                if (dlg.ShowDialog() == true)
                {
                    // With Multiselect off, FileNames holds only the chosen file, so this loop
                    // runs once.
                    foreach (string name in dlg.FileNames)
                    {
                        Configuration.Load(name);
                    }
                }
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;

            if (PasswordAccepted())
            {
                var dlg = new FolderBrowserDialog();
                var result = dlg.ShowDialog();

                // Any result other than OK, including Cancel, leaves without saving anything.
                if (result != System.Windows.Forms.DialogResult.OK)
                    return;

                // Appends a fixed file name to the chosen folder. For example, choosing D:\Backup
                // writes the configuration file directly inside D:\Backup.
                var path = dlg.SelectedPath + @"\CardioSync.config";

                Configuration.Save(path);
            }
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;

            if (PasswordAccepted())
            {
                // Runs only after the password is accepted, like the load and export actions.
                Configuration.Print();
            }
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;

            if (PasswordAccepted())
            {
                // Confirmation dialog. The settings stay unchanged unless the user answers OK.
                var mw = new MessageWindow();
                mw.Title = Properties.Resources.SETTINGS;
                mw.Image = MessageBoxImage.Question;
                mw.Button = MessageWindowButton.OKCancel;
                mw.Message = Properties.Resources.DEFAULTSETTINGS;
                mw.ShowDialog();

                if (mw.Result == MessageBoxResult.OK)
                {
                    // Overwrites and saves the settings, and only then tells the user the factory
                    // settings are in place.
                    RestoreDefaultSettings();

                    var mw2 = new MessageWindow();
                    mw2.Title = Properties.Resources.SETTINGS;
                    mw2.Image = MessageBoxImage.Information;
                    mw2.Button = MessageWindowButton.OK;
                    mw2.Message = Properties.Resources.FACTORYSETTINGS;
                    mw2.ShowDialog();

                }
            }
        }

        /// <summary>
        /// async void because it is an event handler. Errors from the erase are caught below so
        /// they do not escape the handler.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;

            if (PasswordAccepted())
            {
                var mw = new MessageWindow();
                mw.Title = Properties.Resources.ERASEDATA;
                mw.Image = MessageBoxImage.Question;
                mw.Button = MessageWindowButton.OKCancel;
                mw.Message = Properties.Resources.AREYOUSURE;
                mw.ShowDialog();

                if (mw.Result == MessageBoxResult.OK)
                {
                    // Shown modeless, so the UI thread stays free to await the erase while the
                    // window is visible.
                    var waitWnd = new ProgressWindow();
                    waitWnd.Title = Properties.Resources.SYSTEM;
                    waitWnd.Message = Properties.Resources.PLEASEWAIT;
                    waitWnd.Show();

                    string eraseError = null;
                    try
                    {
                        // EraseAllData runs on a thread-pool thread. The database deletes, folder
                        // removal, store resets and Log.Write calls all happen off the UI thread.
                        await Task.Run(() =>
                        {
                            EraseAllData();
                        });
                    }
                    catch (Exception ex)
                    {
                        // Awaiting the task rethrows the original exception rather than an
                        // AggregateException, so its own message is what the user sees.
                        eraseError = ex.Message;
                    }

                    // Closed on both success and failure, before the result dialog appears.
                    waitWnd.Close();

                    var mw2 = new MessageWindow();
                    mw2.Title = Properties.Resources.ERASEDATA;
                    // Success is still shown with a warning icon because data is gone; failure
                    // shows an error icon with the exception text.
                    mw2.Image = eraseError == null ? MessageBoxImage.Warning : MessageBoxImage.Error;
                    mw2.Button = MessageWindowButton.OK;
                    mw2.Message = eraseError == null ? Properties.Resources.DATAGONE : eraseError;
                    mw2.ShowDialog();
                }
            }
        }

        /// <summary>
        /// By the time this runs, the click has already flipped IsChecked, so the state tested here
        /// is the new one.
        /// </summary>
        private void CalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as UniversalButton;

            if (button.IsChecked)
            {
                button.Content = Properties.Resources.STOP;
                // The handler is subscribed before calibration starts, so no factor update sent at
                // the start is missed.
                ECGModule.Dispatcher.UpdateCalFactor += UpdateCalFactor;
                ECGModule.Dispatcher.CalibrationStart();
                Log.Write("Calibration started.");
            }
            else
            {
                button.Content = Properties.Resources.START;
                // Calibration is stopped before unsubscribing, so updates keep reaching the
                // display until the stop completes.
                ECGModule.Dispatcher.CalibrationStop();
                ECGModule.Dispatcher.UpdateCalFactor -= UpdateCalFactor;
                // The logged value is read from the stored setting, not from the last value passed
                // to UpdateCalFactor.
                var factor = ECG.Properties.Settings.Default.waveCalFactor;
                Log.Write($"Calibration stoppted at factor {factor}.");
            }
        }

        /// <summary>
        /// Called directly from the UI thread and as the dispatcher's UpdateCalFactor handler.
        /// Dispatcher.Invoke runs the update synchronously on the page's UI thread either way. For
        /// example, 1.0 is shown as "1 mV" because double.ToString drops the trailing zero.
        /// </summary>
        private void UpdateCalFactor(double factor)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                CalFactor.Text = factor.ToString() + " mV";
            }));
        }

        /// <summary>
        /// Only resets the toggle state; no other action is taken.
        /// </summary>
        private void Information_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;
        }

        /// <summary>
        /// Unlike the other tool buttons, this runs without PasswordAccepted. Only
        /// SetFeatureEnabled controls access to it.
        /// </summary>
        private async void LogExport_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;

            var dlg = new FolderBrowserDialog();
            var result = dlg.ShowDialog();

            if (result != System.Windows.Forms.DialogResult.OK)
                return;

            // A new source is created for each export and handed to the progress window, which can
            // request cancellation through it.
            _cts = new CancellationTokenSource();

            var exportWnd = new ProgressWindow();
            exportWnd.Title = Properties.Resources.EXPORT;
            exportWnd.Message = Properties.Resources.EXPORTLOG;
            exportWnd.Cts = _cts;
            exportWnd.Show();

            // Logs go into a LOG subfolder of the chosen folder, for example D:\Backup\LOG.
            var exportPath = dlg.SelectedPath + @"\LOG";

            try
            {
                DirectoryInfo di = new DirectoryInfo(exportPath);
                di.Create();
            }
            catch { }

            // The await resumes on the UI thread, so the settings and LastBackup updates below run
            // there.
            await Log.ExportLog(exportPath, _cts.Token);

            // On cancellation the whole LOG folder is deleted recursively, including any files it
            // held before this export, and the backup date is left unchanged.
            if (_cts.Token.IsCancellationRequested)
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(exportPath);
                    di.Delete(true);
                }
                catch { }
            }
            else
            {
                // Stored as ticks. ShowLastBackupLogDate turns the value back into a DateTime, and
                // 0 means no backup was ever made.
                Properties.Settings.Default.logLastBackupDate = DateTime.Now.Ticks;
                Properties.Settings.Default.Save();
                ShowLastBackupLogDate();
            }

            // The progress window closes after either branch, then the source is disposed.
            exportWnd.Close();

            _cts.Dispose();
        }

        /// <summary>
        /// With ticks at 0 (no backup yet), the label is Hidden, which keeps its layout space. Any
        /// positive value is shown as the prefix text plus the date in the user's chosen format.
        /// </summary>
        void ShowLastBackupLogDate()
        {
            var ticks = Properties.Settings.Default.logLastBackupDate;
            if (ticks > 0)
            {
                var s = Properties.Resources.LASTLOGBACKUPDATE;
                // The format string comes from the date format setting, so the displayed date
                // follows the general settings.
                var format = Utils.GetDateTimeFormat(ECGSettings.DateFormat);
                LastBackup.Text = s + " " + new DateTime(ticks).ToString(format);
                LastBackup.Visibility = Visibility.Visible;
            }
            else
            {
                LastBackup.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Writes default values into the settings and saves once at the end. The vet and non-vet
        /// branches write different form keys, so formRecordVet keeps its old value for non-vet
        /// pages and formRecord keeps its old value for vet pages.
        /// </summary>
        void RestoreDefaultSettings()
        {
            ECG.Properties.Settings.Default.waveCalFactor = 1.0;

            ECG.Properties.Settings.Default.ecgRecordTime = 0;
            ECG.Properties.Settings.Default.autoKeyPrintOut = false;
            ECG.Properties.Settings.Default.autoKeyStore = true;
            ECG.Properties.Settings.Default.autoKeyExport = false;
            ECG.Properties.Settings.Default.recordLeadFault = true;
            ECG.Properties.Settings.Default.recordQRSSound = true;
            ECG.Properties.Settings.Default.recordPreview = true;
            ECG.Properties.Settings.Default.recordPreAcquisition = 0;
            ECG.Properties.Settings.Default.displayBackground = 0;
            ECG.Properties.Settings.Default.displayDemo = false;
            ECG.Properties.Settings.Default.filterBase = 2;
            ECG.Properties.Settings.Default.filterAC = 2;
            ECG.Properties.Settings.Default.filterLPF = 3;
            ECG.Properties.Settings.Default.filterMuscle = 0;
            ECG.Properties.Settings.Default.analysisLevel = 1;
            ECG.Properties.Settings.Default.analysisSTAnalysis = 0;
            ECG.Properties.Settings.Default.analysisRealTime = 0;
            ECG.Properties.Settings.Default.fileServer = 0;
            ECG.Properties.Settings.Default.fileExport = 0;
            ECG.Properties.Settings.Default.fileExportFormat = 1;
            ECG.Properties.Settings.Default.fileExportPath = null;
            ECG.Properties.Settings.Default.fileDeleteAfterExportServer = false;
            ECG.Properties.Settings.Default.fileDicomRGB = 0;
            ECG.Properties.Settings.Default.fileDicomImageFormat = 0;
            ECG.Properties.Settings.Default.fileDicomWindowWidth = "256";
            ECG.Properties.Settings.Default.fileDicomWindowCenter = "128";
            ECG.Properties.Settings.Default.generalLanguage = 0;
            ECG.Properties.Settings.Default.generalStartOption = 0;
            ECG.Properties.Settings.Default.generalAutoReturn = 0;
            ECG.Properties.Settings.Default.generalDateFormat = 0;
            ECG.Properties.Settings.Default.generalHeightUnit = 0;
            ECG.Properties.Settings.Default.generalWeightUnit = 0;
            ECG.Properties.Settings.Default.generalRaceDefault = 0;
            ECG.Properties.Settings.Default.generalRemoveOldFile = 0;
            ECG.Properties.Settings.Default.generalLeadNotation = 0;
            ECG.Properties.Settings.Default.hospitalName = null;
            ECG.Properties.Settings.Default.doctorName = null;
            ECG.Properties.Settings.Default.location = null;
            ECG.Properties.Settings.Default.deviceID = null;
            ECG.Properties.Settings.Default.securityAutoStandby = 0;
            ECG.Properties.Settings.Default.securityAutoShutdown = 0;
            ECG.Properties.Settings.Default.securitySSO = 0;
            ECG.Properties.Settings.Default.logRetentionPeriod = 0;
            ECG.Properties.Settings.Default.logRemoveFile = 0;

            ECG.Properties.Settings.Default.waveCalFactor = 1.0;
            // Refreshes the calibration text so the page shows "1 mV" straight after the reset.
            UpdateCalFactor(ECG.Properties.Settings.Default.waveCalFactor);

            ECG.Properties.Settings.Default.pagePrint = 1;
            ECG.Properties.Settings.Default.pageSize = 0;

            // formRhythm1 to formRhythm3 are shared keys, but their defaults differ between the
            // two models.
            if (_isVet)
            {
                ECG.Properties.Settings.Default.formRecordVet = 7;
                ECG.Properties.Settings.Default.formRhythm1 = 6;
                ECG.Properties.Settings.Default.formRhythm2 = 1;
                ECG.Properties.Settings.Default.formRhythm3 = 2;
            }
            else
            {
                ECG.Properties.Settings.Default.formRecord = 0;
                ECG.Properties.Settings.Default.formRhythm1 = 1;
                ECG.Properties.Settings.Default.formRhythm2 = 6;
                ECG.Properties.Settings.Default.formRhythm3 = 10;
            }

            ECG.Properties.Settings.Default.formBeat = 0;
            ECG.Properties.Settings.Default.formSTMap = 0;
            ECG.Properties.Settings.Default.ecgGain = 2;
            ECG.Properties.Settings.Default.ecgSpeed = 2;
            ECG.Properties.Settings.Default.longtermLead = 1;
            ECG.Properties.Settings.Default.printRhythm = true;
            ECG.Properties.Settings.Default.printInterpretation = false;
            ECG.Properties.Settings.Default.printComments = false;
            ECG.Properties.Settings.Default.printHRV = false;
            ECG.Properties.Settings.Default.printCapslock = false;
            ECG.Properties.Settings.Default.maskingPatient = true;
            ECG.Properties.Settings.Default.maskingHospital = false;
            ECG.Properties.Settings.Default.pacsDeviceAETitle = "CardioSync";
            ECG.Properties.Settings.Default.pacsDevicePort = "";
            ECG.Properties.Settings.Default.pacsModalityECG = "ECG";
            ECG.Properties.Settings.Default.pacsWorklistIP = "...";
            ECG.Properties.Settings.Default.pacsWorklistPort = "";
            ECG.Properties.Settings.Default.pacsWorklistAETitle = "";
            ECG.Properties.Settings.Default.pacsWorklistDateRange = 0;
            ECG.Properties.Settings.Default.pacsWorklistAutoUpdate = false;
            ECG.Properties.Settings.Default.pacsStoreIP = "...";
            ECG.Properties.Settings.Default.pacsStorePort = "";
            ECG.Properties.Settings.Default.pacsStoreAETitle = "";
            ECG.Properties.Settings.Default.pacsStoreRetryCount = 3;
            ECG.Properties.Settings.Default.pacsStoreRetryInterval = 3;
            ECG.Properties.Settings.Default.pacsStoreCharSet = 10;
            ECG.Properties.Settings.Default.gdtWorkType = 0;
            ECG.Properties.Settings.Default.gdtPath = "";
            ECG.Properties.Settings.Default.gdtID = "";
            ECG.Properties.Settings.Default.gdtPassword = null;
            ECG.Properties.Settings.Default.gdtDate = 0;
            ECG.Properties.Settings.Default.gdtFormat = 2;
            ECG.Properties.Settings.Default.gdtEMRName = "";
            ECG.Properties.Settings.Default.gdtEMRShort = "";
            ECG.Properties.Settings.Default.gdtDeviceName = "";
            ECG.Properties.Settings.Default.gdtDeviceShort = "";
            ECG.Properties.Settings.Default.gdtFileNameType = 0;
            ECG.Properties.Settings.Default.webServerURL = "";
            ECG.Properties.Settings.Default.webServerID = "";
            ECG.Properties.Settings.Default.webServerPassword = null;
            ECG.Properties.Settings.Default.webServerSharedFolder = "";
            ECG.Properties.Settings.Default.emrIP = "";
            ECG.Properties.Settings.Default.emrID = "";
            ECG.Properties.Settings.Default.emrPassword = null;
            ECG.Properties.Settings.Default.emrSharedFolder = "";
            ECG.Properties.Settings.Default.emrFormat = 2;
            ECG.Properties.Settings.Default.bwcUse = false;
            ECG.Properties.Settings.Default.bwcIP = "...";
            ECG.Properties.Settings.Default.hotline1 = "";
            ECG.Properties.Settings.Default.hotline2 = "";

            // The single Save comes after every assignment. An exception before it leaves the
            // changes in memory only, to be saved by the Unloaded handler.
            ECG.Properties.Settings.Default.Save();
            Log.Write("Configuration restored to defautl settings.");
        }

        /// <summary>
        /// Runs on a worker thread from DeleteButton_Click. A failing database delete throws
        /// straight out, before the record folder is touched or the stores are reset.
        /// </summary>
        void EraseAllData()
        {
            ECGModule.DB.DeletePatientTable();
            ECGModule.DB.DeleteTable("WorklistTable");
            ECGModule.DB.DeleteTable("StudyTable");
            ECGModule.DB.DeleteTable("UserTable");

            // The record folder sits under the roaming application data folder of the current
            // user.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\FENMETRA\ZALRINIX\RECORD";

            Exception deleteError = null;
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                di.Delete(true);
            }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex) { deleteError = ex; }

            // Both stores are reset even when the folder delete failed, so their state matches the
            // cleared tables.
            ECGModule.EStore.Reset();
            ECGModule.DStore.Reset();
            if (deleteError != null)
            {
                Log.Write("Failed to delete record files: " + deleteError.Message);
                // Rethrown as an IOException wrapping the original. DeleteButton_Click shows its
                // message to the user.
                throw new IOException(deleteError.Message, deleteError);
            }
            Log.Write("Deleted all database and record files");   
        }

        /// <summary>
        /// Shows a modal password window given the logged-in user's password and returns that
        /// window's pass result. All protected actions are skipped when it is false.
        /// </summary>
        bool PasswordAccepted()
        {
            var pw = new PasswordWindow();
            pw.RealPassword = ECGModule.User.Password;
            pw.ShowDialog();

            return pw.IsPassed;
        }
    }
}
