/*
 * A WPF page for editing print settings held in Properties.Settings.Default and for checking or
 * configuring the selected Windows printer. On construction it picks a light or dark palette and
 * registers brushes and images under fixed resource keys. When loaded, it syncs the ST map radio
 * buttons, shows the printer's status and snapshots the settings. OK saves the settings and Cancel
 * writes the snapshot back, and both then raise GoBack with the values the host stored in Enabled,
 * Checked and PrevPage. The printer is held as an index into InstalledPrinters, which the status
 * display, the properties dialog and the default-printer lookup all share.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ECG.Print
{
    /// <summary>
    /// VetPrintSetupPage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class VetPrintSetupPage : Page, IPrintMenu
    {
        /// <summary>
        /// Snapshot of the settings taken by BackupSettings when the page loads and written back by
        /// RestoreSettings on Cancel; _formRecord holds formRecordVet.
        /// </summary>
        private int _pagePrint;
        private int _pageSize;
        private int _formRecord;
        private int _formRhythm1;
        private int _formRhythm2;
        private int _formRhythm3;
        private int _formBeat;
        private int _formSTMap;
        private int _ecgGain;
        private int _ecgSpeed;
        private int _longtermLead;

        /// <summary>
        /// Boolean half of the same snapshot; together with the int fields it covers 18 settings,
        /// but not printerName.
        /// </summary>
        private bool _printRhythm;
        private bool _printInterpretation;
        private bool _printComments;
        private bool _printHRV;
        private bool _printCapsLock;
        private bool _maskingPatient;
        private bool _maskingHospital;

        /// <summary>
        /// Set by the host and handed back unchanged through GoBack; the page never reads or
        /// changes these itself.
        /// </summary>
        public bool[] Enabled { get; set; }
        public bool[] Checked { get; set; }
        public object PrevPage { get; set; }
        /// <summary>
        /// Every call in this page passes true for backAnnuciator.
        /// </summary>
        public delegate void GoBackHandler(bool[] enabled, bool[] check, object page, bool backAnnuciator = true);
        public event GoBackHandler GoBack;
        public event IPrintMenu.Enabler SetEnable;

        public VetPrintSetupPage()
        {
            InitializeComponent();

            // Runs once per instance; both theme methods register the same 26 brush keys and 16
            // image keys, so the page finds every name whichever theme is chosen.
            InitializeTheme();

            sidePanelButton.IsEnabled = false;

            Loaded += PrintSetupPage_Loaded;

        }
        private void PrintSetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Sends false to whoever subscribed through IPrintMenu when the page appears.
            SetEnable?.Invoke(false);

            // The radio buttons are set by hand from formSTMap and written back in
            // RadioButton_Click; a stored value other than 0 or 1 leaves both unchecked.
            STMapRectangle.IsChecked = (Properties.Settings.Default.formSTMap == 0);
            STMapLine.IsChecked = (Properties.Settings.Default.formSTMap == 1);

            UpdatePrinterStatus();

            // Taken after the radio sync and status refresh, neither of which writes settings, so
            // the snapshot matches the stored values at the moment the page is shown.
            BackupSettings();
        }
        #region - ScreenLayout
        private void InitializeTheme()
        {
            // The theme is fixed at construction; a later mode switch does not re-run this.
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
            AddResource(ResourceEnum.ColorBrush, "PageBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "PrinterStatusBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "SpinBorderBrush", "#bcc9d6");
            AddResource(ResourceEnum.ColorBrush, "SpinBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SpinTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SpinArwBrush", "#bcc9d6");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");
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
            AddResource(ResourceEnum.ColorBrush, "PageBkBrush", "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "PrinterStatusBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SpinBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "SpinBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "SpinTxtBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "SpinArwBrush", "#898d9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush", "#70788e");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }
        enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack,
        }
        /// <summary>
        /// Brush content is a colour string such as "#f0f4f6" or the short form "#888", parsed by
        /// BrushConverter. Image content is a file name appended to a pack URI in the ECG assembly,
        /// so PngImageWhite with "check-28-x-28.png" resolves to Resources/White/check-28-x-28.png.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }
        /// <summary>
        /// Registers the same 16 image keys for either theme; only the folder chosen by
        /// blackOrWhite differs.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            AddResource(blackOrWhite, "SidePanelDisabled", "close-button-default.png");
            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "PropertiesButtonEU", "button-140-x-40-default.png");
            AddResource(blackOrWhite, "PropertiesButtonEC", "button-140-x-40-select.png");
            AddResource(blackOrWhite, "PropertiesButtonO", "button-140-x-40-over.png");
            AddResource(blackOrWhite, "PropertiesButtonD", "button-140-x-40-disable.png");
            AddResource(blackOrWhite, "PrintButtonEU", "print-button-140-x-96-default.png");
            AddResource(blackOrWhite, "PrintButtonEC", "print-button-140-x-96-select.png");
            AddResource(blackOrWhite, "PrintButtonO", "print-button-140-x-96-over.png");
            AddResource(blackOrWhite, "PrintButtonD", "print-button-140-x-96-disable.png");
            AddResource(blackOrWhite, "ButtonEU", "button-208-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-208-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-208-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-208-x-48-disable.png");
        }
        #endregion
        private void DefualtButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the toggle right away so the button acts as a one-shot push button.
            DefaultButton.IsChecked = false;

            // Order matters: the printer index is reset before the other defaults, and
            // SetDefaultSettings ends with Save, so both reach the stored settings at once.
            SetDefualtPrinter();

            SetDefaultSettings();
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Persists everything changed while the page was open, including values written
            // straight to Settings by handlers such as RadioButton_Click.
            Properties.Settings.Default.Save();

            GoBack?.Invoke(Enabled, Checked, PrevPage, true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Puts back only the in-memory values from the snapshot and does not call Save;
            // printerName is not part of the snapshot, so a changed printer stays selected.
            RestoreSettings();

            GoBack?.Invoke(Enabled, Checked, PrevPage, true);
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Rectangle maps to 0 and Line to 1, the same encoding that PrintSetupPage_Loaded
            // reads.
            Properties.Settings.Default.formSTMap = (STMapRectangle.IsChecked.Value) ? 0 : 1;
        }
        private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Writes no setting itself; it re-reads printerName inside UpdatePrinterStatus to
            // refresh the status text.
            UpdatePrinterStatus();
        }
        private void PropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecked at once so the toggle behaves like a push button.
            PropertiesButton.IsChecked = false;
            // printerName is stored as an index into InstalledPrinters, not a name; if printers
            // were added or removed since it was saved, the index can point at a different printer
            // or fall outside the collection, in which case no dialog is opened.
            var printerIndex = Properties.Settings.Default.printerName;
            if (printerIndex < 0 || printerIndex >= System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count)
            {
                return;
            }
            var item = System.Drawing.Printing.PrinterSettings.InstalledPrinters[printerIndex];
            OpenPrinterPropertiesDialog(item);
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {

        }
        #region - SetDefaults

        /// <summary>
        /// Static, so it can be called without a page. It walks InstalledPrinters while counting
        /// positions, reusing one PrinterSettings by switching its PrinterName, and stores the
        /// position of a printer that reports IsDefaultPrinter. With printers A, B, C and B as
        /// default, printerName becomes 1. If none is default, printerName keeps its old value.
        /// </summary>
        public static void SetDefualtPrinter()
        {
            var indexOfPrinter = 0;

            var currentPrinters = new System.Drawing.Printing.PrinterSettings();

            // find the default printer
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                currentPrinters.PrinterName = printer;

                if (currentPrinters.IsDefaultPrinter)
                {
                    Properties.Settings.Default.printerName = indexOfPrinter;
                }

                indexOfPrinter++;
            }
        }
        #endregion
        #region -

        /// <summary>
        /// Resolves printerName as an index into InstalledPrinters and asks the local print server
        /// for that queue; an index out of range or a queue lookup that throws lands in the catch
        /// and shows "Not available".
        /// </summary>
        private void UpdatePrinterStatus()
        {
            try
            {
                var printerName = System.Drawing.Printing.PrinterSettings.InstalledPrinters[Properties.Settings.Default.printerName];
                var printerProperties = new System.Printing.PrintServer().GetPrintQueue(printerName);

                // Each target control is tested for null so that a missing element skips its own
                // update instead of throwing into the catch.
                if (PrinterStatus != null)
                {
                    PrinterStatus.Text = CommonLibs.Utils.PrintQueueStatusString(printerProperties.QueueStatus);
                }

                // Splitting on "," divides the queue Description into fields; for
                // "Name,Model,Location" PrinterType shows "Model" and PrinterIP shows "Location".
                // With fewer than three fields, both keep their previous text.
                var regex = new System.Text.RegularExpressions.Regex(@",");
                var info = regex.Split(printerProperties.Description);
                if (info.Length > 2)
                {
                    if (PrinterType != null)
                    {
                        PrinterType.Text = info[1];
                    }
                    if (PrinterIP != null)
                    {
                        PrinterIP.Text = info[2];
                    }
                }
            }
            catch (Exception)
            {
                // Only the status is replaced on failure; PrinterType and PrinterIP keep whatever
                // they showed before.
                if (PrinterStatus != null)
                {
                    PrinterStatus.Text = "Not available";
                }
            }
        }
        /// <summary>
        /// Binds the wide-character entry point so the device name is marshalled as an LPWStr; the
        /// caller passes IntPtr.Zero for hPrinter and supplies only the queue name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);
        /// <summary>
        /// Builds a DEVMODE for the named queue from the default PrintDialog ticket, lets the
        /// driver's own properties dialog edit it, and on confirmation stores the result as the
        /// queue's user print ticket. Any exception, including a page not hosted in an HwndSource,
        /// is swallowed and no change is made.
        /// </summary>
        private void OpenPrinterPropertiesDialog(string printerName)
        {
            try
            {
                var printQueue = new System.Printing.PrintServer().GetPrintQueue(printerName);
                // The converter must target the same queue and schema version as the dialog so the
                // DEVMODE bytes match what that driver expects.
                var converter = new System.Printing.Interop.PrintTicketConverter(printQueue.Name, printQueue.ClientPrintSchemaVersion);

                var printDialog = new PrintDialog();
                System.Printing.PrintTicket printTicket = printDialog.PrintTicket.Clone();

                // The byte array is pinned so its address stays fixed while native code reads and
                // writes it through the pointer.
                System.Runtime.InteropServices.GCHandle hDevMode = System.Runtime.InteropServices.GCHandle.Alloc(converter.ConvertPrintTicketToDevMode(printTicket, System.Printing.Interop.BaseDevModeType.UserDefault), System.Runtime.InteropServices.GCHandleType.Pinned);
                IntPtr pDevModeInput = hDevMode.AddrOfPinnedObject();
                // Passing the same pointer as input and output lets the driver dialog edit the
                // DEVMODE in place; a confirmed dialog (IDOK, 1) becomes the queue's user print
                // ticket, which PrintService prints with.
                if (DocumentProperties(((System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this)).Handle, IntPtr.Zero, printQueue.Name, pDevModeInput, pDevModeInput, 14) == 1)
                {
                    // hDevMode.Target is the same array the driver edited in place, so converting
                    // it back captures the user's choices.
                    printQueue.UserPrintTicket = converter.ConvertDevModeToPrintTicket((byte[])hDevMode.Target);
                    printQueue.Commit();
                }

                // Releases the pin; it is reached only when none of the steps above threw.
                hDevMode.Free();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Copies the 18 snapshot settings into the fields; called from PrintSetupPage_Loaded, so
        /// each load replaces the previous snapshot.
        /// </summary>
        private void BackupSettings()
        {
            _pagePrint = Properties.Settings.Default.pagePrint;
            _pageSize = Properties.Settings.Default.pageSize;

            _formRecord = Properties.Settings.Default.formRecordVet;
            _formRhythm1 = Properties.Settings.Default.formRhythm1;
            _formRhythm2 = Properties.Settings.Default.formRhythm2;
            _formRhythm3 = Properties.Settings.Default.formRhythm3;
            _formBeat = Properties.Settings.Default.formBeat;
            _formSTMap = Properties.Settings.Default.formSTMap;

            _ecgGain = Properties.Settings.Default.ecgGain;
            _ecgSpeed = Properties.Settings.Default.ecgSpeed;
            _longtermLead = Properties.Settings.Default.longtermLead;

            _printRhythm = Properties.Settings.Default.printRhythm;
            _printInterpretation = Properties.Settings.Default.printInterpretation;
            _printComments = Properties.Settings.Default.printComments;
            _printHRV = Properties.Settings.Default.printHRV;
            _printCapsLock = Properties.Settings.Default.printCapslock;
            _maskingPatient = Properties.Settings.Default.maskingPatient;
            _maskingHospital = Properties.Settings.Default.maskingHospital;
        }


        /// <summary>
        /// Mirror of BackupSettings, field for field; a setting added to one must be added to the
        /// other or Cancel will not undo it.
        /// </summary>
        private void RestoreSettings()
        {
            Properties.Settings.Default.pagePrint = _pagePrint;
            Properties.Settings.Default.pageSize = _pageSize;
            Properties.Settings.Default.formRecordVet = _formRecord;
            Properties.Settings.Default.formRhythm1 = _formRhythm1;
            Properties.Settings.Default.formRhythm2 = _formRhythm2;
            Properties.Settings.Default.formRhythm3 = _formRhythm3;
            Properties.Settings.Default.formBeat = _formBeat;
            Properties.Settings.Default.formSTMap = _formSTMap;
            Properties.Settings.Default.ecgGain = _ecgGain;
            Properties.Settings.Default.ecgSpeed = _ecgSpeed;
            Properties.Settings.Default.longtermLead = _longtermLead;
            Properties.Settings.Default.printRhythm = _printRhythm;
            Properties.Settings.Default.printInterpretation = _printInterpretation;
            Properties.Settings.Default.printComments = _printComments;
            Properties.Settings.Default.printHRV = _printHRV;
            Properties.Settings.Default.printCapslock = _printCapsLock;
            Properties.Settings.Default.maskingPatient = _maskingPatient;
            Properties.Settings.Default.maskingHospital = _maskingHospital;
        }
        /// <summary>
        /// Int options are written straight to Settings, while the page count and boolean options
        /// are set through their controls and are not written to Settings here. The ST map is set
        /// in both places because its radio buttons are synced by hand.
        /// </summary>
        private void SetDefaultSettings()
        {
            Properties.Settings.Default.pageSize = 0;
            Properties.Settings.Default.formRecordVet = 7; // (VET) 타이틀 Off, 계측값 On, 파형 / 4Grid
            Properties.Settings.Default.formRhythm1 = 6; // 1ch H1
            Properties.Settings.Default.formRhythm2 = 1; // 2ch II
            Properties.Settings.Default.formRhythm3 = 2; // 3ch III
            Properties.Settings.Default.formBeat = 0;
            Properties.Settings.Default.formSTMap = 0;
            Properties.Settings.Default.ecgGain = 2; // 15
            Properties.Settings.Default.ecgSpeed = 2; // 25
            Properties.Settings.Default.longtermLead = 1;

            PrintPages.Value = 1;

            RhythmParam.IsChecked = true;
            InterpretatinParam.IsChecked = true;
            CommentParam.IsChecked = true;
            HRVParam.IsChecked = false;
            CapslockParam.IsChecked = false;
            PatientMasking.IsChecked = false;
            HospitalMasking.IsChecked = false;
            STMapRectangle.IsChecked = true;
            STMapLine.IsChecked = false;

            // Saves immediately, so defaults are persisted even if the user later presses Cancel.
            Properties.Settings.Default.Save();
        }

        #endregion

        public void PrintMenuSelected()
        {
        }
    }
}
