/*
 * Shows a worklist of scheduled pet exams read from the local SQLite store, lets the user edit a
 * pet's details, start an exam, delete entries or refresh the list, and themes itself for dark or
 * light mode. The fileServer setting picks the source: PACS mode queries a server through a native
 * library whose callback writes each returned item into the database, while GDT and EMR/HIS modes
 * hook session Updated events and reload when they fire. Every reload goes through UpdateWorklist,
 * which counts table rows, remembers the search condition and refills one shared grid collection
 * in pages on the dispatcher. The search box keeps its mode in Tag: 0 means placeholder text is
 * shown, 1 means typed text filters the list.
 */
using Database;
using CommonLibs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Data;
using ECG.FileFormat;
using ECG.Print;

namespace ECG
{
    /// <summary>
    /// VetWorklistPage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class VetWorklistPage : Page, IPrintMenu
    {
        /// <summary>
        /// Width the side panel column is set to when its animation finishes; the toggle handlers
        /// store it before starting an animation and CloseAnimation_Completed reads it.
        /// </summary>
        private double           _sidePanelWidthTarget = 0;

        /// <summary>
        /// Raised by examButton_Click for a selected row after its pet record has been created or
        /// updated, with the pet info and the worklist row it came from.
        /// </summary>
        public delegate void     ExamRequestHandler(PetInfo info, PetWorklistItem order);
        public event ExamRequestHandler ExamRequired;

        /// <summary>
        /// The one collection bound as the grid's ItemsSource; reloads clear and refill this same
        /// instance rather than assigning a new one.
        /// </summary>
        private Database.PetWorklistCollection _worklistCollection = new Database.PetWorklistCollection();

        /// <summary>
        /// Rows read per database query while filling the collection; 200 rows, for example, are
        /// read as three queries at offsets 0, 76 and 152.
        /// </summary>
        private const int        _worklistGridPageSize = 76;
        /// <summary>
        /// Row count of the whole worklist table, taken in UpdateWorklist without any search
        /// condition; it bounds the paging loop and sizes the row header.
        /// </summary>
        private int              _worklistCount        = 0;
        /// <summary>
        /// Condition from the latest UpdateWorklist call, reused after a PACS refresh so the list
        /// returns with the same search filter applied.
        /// </summary>
        private string           _lastQueryCondition   = null;

        /// <summary>
        /// Tells AddResource how to turn its string into a value: a Color, a brush, or an image
        /// from the White or Black resource folder.
        /// </summary>
        private enum ResourceEnum
        {
            Color          = 0,
            ColorBrush     = 1,
            PngImageWhite  = 2,
            PngImageBlack  = 3,
        }

        public VetWorklistPage()
        {
            // InitializeComponent must run first so searchBox exists when ClearSearchBox sets its
            // Tag and placeholder text.
            InitializeComponent();
            InitializeTheme();
            ClearSearchBox();
        }

        private void InitializeTheme()
        {
            // The theme is chosen once, at construction; both theme methods register the same
            // resource keys with different values.
            if (Utils.IsDarkMode() == true)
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
            // Any key added to this light palette needs a matching key in SetDarkTheme, since only
            // one of the two methods runs.
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush",          "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush",              "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush",             "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush",         "#758fa9");

            AddResource(ResourceEnum.Color,      "TableHeaderBkStart",        "#f0f4f6");
            AddResource(ResourceEnum.Color,      "TableHeaderBkEnd",          "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush",       "#80a8d0");

            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush",               "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush",               "#f5f8fa");
            AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush",          "#758fa9");

            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush",              "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush",              "#d3e0ec");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush",     "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush",     "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush",      "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush",        "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush",                "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush",               "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "TextF",                         "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO",                         "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS",                         "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD",                         "#ffffff");


            // Light theme images are loaded from the White folder.
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {

            // Same key set as SetWhiteTheme; only the values and the image folder differ.
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush",              "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush",                  "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush",                 "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush",             "#d6dbe9");

            AddResource(ResourceEnum.Color,      "TableHeaderBkStart",            "#585e6e");
            AddResource(ResourceEnum.Color,      "TableHeaderBkEnd",              "#383e4b");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush",           "#abbdf2");

            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush",                   "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush",                   "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush",              "#cbd2e6");

            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush",                  "#4f5563");
            AddResource(ResourceEnum.ColorBrush, "TitleFrBrush",                  "#b1b8cc");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush",     "#70788e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush",     "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush",      "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush",        "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush",                "#111319");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush",               "#cbd2e6");

            AddResource(ResourceEnum.ColorBrush, "TextF",                         "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO",                         "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS",                         "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD",                         "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            // Converts content according to the kind and stores the result in the page's own
            // resources under name; an unlisted kind falls through the switch and adds nothing.
            switch (resource)
            {
                case ResourceEnum.Color:
                    // ConvertFromString returns object, so the cast stores a Color struct rather
                    // than a brush for the two header keys.
                    this.Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    // BrushConverter accepts both the six-digit and the three-digit hex forms used
                    // in the theme tables, such as "#888".
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            // Registers the same twelve image keys from whichever folder is passed; blackOrWhite
            // must be PngImageWhite or PngImageBlack, otherwise AddResource adds none of them.
            AddResource(blackOrWhite, "TopBarBkBrush",         "bar-1836-x-64.png");
            AddResource(blackOrWhite, "ItemCheckButton",       "item-check-28-x-28.png");
            AddResource(blackOrWhite, "CheckButton",           "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton",         "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "SidePanelOpen",         "close-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInUncheck","close-button-over.png");
            AddResource(blackOrWhite, "SidePanelClose",        "open-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInCheck",  "open-button-over.png");
            AddResource(blackOrWhite, "ButtonEU",              "button-296-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC",              "button-296-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO",               "button-296-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD",               "button-296-x-48-disable.png");
        }

        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            // Runs once the width animation ends and pins the grid column to the final panel
            // width, 0 or 336.
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget);
        }

        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the toggle collapses the panel from 336 to 0; the target is stored first so
            // the Completed handler sets the column to 0 as well.
            _sidePanelWidthTarget = 0.0;
            sidePanel_Animation(336.0, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking expands the panel from 0 back to 336 and leaves the column at 336 when
            // done.
            _sidePanelWidthTarget = 336.0;
            sidePanel_Animation(0.0, 336.0);
        }

        private void sidePanel_Animation(double from, double to)
        {
            // Each call builds a new 0.3 second animation with fixed From and To values, so the
            // panel jumps to from before animating, whatever its current width is.
            DoubleAnimation animation = new DoubleAnimation
            {
                Duration  = new Duration(TimeSpan.FromSeconds(0.3)),
                From      = from,
                To        = to
            };
            animation.Completed += new EventHandler(CloseAnimation_Completed);
            // BeginAnimation replaces any width animation still running on sidePanel with this
            // one.
            sidePanel.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        private void worklistPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Turns the print menu off while this page is shown, through the IPrintMenu event.
            SetEnable?.Invoke(false);

            // The label defaults to DELETE and is switched to UPDATE for PACS, or for GDT with
            // gdtWorkType 1.
            updateButton.Content = Properties.Resources.DELETE;
            if (Properties.Settings.Default.fileServer == (int)FileformatType.PACS_SERVER)
            {
                updateButton.Content = Properties.Resources.UPDATE;

                if (ECGSettings.PACSAutoUpdateWorklist == true)
                {
                    // The search info is read here on the UI thread because it reads searchBox and
                    // searchForCombobox; the task then hands the work back to the dispatcher.
                    tPACSSearchInfo searchInfo = GetPACSSearchInfo();
                    Task.Run(() => PACSWorklistUpdate(searchInfo));
                    // Returning skips the local reload below, since PACSWorklistUpdate reloads the
                    // list and refreshes the buttons once its query is done.
                    return;
                }
            }
            else if (Properties.Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
            {
                if (Properties.Settings.Default.gdtWorkType == 1)
                {
                    updateButton.Content = Properties.Resources.UPDATE;
                }
                // Subscribed on load and removed on unload so the handler is attached once per
                // load cycle, even when Loaded fires again after navigating back to the page.
                ECGModule.GDTSession.Updated += UpdateGdtWorklist;
            }
            else if (Properties.Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
            {
                // EMR/HIS sessions reuse the same reload handler as GDT.
                ECGModule.OCXSession.Updated += UpdateGdtWorklist;
            }

            // Reached in every mode except PACS with auto update; shows whatever the table already
            // holds.
            UpdateWorklist();
            UpdateWorklistButtonStatus();
        }

        private void worklistPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the handler added on load, choosing the session by the same fileServer
            // setting.
            if (Properties.Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
            {
                ECGModule.GDTSession.Updated -= UpdateGdtWorklist;
            }
            else if (Properties.Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
            {
                ECGModule.OCXSession.Updated -= UpdateGdtWorklist;
            }
        }

        private void patientButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;

            // Edits the pet details of the selected row; the break after the first pass limits
            // this to one row, and the button is only enabled when exactly one row is selected.
            Database.SecureSQLite3Interface db = Database.SecureSQLite3Interface.GetInstance();
            int selectedIndex = worklistDataGrid.SelectedIndex;
            foreach (PetWorklistItem item in worklistDataGrid.SelectedItems)
            {
                string format = Utils.GetDateFormat(ECGSettings.DateFormat);
                Database.PetInfo petInfo = item.GetPetInfo(format);

                ECG.Patient.PetWindow patientWindow = new Patient.PetWindow
                {
                    IsNewButton = true,
                    IsUrgentCheckBox = false,
                    Pet = petInfo,
                    IsWorklistInfo = true
                };
                // ShowDialog blocks until the pet window closes.
                patientWindow.ShowDialog();

                // Writes back only when the dialog was confirmed and reported a change to
                // mandatory or complementary fields; the row is stored and the grid reloaded.
                if (patientWindow.Result == MessageBoxResult.OK && (patientWindow.IsModifiedMandatory || patientWindow.IsModifiedComplementary))
                {
                    item.SetPetInfo(patientWindow.Pet, format);
                    db.UpdateRecord(item);
                    UpdateWorklist();
                }
                break;
            }
            // Puts back the selection index saved before the dialog opened.
            worklistDataGrid.SelectedIndex = selectedIndex;
        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as UniversalButton).IsChecked = false;
            // PACS refreshes from the server; GDT work type 0 deletes, work type 1 deletes when
            // rows are selected and otherwise fetches from the GDT session; EMR/HIS deletes. Any
            // other mode only reloads.
            if (Properties.Settings.Default.fileServer == (int)FileformatType.PACS_SERVER)
            {
                tPACSSearchInfo searchInfo = GetPACSSearchInfo();
                Task.Run(() => PACSWorklistUpdate(searchInfo));
                return;
            }
            else if (Properties.Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)
            {
                if (Properties.Settings.Default.gdtWorkType == 0)           // DELETE
                {
                    DeleteSelectedWorklist();
                }
                else if (worklistDataGrid.SelectedItems.Count > 0)          // UPDATE & SELECTED ITEM EXIST. 
                {
                    DeleteSelectedWorklist();
                }                                                           // UPDATE & SELECTED ITEM EMPTY like initial state. 
                else
                {
                    // The fetch path returns early because GDTWorklistUpdate reloads and refreshes
                    // the buttons once the fetch completes.
                    Task.Run(() => GDTWorklistUpdate());
                    return;
                }
            }
            else if (Properties.Settings.Default.fileServer == (int)FileformatType.EMR_HIS_SERVER)
            {
                DeleteSelectedWorklist();
            }

            // Reload after a delete, or a plain reload in other modes.
            UpdateWorklist();
        }

        private void DeleteSelectedWorklist()
        {
            // Builds one PetWorklist per selected row with its key, pet ID and schedule time, and
            // deletes them all in one call; with nothing selected no delete is issued.
            List<PetWorklist> deletes = new List<PetWorklist>();
            // ScheduleTime is parsed back from the grid's display string with the same date-time
            // format WorklistCollectionJob used to write it, so the two formats must stay the
            // same.
            string dateTimeFormat = Utils.GetDateTimeFormat(ECGSettings.DateFormat);

            foreach (PetWorklistItem item in worklistDataGrid.SelectedItems)
            {
                deletes.Add(new PetWorklist
                {
                    Id = item.Key,
                    Type = StudyEnum.WORKLIST,
                    ScheduleTime = DateTime.ParseExact(item.ScheduleTime, dateTimeFormat, null),
                    PetId = item.ID
                });
            }
            if (deletes.Count > 0)
            {
                Database.SecureSQLite3Interface db = Database.SecureSQLite3Interface.GetInstance();
                db.DeleteRecord(deletes);
            }
        }

        private tPACSSearchInfo GetPACSSearchInfo()
        {
            // The configured date range always goes into the query; search text is added only in
            // input mode (Tag 1), so the placeholder is never sent.
            tPACSSearchInfo searchInfo = new tPACSSearchInfo()
            {
                startDay = ECGSettings.PACSDateRangeStart,
                endDay   = ECGSettings.PACSDateRangeEnd
            };
            // The unboxing cast needs an int in Tag; ClearSearchBox sets 0 in the constructor and
            // ReadySearchBox sets 1.
            if ((int)searchBox.Tag == 1)
            {
                // Combo index 0, 1 or 2 fills id, name or accession number; any other index leaves
                // all three unset.
                switch (searchForCombobox.SelectedIndex)
                {
                    case 0:
                        searchInfo.id = searchBox.Text;
                        break;
                    case 1:
                        searchInfo.name = searchBox.Text;
                        break;
                    case 2:
                        searchInfo.accessNo = searchBox.Text;
                        break;
                }
            }
            return searchInfo;
        }

        private void PACSWorklistUpdate(tPACSSearchInfo searchInfo)
        {
            // Called from a background task, but the whole sequence runs on the UI thread; because
            // the lambda is async, Invoke returns at the first await and the calling task ends
            // before the query does.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(async () =>
            {
                // Show Progress window. 
                ProgressWindow searchingWnd = new ProgressWindow
                {
                    Title = Properties.Resources.SEARCHING,
                    Message = Properties.Resources.PLEASEWAIT
                };
                searchingWnd.Show();

                // Clear database
                ECGModule.DB.DeleteTable("PetWorklistTable");

                // QueryWorklist does its network work on the thread pool, so the UI thread stays
                // free while the progress window is shown.
                await QueryWorklist(searchInfo);

                searchingWnd.Close();

                // Reapplies the last search condition to the freshly loaded rows.
                UpdateWorklist(_lastQueryCondition);
                UpdateWorklistButtonStatus();
            }));
        }

        private void GDTWorklistUpdate()
        {
            // GDT counterpart of PACSWorklistUpdate: shows progress on the UI thread, awaits the
            // session fetch, warns when it reports false, then reloads without a condition.
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(async () =>
            {
                {
                    // Show Progress window. 
                    ProgressWindow searchingWnd = new ProgressWindow
                    {
                        Title = Properties.Resources.SEARCHING,
                        Message = Properties.Resources.PLEASEWAIT
                    };
                    searchingWnd.Show();

                    bool result = await ECGModule.GdtSessionFetchRecord();

                    searchingWnd.Close();

                    if(result == false)
                    {
                        // Reloading still happens after a failed fetch, showing whatever the table
                        // already holds.
                        ShowWarning(Properties.Resources.NETWORKERROR);
                    }
                    UpdateWorklist();
                    UpdateWorklistButtonStatus();
                }
            }));
        }

        private void examButton_Click(object sender, RoutedEventArgs e)
        {
            Database.SecureSQLite3Interface db = Database.SecureSQLite3Interface.GetInstance();
            (sender as UniversalButton).IsChecked = false;
            // Handles the selected row (the button needs exactly one): updates the stored pet with
            // the same ID or creates a new one, then raises ExamRequired.
            foreach (PetWorklistItem item in worklistDataGrid.SelectedItems)
            {
                string format = Utils.GetDateFormat(ECGSettings.DateFormat);
                Database.PetInfo petInfo = item.GetPetInfo(format);
                
                if (db.IsExistSameID(item.ID) == true)
                {
                    // Keeps the database key of the pet already stored under this ID, stamps today
                    // as its register date, and takes the remaining fields from the worklist row.
                    Database.PetInfo petInfoFromDB = ECGModule.DB.ReadPetInfo(item.ID);
                    petInfo.Key = petInfoFromDB.Key;
                    petInfo.RegisterDate = DateTime.Now.Date;
                    db.UpdateRecord(petInfo);
                }
                else
                {
                    // No pet with this ID exists yet, so the worklist data becomes a new pet
                    // record.
                    db.CreateRecord(petInfo, true);
                }
                ExamRequired?.Invoke(petInfo, item);
            }
        }

        private void worklistDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mirrors the grid selection into each item's IsChecked flag, so the flag follows the
            // selection for rows both added and removed.
            foreach (PetWorklistItem item in e.AddedItems)
            {
                item.IsChecked = true;
            }
            foreach (PetWorklistItem item in e.RemovedItems)
            {
                item.IsChecked = false;
            }
            UpdateWorklistButtonStatus();
        }

