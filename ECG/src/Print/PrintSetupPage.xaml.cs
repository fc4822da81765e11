/*
 * Holds the print setup page, where the user picks a printer, opens its driver properties dialog
 * and edits print options kept in the application's Settings. The constructor builds the controls
 * and adds light or dark theme brushes and images as page resources. Each time the page loads, it
 * selects the ST map radio button, shows the chosen printer's status and snapshots the option
 * settings. OK saves the settings, Cancel writes the snapshot back, and both hand the host's
 * Enabled, Checked and PrevPage values to GoBack. The printer choice is stored as an index into
 * the installed printers, and a converter strips a leading double backslash from printer names for
 * display.
 */
using CommonLibs;
using ECG.Properties;
using System;
using System.Management;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace ECG.Print
{
    /// <summary>
    /// Interaction logic for PrintSetupPage.xaml
    /// </summary>
    public partial class PrintSetupPage : Page, IPrintMenu
    {
        /// <summary>
        /// Snapshot of the option settings taken by BackupSettings on each load and written back by
        /// RestoreSettings on Cancel; the printer index is not part of it.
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
        /// Boolean half of the same snapshot, paired one to one with the Settings flags in
        /// BackupSettings and RestoreSettings.
        /// </summary>
        private bool _printRhythm;
        private bool _printInterpretation;
        private bool _printComments;
        private bool _printHRV;
        private bool _printCapsLock;
        private bool _maskingPatient;
        private bool _maskingHospital;
        public PrintSetupPage()
        {
            // The theme resources are added after the XAML is built. ResourceDictionary.Add throws
            // on a duplicate key, so InitializeTheme must run only once per page instance.
            InitializeComponent();

            InitializeTheme();

            sidePanelButton.IsEnabled = false;

            this.Loaded += PrintSetupPage_Loaded;
        }

        private void PrintSetupPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Asks the host, through the IPrintMenu event, to disable its controls while this page
            // is shown.
            SetEnable?.Invoke(false);

            // formSTMap 0 checks the rectangle button and 1 checks the line button; any other
            // stored value leaves both unchecked.
            STMapRectangle.IsChecked = Settings.Default.formSTMap == 0;
            STMapLine.IsChecked = Settings.Default.formSTMap == 1;

            UpdatePrinterStatus();

            // Runs last, so the snapshot holds the values as they are when the page appears; a
            // later load takes a new snapshot.
            BackupSettings();
        }

        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack }

        private void InitializeTheme()
        {
            // Picks the palette and the image folder at construction only, so a mode change while
            // the page is open is not picked up.
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "PageBkBrush",            "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush",        "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush",    "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground",     "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "PrinterStatusBkBrush",   "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "SpinBorderBrush",        "#bcc9d6");
            AddResource(ResourceEnum.ColorBrush, "SpinBkBrush",            "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SpinTxtBrush",           "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SpinArwBrush",           "#bcc9d6");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush",       "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush",   "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush",     "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush",        "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush",          "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush",         "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush",        "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush",           "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush",       "#c7d4e1");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush",       "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "TextF",                  "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO",                  "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS",                  "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD",                  "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "PageBkBrush",            "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "SettingsBkBrush",        "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleBkBrush",    "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SettingTitleForeground", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "SettingsForeground",     "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "PrinterStatusBkBrush",   "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SpinBorderBrush",        "#70788e");
            AddResource(ResourceEnum.ColorBrush, "SpinBkBrush",            "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "SpinTxtBrush",           "#111319");
            AddResource(ResourceEnum.ColorBrush, "SpinArwBrush",           "#898d9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush",       "#70788e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush",   "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush",     "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush",        "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush",          "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush",         "#111319");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush",        "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBkBrush",           "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "RadioBorderBrush",       "#70788e");
            AddResource(ResourceEnum.ColorBrush, "RadioBulletBrush",       "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "TextF",                  "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO",                  "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS",                  "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD",                  "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Stores a brush parsed from a color string, or an image loaded by pack URI from the White
        /// or Black resource folder, under the given key.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;

                case ResourceEnum.PngImageWhite:
                    {
                        Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                        break;
                    }

                case ResourceEnum.PngImageBlack:
                    {
                        Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                        break;
                    }
            }
        }

        /// <summary>
        /// Both themes register the same sixteen keys, so XAML can refer to them by name whichever
        /// folder was chosen.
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

        private void DefualtButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the toggle state so the button acts as a push button.
            DefaultButton.IsChecked = false;

            // Resets the printer index first, then resets the options and saves everything, so the
            // defaults are persisted before OK or Cancel is pressed.
            SetDefualtPrinter();
            SetDefaultSettings();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Persists the current values; the snapshot is left as it is.
            Settings.Default.Save();

            GoBack?.Invoke(Enabled, Checked, PrevPage);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Puts back only the in-memory values of the snapshot; no Save follows here, and the
            // printer index is left as it is.
            RestoreSettings();

            GoBack?.Invoke(Enabled, Checked, PrevPage);
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the 0 for rectangle and 1 for line mapping that the Loaded handler reads back.
            Settings.Default.formSTMap = STMapRectangle.IsChecked.Value ? 0 : 1;
        }

        private void PrinterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The status, type and address lines are refreshed from whatever printer index
            // Settings holds when the selection changes.
            UpdatePrinterStatus();
        }

        private void PropertiesButton_Click(object sender, RoutedEventArgs e)
        {
            PropertiesButton.IsChecked = false;

            var printers = System.Drawing.Printing.PrinterSettings.InstalledPrinters;
            // A stored index outside the installed printers, such as -1 or a printer that was
            // removed, opens no dialog.
            if (Settings.Default.printerName < 0 || Settings.Default.printerName >= printers.Count)
                return;
            var printer = printers[Settings.Default.printerName];
            OpenPrinterPropertiesDialog(printer);
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Stores the position of the system default printer in Settings.printerName without
        /// saving. With printers A, B and C and B as the default, the index becomes 1. If no
        /// printer reports itself as the default, the old index stays.
        /// </summary>
        public static void SetDefualtPrinter()
        {
            int idx = 0;

            var print = new System.Drawing.Printing.PrinterSettings();
            foreach (string printerName in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                // Assigning each name in turn lets IsDefaultPrinter be asked for that printer
                // while the counter keeps its position.
                print.PrinterName = printerName;

                if (print.IsDefaultPrinter)
                    Settings.Default.printerName = idx;

                ++idx;
            }
        }

        /// <summary>
        /// Any failure, including an index out of range or a queue that cannot be opened, is caught
        /// and shows "Not available". In that case the type and address lines keep their previous
        /// text.
        /// </summary>
        private void UpdatePrinterStatus()
        {
            try
            {
                var printer = System.Drawing.Printing.PrinterSettings.InstalledPrinters[Settings.Default.printerName];

                var printServer = new PrintServer();
                var printQueue = printServer.GetPrintQueue(printer);

                // Each element is null-checked, so a call made before the named elements exist
                // leaves them untouched.
                if (PrinterStatus != null)
                    PrinterStatus.Text = Utils.PrintQueueStatusString(printQueue.QueueStatus);

                Regex regex = new Regex(",");
                // The queue description is split on commas, and the second and third fields are
                // shown. For "a,b,c", PrinterType gets "b" and PrinterIP gets "c"; with fewer than
                // three fields, neither is changed.
                var info = regex.Split(printQueue.Description);
                if (info.Length > 2)
                {
                    if (PrinterType != null)
                        PrinterType.Text = info[1];

                    if (PrinterIP != null)
                        PrinterIP.Text = info[2];
                }
            }
            catch (Exception)
            {
                if (PrinterStatus != null)
                    PrinterStatus.Text = "Not available";
            }
        }

        /// <summary>
        /// The wide-character entry point matches the LPWStr marshalling of the device name;
        /// hPrinter is passed as zero, so the driver is found by name.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true,
            CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 DocumentProperties(
            IntPtr hwnd,
            IntPtr hPrinter,
            [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName,
            IntPtr pDevModeOutput,
            IntPtr pDevModeInput,
            int fMode);

        /// <summary>
        /// Lets the printer driver's own dialog edit a DEVMODE built from the user default print
        /// ticket and stores the result as the queue's user ticket. Every exception is swallowed,
        /// so a failed dialog leaves the queue as it was.
        /// </summary>
        private void OpenPrinterPropertiesDialog(string printerName)
        {
            try
            {
                var printServer = new PrintServer();
                var printQueue = printServer.GetPrintQueue(printerName);

                // The converter is bound to this queue and its schema version, so DEVMODE bytes
                // and tickets convert using this printer's driver.
                PrintTicketConverter ptConvert = new PrintTicketConverter(printQueue.Name, printQueue.ClientPrintSchemaVersion);

                var dlg = new PrintDialog();
                System.Printing.PrintTicket pt = dlg.PrintTicket.Clone(); // get the user default settings.
                // The DEVMODE byte array is pinned so its address stays fixed while native code
                // reads and writes it.
                GCHandle dm = GCHandle.Alloc(ptConvert.ConvertPrintTicketToDevMode(pt, BaseDevModeType.UserDefault), GCHandleType.Pinned);

                // The HwndSource cast needs the page to be shown in a window; otherwise an
                // exception is thrown and caught below.
                IntPtr p = dm.AddrOfPinnedObject();
                // DocumentProperties gets the same pinned buffer as input and output, so the
                // driver dialog edits the converted user-default DEVMODE in place. Mode 14 is the
                // bitwise OR of the three DM_ flags named beside the call: read the input buffer,
                // show the prompt, write the output buffer.
                // A confirmed dialog (IDOK, 1) becomes the queue's user print ticket, which
                // PrintService prints with.
                if (DocumentProperties(
                    ((HwndSource)PresentationSource.FromVisual(this)).Handle,
                    IntPtr.Zero,
                    printQueue.Name,
                    p,
                    p,
                    14) == 1) //DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER
                {
                    // dm.Target is the same byte array the dialog wrote into, so the edited
                    // DEVMODE is converted back here; Commit then writes the ticket to the queue.
                    printQueue.UserPrintTicket = ptConvert.ConvertDevModeToPrintTicket((byte[])dm.Target);
                    printQueue.Commit();
                }

                // Releases the pin so the array can be moved or collected again.
                dm.Free();
            }
            catch { }
        }

        /// <summary>
        /// Copies eighteen settings, eleven integers and seven flags, into the snapshot fields.
        /// </summary>
        private void BackupSettings()
        {
            _pagePrint = Settings.Default.pagePrint;
            _pageSize = Settings.Default.pageSize;
            _formRecord = Settings.Default.formRecord;
            _formRhythm1 = Settings.Default.formRhythm1;
            _formRhythm2 = Settings.Default.formRhythm2;
            _formRhythm3 = Settings.Default.formRhythm3;
            _formBeat = Settings.Default.formBeat;
            _formSTMap = Settings.Default.formSTMap;
            _ecgGain = Settings.Default.ecgGain;
            _ecgSpeed = Settings.Default.ecgSpeed;
            _longtermLead = Settings.Default.longtermLead;
            _printRhythm = Settings.Default.printRhythm;
            _printInterpretation = Settings.Default.printInterpretation;
            _printComments = Settings.Default.printComments;
            _printHRV = Settings.Default.printHRV;
            _printCapsLock = Settings.Default.printCapslock;
            _maskingPatient = Settings.Default.maskingPatient;
            _maskingHospital = Settings.Default.maskingHospital;
        }

        /// <summary>
        /// Writes the eighteen snapshot fields back in the same order BackupSettings read them.
        /// </summary>
        private void RestoreSettings()
        {
            Settings.Default.pagePrint = _pagePrint;
            Settings.Default.pageSize = _pageSize;
            Settings.Default.formRecord = _formRecord;
            Settings.Default.formRhythm1 = _formRhythm1;
            Settings.Default.formRhythm2 = _formRhythm2;
            Settings.Default.formRhythm3 = _formRhythm3;
            Settings.Default.formBeat = _formBeat;
            Settings.Default.formSTMap = _formSTMap;
            Settings.Default.ecgGain = _ecgGain;
            Settings.Default.ecgSpeed = _ecgSpeed;
            Settings.Default.longtermLead = _longtermLead;
            Settings.Default.printRhythm = _printRhythm;
            Settings.Default.printInterpretation = _printInterpretation;
            Settings.Default.printComments = _printComments;
            Settings.Default.printHRV = _printHRV;
            Settings.Default.printCapslock = _printCapsLock;
            Settings.Default.maskingPatient = _maskingPatient;
            Settings.Default.maskingHospital = _maskingHospital;
        }

        /// <summary>
        /// Integer options are written to Settings directly; page count, print flags and masking
        /// are reset through their controls. formSTMap 0 matches the rectangle button checked
        /// below.
        /// </summary>
        private void SetDefaultSettings()
        {
            Settings.Default.pageSize     =  0;
            Settings.Default.formRecord   =  1;
            Settings.Default.formRhythm1  =  1;
            Settings.Default.formRhythm2  =  6;
            Settings.Default.formRhythm3  = 10;
            Settings.Default.formBeat     =  0;
            Settings.Default.formSTMap    =  0;
            Settings.Default.ecgGain      =  2;
            Settings.Default.ecgSpeed     =  2;
            Settings.Default.longtermLead =  1;

            PrintPages.Value = 1;
            RhythmParam.IsChecked = true;
            InterpretatinParam.IsChecked = true;
            CommentParam.IsChecked = true;
            HRVParam.IsChecked = true;
            CapslockParam.IsChecked = false;
            PatientMasking.IsChecked = false;
            HospitalMasking.IsChecked = false;

            STMapRectangle.IsChecked = true;
            STMapLine.IsChecked = false;

            // Saves immediately, so the defaults are persisted even if the user then presses
            // Cancel.
            Settings.Default.Save();
        }
        #region IPrintMenu

        /// <summary>
        /// backAnnuciator defaults to true, and the calls on this page leave it out.
        /// </summary>
        public delegate void GoBackHandler(bool[] enabled, bool[] check, object page, bool backAnnuciator = true);

        public event IPrintMenu.Enabler  SetEnable;
        public event GoBackHandler       GoBack;

        /// <summary>
        /// Set by the host before it shows this page; both OK and Cancel pass these three values
        /// back to GoBack unchanged.
        /// </summary>
        public         bool[]            Enabled    { get; set; }
        public         bool[]            Checked    { get; set; }
        public         object            PrevPage   { get; set; }
        #endregion

        public void PrintMenuSelected()
        {
        }
    }

    /// <summary>
    /// Turns the installed printer name collection into one with display names for binding; it
    /// keeps the same count and order, so a selected index still matches Settings.printerName.
    /// </summary>
    public class EscapePrefixEraser : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var strCollection = value as System.Drawing.Printing.PrinterSettings.StringCollection;
            string[] strArray = new string[strCollection.Count];
            for (int idx = 0; idx < strCollection.Count; ++idx)
            {
                // Only a leading pair of backslashes is removed; "\\server\printer" becomes
                // "server\printer", and local names pass through unchanged.
                strArray[idx] = strCollection[idx].StartsWith(@"\\") ? strCollection[idx].Substring(2) : strCollection[idx];
            }
            return new System.Drawing.Printing.PrinterSettings.StringCollection(strArray);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Binding.DoNothing tells the binding to leave the source untouched, so edits in the
            // control never flow back.
            return Binding.DoNothing;
        }
    }
}
