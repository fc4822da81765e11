/*
 * Lets the user choose which detected serial port to use and keeps that choice in
 * Settings.Default.selectedPort. Port list changes from ECGModule.Detector arrive through
 * ModuleChanged. With no ports, it clears the saved port and raises SelectedPortRemoved; with one
 * port, it saves that port at once; with several, it fills moduleList for the popup. A pick from
 * the popup saves the port and raises PortSelected, and on Loaded any saved port is reselected in
 * the list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ECG.Properties;
using CommonLibs;

namespace ECG
{
    public partial class ZALRINIXModuleControl : UserControl
    {
        /// <summary>
        /// Neither event carries the port; the setting has already been saved (or cleared) when
        /// either is raised.
        /// </summary>
        public delegate void PortsChangedHandler();
        public event PortsChangedHandler PortSelected;
        public event PortsChangedHandler SelectedPortRemoved;
        private string _selectedPortName;
        /// <summary>
        /// Port count at the last ModuleChanged; the popup can only open when it is above one.
        /// </summary>
        private int _moduelCount = 0;
        public ZALRINIXModuleControl()
        {
            InitializeComponent();
            InitializeTheme();
            ECGModule.Detector.PortsChanged += ModuleChanged;
            this.Loaded += ZALRINIXModuleControl_Loaded;
        }

        /// <summary>
        /// Calls ModuleChanged with isAnnounce false, so a single detected port is saved without
        /// raising PortSelected. If a port was saved earlier, the first entry whose text contains
        /// it is selected and the tooltip names it. The popup is closed at this point, so
        /// moduleList_SelectionChanged ignores this selection.
        /// </summary>
        private void ZALRINIXModuleControl_Loaded(object sender, RoutedEventArgs e)
        {
            ModuleChanged(false);
            if (Settings.Default.selectedPort.Length > 0)
            {
                _selectedPortName = Settings.Default.selectedPort;
                foreach (string item in moduleList.Items)
                {
                    if (item.Contains(_selectedPortName))
                    {
                        moduleList.SelectedItem = item;
                        SetButtonImageToolTip(false);
                        return;
                    }
                }
            }
        }

        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack }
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
        /// Any other enum value falls through to default and adds nothing. As in the theme methods,
        /// a key already present makes Add fail.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch(resource)
            {
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
                default:
                    break;
            }
        }

        private void SetWhiteTheme()
        {
            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddIconImages(ResourceEnum.PngImageBlack);
        }

        private void AddIconImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "ModuleIconU", "module-icon-default.png");
            AddResource(blackOrWhite, "ModuleIconC", "module-icon-select.png");
            AddResource(blackOrWhite, "ModuleIconO", "module-icon-over.png");
            AddResource(blackOrWhite, "ModuleIconD", "module-icon-disable.png");
        }

        private void moduleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_moduelCount > 1)
            {
                popupModule.IsOpen = !popupModule.IsOpen;
            }
        }

        /// <summary>
        /// Acts only while the popup is open, which filters out selections made by code. The
        /// selected index is mapped back to COMList by position, which works because
        /// MakeModuleSelectionItem builds the entries in COMList order. An index of -1, or a list
        /// that has shrunk, makes ElementAt throw, and the catch discards the error with nothing
        /// further saved or raised.
        /// </summary>
        private void moduleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (popupModule.IsOpen)
            {
                popupModule.IsOpen = false;
                try
                {
                    _selectedPortName = ECGModule.Detector.COMList.ElementAt<string>(moduleList.SelectedIndex);
                    Settings.Default.selectedPort = _selectedPortName;
                    Settings.Default.Save();
                    SetButtonImageToolTip(false);
                    PortSelected?.Invoke();
                }
                catch (Exception) { }
            }
        }

        private void ModuleChanged(bool isAnnounce = true)
        {
            // Dispatcher.Invoke runs the body on the UI thread and blocks the caller until it
            // finishes, so this handler can be called from a background thread.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate ()
            {
                _moduelCount = ECGModule.Detector.COMList.Count;
                switch (_moduelCount)
                {
                    case 0:
                        moduleButton.IsEnabled = false;
                        SetButtonImageToolTip(true);
                        ClearSelection();
                        break;
                    // A single port is selected and saved automatically; PortSelected is raised
                    // only when isAnnounce is true.
                    case 1:
                        moduleButton.IsEnabled = true;
                        _selectedPortName = ECGModule.Detector.COMList.ElementAt<string>(0);
                        Settings.Default.selectedPort = _selectedPortName;
                        Settings.Default.Save();
                        if (isAnnounce)
                        {
                            PortSelected?.Invoke();
                        }
                        SetButtonImageToolTip(false);
                        break;
                    // With two or more ports, only the list is rebuilt. The saved port and tooltip
                    // stay as they were until the user picks from the popup.
                    default:
                        moduleButton.IsEnabled = true;
                        MakeModuleSelectionItem();
                        break;
                }
            }));
        }

        private void ClearSelection()
        {
            Settings.Default.selectedPort = "";
            Settings.Default.Save();
            SelectedPortRemoved?.Invoke();
        }

        private void SetButtonImageToolTip(bool isClear)
        {
            string buttonToolTip = Properties.Resources.NOMODULE;
            if (!isClear)
            {
                // Example: with port COM3 saved, the tooltip ends in "(COM3)".
                buttonToolTip = Properties.Resources.TOOLTIP + " " + Properties.Resources.MODULENAME + " (" + _selectedPortName + ")";
            }
            moduleButton.ToolTip = buttonToolTip;
        }

        private void MakeModuleSelectionItem()
        {
            ModuleCollection moduleItems = new ModuleCollection();
            foreach (string comPort in ECGModule.Detector.COMList)
            {
                moduleItems.Add(Properties.Resources.MODULENAME + " (" + comPort +")");
            }
            moduleList.ItemsSource = moduleItems;
        }
    }

    /// <summary>
    /// Observable list of display strings used as moduleList's ItemsSource; it adds no members of
    /// its own.
    /// </summary>
    public class ModuleCollection : System.Collections.ObjectModel.ObservableCollection<string>
    {
    }
}