        private void UpdateWorklistButtonStatus()
        {
            // Editing a pet or starting an exam needs exactly one selected row; the update button
            // rules depend on the mode.
            var selectedCount = worklistDataGrid.SelectedItems.Count;
            patientButton.IsEnabled = (selectedCount == 1);
            examButton.IsEnabled = (selectedCount == 1);

            if (Properties.Settings.Default.fileServer == (int)FileformatType.PACS_SERVER)            // PACS Mode
            {
                // PACS can always refresh, and the search-field combo is only used when building a
                // PACS query.
                updateButton.IsEnabled = true;
                searchForCombobox.IsEnabled = true;
            }
            else if (Properties.Settings.Default.fileServer == (int)FileformatType.GDT_SERVER)       // GDT Physician or Hospital 
            {
                if (Properties.Settings.Default.gdtWorkType == 1)       // Physician
                {
                    updateButton.IsEnabled = true;
                    // GDT physician mode: the same button reads UPDATE with nothing selected and
                    // DELETE otherwise, matching the branches in updateButton_Click.
                    updateButton.Content = selectedCount == 0 ? Properties.Resources.UPDATE : Properties.Resources.DELETE;
                }
                else                                                    // Hospital. 
                {
                    // GDT hospital mode only deletes, so a selection is required.
                    updateButton.IsEnabled = (selectedCount > 0);
                    updateButton.Content = Properties.Resources.DELETE;
                }
                searchForCombobox.IsEnabled = false;
            }
            else
            {
                updateButton.IsEnabled = (selectedCount > 0);
                searchForCombobox.IsEnabled = false;
            }
        }

        private void searchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The first focus while the placeholder is shown empties the box and switches to input
            // mode; a null Tag counts as placeholder mode.
            if (searchBox.Tag == null || (int)searchBox.Tag == 0)   // Default Mode. 
            {
                ReadySearchBox();
            }
        }

        private void searchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape restores the placeholder and reloads the unfiltered list.
            if (e.Key == Key.Escape)
            {
                ClearSearchBox();
                UpdateWorklist();
                return;
            }

            // A key pressed while the placeholder is shown first empties the box, so the typed
            // character is not appended to the placeholder text.
            if ((int)searchBox.Tag == 0)       // Initial mode
            {
                ReadySearchBox();
            }
        }

        private void ClearSearchBox()
        {
            // Tag is set before Text so the TextChanged raised by the new text sees placeholder
            // mode and builds no filter from the placeholder; the text ends with today's date as
            // eight digits followed by ")".
            searchBox.Tag       = 0;
            searchBox.Text      = Properties.Resources.SEARCHTEXT + DateTime.Now.ToString(" yyyyMMdd)");
            Keyboard.ClearFocus();
        }

        private void ReadySearchBox()
        {
            // Tag is set to 1 before clearing Text, so the TextChanged that follows sees input
            // mode with empty text, gives a null condition and reloads the full list.
            searchBox.Tag       = 1;
            searchBox.Text      = null;
            searchBox.Focus();
        }

        private void searchForCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded short-circuits the test before the cast, so a selection change raised
            // during InitializeComponent, before ClearSearchBox has set Tag, never unboxes a null;
            // in placeholder mode the placeholder is refreshed.
            if (this.IsLoaded == true && (int)searchBox.Tag == 0)   // Default mode 
            {
                ClearSearchBox();
            }
        }

        private void searchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string condition = null;
            // Placeholder mode or empty text leaves condition null, meaning no filter.
            if (searchBox.Text.Length > 0 && (int)searchBox.Tag != 0)
            {
                // Single quotes are doubled so the text stays inside the SQL string literal;
                // O'Neil, for example, gives Name LIKE '%O''Neil%'.
                string text = searchBox.Text.Replace("'", "''");
                condition = "(" +
                                "PetId LIKE '%" + text + "%' " +
                            "OR Name LIKE '%" + text + "%' " +
                            "OR Client LIKE '%" + text + "%' " +
                            "OR AccessNum LIKE '%" + text + "%' ";
                // Matches the text as a substring of pet ID, name, client or access number; the
                // date helper may add a clause based on the raw text, and any exception it throws
                // is dropped so the four text matches still apply.
                try
                {
                    condition += Database.Util.GetDateSearchConditionStatement(searchBox.Text);
                }
                catch
                {
                }
                // Closes the parenthesis opened before the PetId match, so the date helper's
                // output ends up inside it.
                condition += ")";
            }
            UpdateWorklist(condition);
        }

        private void searchBoxDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entering input mode clears the text, which triggers an unfiltered reload through
            // TextChanged.
            ReadySearchBox();
        }

        private void UpdateWorklist(string condition = null)
        {
            var db = Database.SecureSQLite3Interface.GetInstance();
            // Counts the whole table rather than the filtered rows; the count limits the paging
            // loop and sets the row header width, e.g. if DigitFrom gives 4 for 1234 rows the
            // width is 4 * 14 + 25 = 81.
            _worklistCount = db.ReadRecordCountFrom("PetWorklistTable");
            worklistDataGrid.RowHeaderWidth = (double)(Utils.DigitFrom(_worklistCount) * 14 + 25);
            // Binds the shared collection; WorklistCollectionJob later changes its contents in
            // place.
            worklistDataGrid.ItemsSource = _worklistCollection;
            _lastQueryCondition = condition;

            // The task only hands the job back to the dispatcher, so the collection is filled on
            // the UI thread after the current handler returns.
            Task.Run(() => WorklistCollectionJob(db, condition));
        }

        private void WorklistCollectionJob(SecureSQLite3Interface db, string condition)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Clears the list and refills it page by page at offsets 0, 76, 152 and so on
                // while the offset is below the total row count; with a filter, later pages may
                // come back empty, but no matching row is missed since matches never exceed the
                // total.
                _worklistCollection.Clear();

                string dateFormat     = Utils.GetDateFormat(ECGSettings.DateFormat);
                string dateTimeFormat = Utils.GetDateTimeFormat(ECGSettings.DateFormat);

                // With a count of zero no query runs, the collection stays empty and noResult is
                // shown.
                for (int i = 0; i < _worklistCount; i+=_worklistGridPageSize)
                {
                    DataSet dataSet = db.ReadPetWorklistRecord(condition, i, _worklistGridPageSize);
                    // A page whose result has no tables adds no rows.
                    if (dataSet.Tables.Count > 0)
                    {
                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            int          key              = row.Field<int>("Id");
                            DateTime     scheduleDateTime = row.Field<DateTime>("ScheduleTime");
                            // This display string is what DeleteSelectedWorklist later parses back
                            // to rebuild the schedule time.
                            string       scheduleTime     = scheduleDateTime.ToString(dateTimeFormat);

                            // Text columns are trimmed, and the null-conditional keeps a NULL
                            // column as null rather than calling Trim on it.
                            string       accessNumber     = row.Field<string>("AccessNum")?.Trim();
                            string       studyUid         = row.Field<string>("StudyUId")?.Trim(); 
                            string       studyDescription = row.Field<string>("StudyDescription")?.Trim();
                            string       physician        = row.Field<string>("Physician")?.Trim();

                            string       petId      = row.Field<string>("PetId")?.Trim();
                            string       name       = row.Field<string>("Name")?.Trim();
                            string       client     = row.Field<string>("Client")?.Trim();
                            // Birthday, Age and the numeric columns below are read as non-nullable
                            // types, so these columns must hold values in every row.
                            string       birthDate  = row.Field<DateTime>("Birthday").ToString(dateFormat);
                            int          age        = row.Field<int>("Age");
                            int          gender     = row.Field<int>("Gender");
                            // Species and gender are stored as integers and cast to their enums;
                            // the species label shown in the grid comes from the enum.
                            SpeciesEnum  species    = (SpeciesEnum)row.Field<int>("Species");
                            string       speciesStr = Utils.SpeciesLabelFrom(species);
                            int          race       = row.Field<int>("Race");
                            double       weight     = row.Field<double>("Weight");
                            double       height     = row.Field<double>("Height");
                            AgeEnum      ageUnit    = (AgeEnum)row.Field<int>("AgeUnit");
                            int          smoke      = row.Field<int>("Smoke");
                            // Any positive pacemaker value counts as true.
                            bool         pacemaker  = row.Field<int>("Pacemaker")>0;

                            string       dept = row.Field<string>("Department")?.Trim();
                            string       room = row.Field<string>("RoomNum")?.Trim();

                            _worklistCollection.Add(new PetWorklistItem
                            {
                                IsChecked         = false,
                                ID                = petId,
                                Name              = name,
                                Client            = client,
                                BirthDate         = birthDate,
                                SpeciesStr        = speciesStr,
                                Species           = species,
                                ScheduleTime      = scheduleTime,
                                Key               = key,
                                AccessNumber      = accessNumber,
                                StudyUid          = studyUid,
                                StudyDescription  = studyDescription,
                                Physician         = physician,
                                Age               = age,
                                Weight            = weight,
                                Height            = height,
                                Gender            = (GenderEnum)gender,
                                AgeUnit           = ageUnit,
                                Pacemaker         = pacemaker,
                                Department        = dept,
                                RoomNum           = room
                            });
                        }
                    }
                }

                // The no-result notice is shown only when the refill added nothing.
                noResult.Visibility = (_worklistCollection.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
            }));
        }

        private async Task QueryWorklist(tPACSSearchInfo searches)
        {
            // Runs on the thread pool: the settings are checked first, and a failed check has
            // already shown its warning and ends the query silently; then the server is probed
            // with a timeout of 3000 before the native query runs.
            await Task.Run(() =>
            {
                // Check PACS server settings. 
                string ownTitle, aeTitle, ip, port;
                if (CheckWorklistNetworkSettings(out ownTitle, out aeTitle, out ip, out port) == true)
                {
                    // Check PACS server connection. 
                    int errorCode = 0;
                    if (CheckPACSServerConnection() == false)
                    {
                        // Code 1 marks an unreachable server; together with code 2 from the native
                        // query it is reported as a network error, and any other nonzero code as a
                        // general worklist failure.
                        errorCode = 1;
                    }
                    else
                    {
                        tPACSServerInfo serverInfo = new tPACSServerInfo
                        {
                            ownAE   = ownTitle,
                            peerAE  = aeTitle,
                            peerIP  = ip,
                            peerPort= int.Parse(port)
                        };

                        // The modality setting is sent uppercased.
                        searches.modality   = Properties.Settings.Default.pacsModalityECG.ToUpper();
                        // The delegate is kept in a static field so the garbage collector cannot
                        // reclaim it while native code still holds its function pointer.
                        _worklistcallback   = new WorklistCallback(PACSWorklistCallbackFunc);
                        // The native call returns the error code, with 0 for success; each
                        // worklist item it finds is handed to PACSWorklistCallbackFunc, which
                        // writes it to the database.
                        errorCode           = QueryPACSWorklist(Process.GetCurrentProcess().ProcessName, ref serverInfo, ref searches, _worklistcallback);
                    }   
                    
                    if (errorCode != 0) 
                    {
                        string err = Properties.Resources.FAILWORKLIST;
                        if (errorCode == 1 || errorCode == 2)
                        {
                            err = Properties.Resources.NETWORKERROR;
                        }
                        // The error dialog is shown on the UI thread, on top of other windows and
                        // with a 7000 ms timeout.
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                        {
                            MessageWindow window = new MessageWindow
                            {
                                Topmost = true,
                                TimeOutMs = 7000,
                                Title = Properties.Resources.WORKLIST,
                                Image = MessageBoxImage.Error,
                                Button = MessageWindowButton.OK,
                                Message = err,
                            };
                            window.ShowDialog();
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// Reference to the callback currently passed to the native query.
        /// </summary>
        private static WorklistCallback _worklistcallback = null;

        /// <summary>
        /// Cdecl entry point in PACS.dll; the two structs are passed by reference and the delegate
        /// is marshalled as a function pointer.
        /// </summary>
        [DllImport(@"PACS.dll", EntryPoint = "QueryPACSWorklist", CallingConvention = CallingConvention.Cdecl)]
        public static extern int QueryPACSWorklist(string rcsid, ref tPACSServerInfo serverInfo, ref tPACSSearchInfo searches, WorklistCallback callback);
        /// <summary>
        /// Signature the native query calls once for each worklist item it returns.
        /// </summary>
        public delegate void WorklistCallback(ref tPACSWorklist item);

        public static void PACSWorklistCallbackFunc(ref tPACSWorklist item)
        {
            // Insert 
            DateTime birthDate;
            int      age       = 0;
            // Age is given in whole 365-day years: a birth date 800 days before today gives 800 /
            // 365 = 2; if the date does not parse, age stays 0 and Birthday keeps the default
            // DateTime.
            if (DateTime.TryParseExact(item.birth, "yyyyMMdd", null, DateTimeStyles.None, out birthDate))
            {
                TimeSpan called    = DateTime.Now.Date - birthDate;
                age                = called.Days / 365;
            }

            PetWorklist worklist = new PetWorklist
            {
                Type         = StudyEnum.WORKLIST,
                ScheduleTime = DateTime.ParseExact(item.date, "yyyyMMdd", null),
                StudyUId     = item.studyUid,
                AccessNum    = item.accessNo,
                Physician    = item.physician,
                StudyDescription = item.description,
                PetId= item.id,
                Name         = Utils.GetNameFrom(item.name, NameEnum.GIVEN),      // GIVEN name
                Client       = Utils.GetNameFrom(item.name, NameEnum.FAMILY),     // FAMILY name   
                Birthday     = birthDate,
                Age          = age,
                AgeUnit      = AgeEnum.YEAR,
                Gender       = Utils.GenderEnumFrom(item.gender),
                Weight       = 0.0,
                Height       = 0.0
            };
            DateTime timeOfDay;
            // The time is optional: "093015" adds 9:30:15 to the scheduled date, up to six
            // fractional digits are accepted, and an unparseable time leaves the schedule at
            // midnight.
            if (DateTime.TryParseExact(item.time, new[] { "HHmmss", "HHmmss.FFFFFF" }, null, DateTimeStyles.None, out timeOfDay))
            {
                worklist.ScheduleTime += timeOfDay.TimeOfDay;
            }

            Database.SecureSQLite3Interface db = Database.SecureSQLite3Interface.GetInstance();
            // Each item becomes its own database record while the query runs, which is why
            // PACSWorklistUpdate empties the table beforehand.
            db.CreateRecord(worklist);
        }

        private bool CheckPACSServerConnection()
        {
            string ip = ECGSettings.PACSWorklistIP;
            // The port setting must parse as an integer here, otherwise int.Parse throws.
            int port = int.Parse(ECGSettings.PACSWorklistPort);
            return Utils.CheckServerConnection(ip, port, 3000);
        }

        private bool CheckWorklistNetworkSettings(out string ownTitle, out string aeTitle, out string ip, out string port)
        {
            // Copies the four PACS worklist settings into the out values and returns whether they
            // pass CheckNetworkSettings.
            ownTitle    = ECGSettings.PACSDeviceAETitle;
            aeTitle     = ECGSettings.PACSWorklistAETitle;
            ip          = ECGSettings.PACSWorklistIP;
            port        = ECGSettings.PACSWorklistPort;
            return CheckNetworkSettings(ownTitle, aeTitle, ip, port);
        }

        private bool CheckNetworkSettings(string ownTitle, string aeTitle, string ip, string port)
        {
            // Checks device AE title, server AE title, IP and port in that order; the first empty
            // one shows its warning and returns false, and each switch matches only the empty
            // string.
            switch (ownTitle)
            {
                case "":
                    ShowWarning(Properties.Resources.CHECKDEVICE);
                    return false;
            }

            switch (aeTitle)
            {
                case "":
                    ShowWarning(Properties.Resources.CHECKSERVERAE);
                    return false;
            }

            switch (ip)
            {
                case "":
                    ShowWarning(Properties.Resources.CHECKIP);
                    return false;
            }

            switch (port)
            {
                case "":
                    ShowWarning(Properties.Resources.CHECKPORT);
                    return false;
            }

            // A port of "0" is rejected with the same warning as an empty port.
            if (int.Parse(port) == 0)
            {
                ShowWarning(Properties.Resources.CHECKPORT);
                return false;
            }
            return true;
        }

        private void ShowWarning(string message)
        {
            // Lets background code warn the user: Invoke blocks the calling thread until the
            // dialog is closed, and on the UI thread the dialog simply runs inline.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                MessageWindow window = new MessageWindow
                {
                    Title = Properties.Resources.WARNING,
                    Message = message,
                    Image = MessageBoxImage.Exclamation,
                    Button = MessageWindowButton.OK
                };
                window.ShowDialog();
            }));
        }

        private void UpdateGdtWorklist()
        {
            // Handler for session Updated events; the reload is sent through the dispatcher so the
            // event can come from any thread, and it passes no condition, so an active search
            // filter is not reapplied.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action( () =>
            {
                UpdateWorklist();
            }));
        }

        /// <summary>
        /// SetEnable is raised with false in worklistPage_Loaded; PrintMenuSelected does nothing on
        /// this page.
        /// </summary>
        public event IPrintMenu.Enabler SetEnable;
        public void PrintMenuSelected()
        {
        }
    }
}
