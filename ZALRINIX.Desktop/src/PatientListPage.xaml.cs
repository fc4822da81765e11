/*
 * Shows a searchable patient list and, for a single selected patient, that patient's studies, then
 * hands user actions on to listeners through events. Every reload reads the row count from
 * PatientTable and refills one shared, grid-bound patient collection on the UI thread. Typed
 * search text is turned into a SQL WHERE clause for that same reload. Selecting rows marks the
 * items as checked, switches buttons on or off and reloads the study grid. The study selection
 * sets the review button's label and, through SetEnable, the print menu. Review, exam, print and
 * the F11 export all work on the currently selected patient rows and study rows. A successful
 * export can delete the record file and its database row.
 */
using Database;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Print;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommonLibs;
using System.Threading.Tasks;
using System.Security.Permissions;
using Microsoft.Win32;
using ECG;

namespace ZALRINIX.Desktop
{
    public partial class PatientListPage : Page, IPrintMenu
    {
        #region define
        /// <summary>
        /// Set from the grid's height in patientDataGrid_SizeChanged.
        /// </summary>
        private int _patientGridPageSize = 60;
        /// <summary>
        /// Refreshed on every reload; it sizes the row header and is also the row limit passed to
        /// the patient read.
        /// </summary>
        private int _patientCount;
        public delegate void ExamRequestHandler(PatientInfo info, WorklistItem order);
        /// <summary>
        /// Raised once for each selected patient by examPatient_Click, with a null worklist order.
        /// </summary>
        public event ExamRequestHandler? ExamRequired;
        public delegate void ReviewRequestHandler(PatientInfo info, StudyCollection collection, List<StudyListItem> fileList);
        /// <summary>
        /// Raised for each selected patient with the current study collection and the selected
        /// study rows.
        /// </summary>
        public event ReviewRequestHandler? ReviewRequired;

        /// <summary>
        /// Selects how AddResource turns its string into a resource: a Color, a Brush, or an image
        /// from the white or black asset folder.
        /// </summary>
        private enum ResourceEnum
        {
            Color, ColorBrush, PngImageWhite, PngImageBlack
        }
        #endregion

        #region variable
        /// <summary>
        /// One instance stays bound as ItemsSource; reloads clear and refill it in place rather
        /// than replacing it.
        /// </summary>
        private PatientCollection _patientCollection = new PatientCollection();
        /// <summary>
        /// Stays null until exactly one patient is selected; passed along with review requests.
        /// </summary>
        private StudyCollection? _studyCollection;
        #endregion

        #region constructor
        /// <summary>
        /// ClearSearchBox must run after InitializeComponent because it writes to searchBox and
        /// deleteButton.
        /// </summary>
        public PatientListPage()
        {
            InitializeComponent();
            InitializeTheme();
            ClearSearchBox();
        }
        #endregion

        #region UI events
        /// <summary>
        /// Sends SetEnable(false) so the print menu starts disabled before any study is selected.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetEnable?.Invoke(false);
            deleteButton.Visibility = Visibility.Hidden;

            UpdatePatientList();
            UpdatePatientButtonStatus();
            UpdateStudyButtonStatus();
        }
        /// <summary>
        /// Both branches register the same resource keys, so the XAML resolves in either mode.
        /// </summary>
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
        /// Light palette: the same 14 color keys as SetDarkTheme, plus images from the White
        /// folder.
        /// </summary>
        private void SetWhiteTheme()
        {
            this.AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#d9e1e7");
            this.AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
            this.AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#f0f4f6");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#d9e1e7");
            this.AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#80a8d0");
            this.AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#f5f8fa");
            this.AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            this.AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            this.AddBackgroundImages(ResourceEnum.PngImageWhite);
        }
        /// <summary>
        /// Dark palette: same keys as SetWhiteTheme with darker values, plus images from the Black
        /// folder.
        /// </summary>
        private void SetDarkTheme()
        {
            this.AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");
            this.AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#585e6e");
            this.AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#b1b8cc");
            this.AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#d6dbe9");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#585e6e");
            this.AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#383e4b");
            this.AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#abbdf2");
            this.AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#585e6e");
            this.AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#494f5e");
            this.AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush", "#cbd2e6");
            this.AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            this.AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            this.AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            this.AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Resources.Add is called with a fixed key, so each theme method is meant to run once per
        /// page. The image cases turn a file name into a pack URI under Assets/White or
        /// Assets/Black; for example, "check-28-x-28.png" with PngImageBlack loads
        /// Assets/Black/check-28-x-28.png.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    this.Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString($"pack://application:,,,/Assets/White/{content}"));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString($"pack://application:,,,/Assets/Black/{content}"));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Registers 14 image keys from the chosen folder. SidePanelOpen uses the close-button
        /// image and SidePanelClose uses the open-button image.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            this.AddResource(blackOrWhite, "TitleBarBkBrush", "title-bar-1836-x-56.png");
            this.AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            this.AddResource(blackOrWhite, "ItemCheckButton", "item-check-28-x-28.png");
            this.AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            this.AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            this.AddResource(blackOrWhite, "SidePanelOpen", "close-button-default.png");
            this.AddResource(blackOrWhite, "SidePanelOverInUncheck", "close-button-over.png");
            this.AddResource(blackOrWhite, "SidePanelClose", "open-button-default.png");
            this.AddResource(blackOrWhite, "SidePanelOverInCheck", "open-button-over.png");
            this.AddResource(blackOrWhite, "SplitterArrow", "arrow-button.png");
            this.AddResource(blackOrWhite, "ButtonEU", "button-296-x-48-default.png");
            this.AddResource(blackOrWhite, "ButtonEC", "button-296-x-48-select.png");
            this.AddResource(blackOrWhite, "ButtonO", "button-296-x-48-over.png");
            this.AddResource(blackOrWhite, "ButtonD", "button-296-x-48-disable.png");
        }

        /// <summary>
        /// A null condition means no filter. The row header width is Utils.DigitFrom(count) × 14 +
        /// 25, so a value of 3 gives 67. The task only dispatches the read back to the UI thread.
        /// </summary>
        private void UpdatePatientList(string? condition = null)
        {
            _patientCount = ECGModule.DB.ReadRecordCountFrom("PatientTable");
            patientDataGrid.RowHeaderWidth = Utils.DigitFrom(_patientCount) * 14 + 25;
            patientDataGrid.ItemsSource = _patientCollection;
            Task.Run(() =>
            {
                this.PatientCollectionJob(condition);
            });
        }

        /// <summary>
        /// The read has to happen through the dispatcher because the collection is bound to the
        /// grid and noResult is a UI element. It reads from offset 0 up to _patientCount rows, and
        /// noResult appears only when nothing matched.
        /// </summary>
        private void PatientCollectionJob(string? condition)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                _patientCollection.Clear();
                ECGModule.DB.ReadPatientCollection(condition, 0, _patientCount, ECGSettings.DateFormat!, _patientCollection);
                noResult.Visibility = _patientCollection.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            }));
        }

        private void patientDataGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Counts how many 26-pixel rows fit in the new height and doubles that; a height of
            // 520 gives 20 rows and a value of 40.
            _patientGridPageSize = ((int)(e.NewSize.Height / 26.0)) * 2;
        }

        private void patientGridCheckAllBox_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Grid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // The header shows a 1-based row number, so the first row reads "1". LoadingRow also
            // fires when a virtualized row container is reused, which keeps the numbers right
            // while scrolling.
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
        }

        /// <summary>
        /// Copies the selection into IsChecked so the check images follow it, then refreshes the
        /// buttons and the study grid on every change.
        /// </summary>
        private void patientDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (PatientListItem item in e.AddedItems)
            {
                item.IsChecked = true;
            }
            foreach (PatientListItem item in e.RemovedItems)
            {
                item.IsChecked = false;
            }
            UpdatePatientButtonStatus();
            UpdateStudyList();
        }

        private void UpdatePatientButtonStatus()
        {
            int count = patientDataGrid.SelectedItems.Count;
            // Edit and exam need exactly one patient; delete needs at least one.
            editPatient.IsEnabled = (count == 1);
            examPatient.IsEnabled = (count == 1);
            delPatient.IsEnabled = (count > 0);
        }


        private void addPatient_Click(object sender, RoutedEventArgs e)
        {
            // Resets the toggle so the button does not stay pressed after the dialog closes.
            addPatient.IsChecked = false;
            PatientWindow window = new PatientWindow()
            {
                Patient = new PatientInfo()
            };
            window.ShowDialog();
            if (window.Result == MessageBoxResult.OK)
            {
                // Clears any filter before reloading, so a new patient that does not match the old
                // search still shows up.
                ClearSearchBox();
                UpdatePatientList();
            }
        }
        private void editPatient_Click(object sender, RoutedEventArgs e)
        {
            editPatient.IsChecked = false;
            // Selection is restored afterwards by row position, not by patient key.
            int index = patientDataGrid.SelectedIndex;

            foreach (PatientListItem item in patientDataGrid.SelectedItems)
            {
                PatientInfo? info = ECGModule.DB.ReadPatientInfo(item.Key);

                PatientWindow window = new PatientWindow()
                {
                    Patient = info
                };
                window.ShowDialog();
                if (window.Result == MessageBoxResult.OK)
                {
                    if (window.IsModifiedMandatory || window.IsModifiedComplementary)
                    {
                        // Copies the edited patient data into the record files only when mandatory
                        // or complementary fields changed.
                        FileUtils.UpdateFilePatientInfo(window.Patient, Properties.Resources.APPLYALL);
                    }
                }
            }
            UpdatePatientList();
            patientDataGrid.SelectedIndex = index;
        }

        private void examPatient_Click(object sender, RoutedEventArgs e)
        {
            foreach (PatientListItem item in patientDataGrid.SelectedItems)
            {
                PatientInfo? info = ECGModule.DB.ReadPatientInfo(item.Key);

                // The button is enabled only for a single selection, so this normally raises the
                // event once.
                ExamRequired?.Invoke(info, null);
            }
        }

        private void delPatient_Click(object sender, RoutedEventArgs e)
        {
            delPatient.IsChecked = false;
            MessageWindow window = new MessageWindow()
            {
                Title = Properties.Resources.CONFIRM,
                Message = Properties.Resources.DELETEPATIENT,
                Image = MessageBoxImage.Warning,
                Button = MessageWindowButton.YesNo
            };
            window.ShowDialog();
            if (window.Result == MessageBoxResult.Yes)
            {
                // Only the key is filled in, which is enough for DeleteRecord to find the rows.
                // Each record folder is deleted before the database rows.
                List<PatientInfo> deleteList = new List<PatientInfo>();
                foreach (PatientListItem item in patientDataGrid.SelectedItems)
                {
                    deleteList.Add(new PatientInfo() { Key = item.Key });
                    DeleteRecordFile(item.Key);
                }
                ECGModule.DB.DeleteRecord(deleteList);
                UpdatePatientList();
            }
        }

        /// <summary>
        /// Deletes the folder ApplicationData\FENMETRA\ZALRINIX\RECORD\&lt;key&gt; recursively. Any
        /// failure, such as a missing folder, is ignored, and the log line is written only on
        /// success.
        /// </summary>
        private void DeleteRecordFile(int key)
        {
            string path = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\FENMETRA\\ZALRINIX\\RECORD\\" + key.ToString();
            try
            {
                DirectoryInfo info = new DirectoryInfo(path);
                info.Delete(true);
                Log.Write("Deleted patient's record - " + path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Studies load only for a single selected patient; with zero or several selected, the
        /// study grid is emptied. The row header uses the same width formula as the patient grid.
        /// </summary>
        private void UpdateStudyList()
        {
            if (patientDataGrid.SelectedItems.Count == 1)
            {
                _studyCollection = ECGModule.DB.ReadStudyCollection(this.GetSelectedPatientKey(), ECGSettings.DateFormat!);
                studyGrid.ItemsSource = _studyCollection;
                studyGrid.RowHeaderWidth = Utils.DigitFrom(_studyCollection.Count) * 14 + 25;
            }
            else
            {
                studyGrid.ItemsSource = null;
            }
        }
        /// <summary>
        /// Expects a selected item; UpdateStudyList calls this only when exactly one is selected.
        /// </summary>
        private int GetSelectedPatientKey()
        {
            PatientListItem? item = patientDataGrid.SelectedItem as PatientListItem;
            return item!.Key;
        }

        /// <summary>
        /// Same IsChecked mirroring as the patient grid, followed by a button refresh.
        /// </summary>
        private void studyGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (StudyListItem item in e.AddedItems)
            {
                item.IsChecked = true;
            }
            foreach (StudyListItem item in e.RemovedItems)
            {
                item.IsChecked = false;
            }
            UpdateStudyButtonStatus();
        }

        /// <summary>
        /// One study gives Review. Two give Compare only if both have Period _RecordPeriodInit,
        /// otherwise Review. Zero or three or more disable the button with the combined label, and
        /// reviewGuide appears above two. A null SelectedItems falls to the default case. SetEnable
        /// repeats the button state for the print menu.
        /// </summary>
        private void UpdateStudyButtonStatus()
        {
            switch (studyGrid.SelectedItems?.Count)
            {
                case 1:
                    RCButton.IsEnabled = true;
                    RCButton.Content = Properties.Resources.REVIEW;
                    break;
                case 2:
                    RCButton.IsEnabled = true;
                    StudyListItem? item1 = studyGrid.SelectedItems[0] as StudyListItem;
                    StudyListItem? item2 = studyGrid.SelectedItems[1] as StudyListItem;
                    if (item1!.Period == RecordPeriodEnum._RecordPeriodInit && item2!.Period == RecordPeriodEnum._RecordPeriodInit)
                    {
                        RCButton.Content = Properties.Resources.COMPARE;
                    }
                    else
                    {
                        RCButton.Content = Properties.Resources.REVIEW;
                    }
                    break;
                default:
                    RCButton.IsEnabled = false;
                    RCButton.Content = Properties.Resources.REVIEWCOMPARE;
                    break;
            }
            reviewGuide.Visibility = (studyGrid.SelectedItems?.Count > 2) ? Visibility.Visible : Visibility.Collapsed;
            SetEnable?.Invoke(RCButton.IsEnabled);
        }

        private void searchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Tag holds the box state: 0, or null, means the placeholder prompt is showing, and 1
            // means the user is typing. Focus clears the prompt.
            if (searchBox.Tag == null || (int)searchBox.Tag == 0)
            {
                ReadySearchBox();
            }
        }
        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Empties the text, which fires TextChanged with no text and reloads the full list.
            this.ReadySearchBox();
        }

        private void searchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape brings back the prompt and reloads without a filter; any other key while the
            // prompt shows readies the box for typing.
            if (e.Key == Key.Escape)
            {
                this.ClearSearchBox();
                this.UpdatePatientList();
            }
            else if ((int)searchBox.Tag == 0)
            {
                this.ReadySearchBox();
            }
        }
        private void ClearSearchBox()
        {
            // Tag is set to 0 before Text changes, so the TextChanged fired by writing the prompt
            // builds no search condition.
            searchBox.Tag = 0;
            // The prompt is SEARCHTEXT followed by a space, the current date as yyyyMMdd and a
            // closing parenthesis.
            searchBox.Text = Properties.Resources.SEARCHTEXT + DateTime.Now.ToString(" yyyyMMdd)");
            deleteButton.Visibility = Visibility.Hidden;
            Keyboard.ClearFocus();
        }
        private void ReadySearchBox()
        {
            // Tag is set to 1 first; the empty text that follows makes TextChanged reload the full
            // list.
            searchBox.Tag = 1;
            searchBox.Text = null;
            deleteButton.Visibility = Visibility.Visible;
            searchBox.Focus();
        }

        /// <summary>
        /// Runs on every text change. Only typed text (Tag not 0) builds a condition: a substring
        /// LIKE on PatientId, FirstName, LastName and AccessNum. Single quotes are doubled, so
        /// O'Neil becomes O''Neil inside the literal.
        /// </summary>
        private void searchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string? condition = null;
            if (searchBox.Text.Length > 0)
            {
                if ((int)searchBox.Tag != 0)
                {
                    string keyword = searchBox.Text.Replace("'", "''");
                    condition = "WHERE PatientId LIKE '%" + keyword + "%'" +
                                " OR FirstName LIKE '%" + keyword + "%'" +
                                " OR LastName LIKE '%" + keyword + "%'" +
                                " OR AccessNum LIKE '%" + keyword + "%' ";

                    try
                    {
                        // A date condition from Util is appended to the clause; if that call
                        // throws, the four LIKE terms are used alone.
                        condition += Util.GetDateSearchConditionStatement(searchBox.Text);
                    }
                    catch
                    {

                    }
                }
            }
            UpdatePatientList(condition);
        }

        /// <summary>
        /// Studies are shown only for a single selected patient, so in practice this raises
        /// ReviewRequired once, with every selected study row.
        /// </summary>
        private void RCButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (PatientListItem patient in this.patientDataGrid.SelectedItems)
            {
                List<StudyListItem> fileList = new List<StudyListItem>();
                foreach (StudyListItem item in studyGrid.SelectedItems)
                {
                    fileList.Add(item);
                }

                PatientInfo? info = ECGModule.DB.ReadPatientInfo(patient.Key);
                this.ReviewRequired?.Invoke(info, this._studyCollection, fileList);
            }
        }

        /// <summary>
        /// Raised with whether a study selection can be reviewed; Page_Loaded sends false.
        /// </summary>
        public event IPrintMenu.Enabler? SetEnable;

        /// <summary>
        /// Prints the selected study rows through a new PrintService built with false, once for
        /// each selected patient.
        /// </summary>
        public void PrintMenuSelected()
        {
            foreach (PatientListItem patient in this.patientDataGrid.SelectedItems)
            {
                List<StudyListItem> fileList = new List<StudyListItem>();
                foreach (StudyListItem item in studyGrid.SelectedItems)
                {
                    fileList.Add(item);
                }

                PrintService printService = new PrintService(false);
                printService.Print(fileList);
            }            
        }

        #endregion

        #region sidePanel
        /// <summary>
        /// Final width copied to both panel columns when the animation ends: 336 when open and 0
        /// when closed.
        /// </summary>
        private double _sidePanelWidthTarget = 0.0;
        /// <summary>
        /// Sets the grid columns to the target width so the layout matches where the animated
        /// panels stop.
        /// </summary>
        private void CloseAnimation_Completed(object? sender, EventArgs e)
        {
            sidePanelColumn1.Width = new GridLength(_sidePanelWidthTarget);
            sidePanelColumn2.Width = new GridLength(_sidePanelWidthTarget);
        }

        /// <summary>
        /// Checked collapses the panel from 336 to 0; Unchecked expands it from 0 back to 336.
        /// </summary>
        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 0;
            this.sidePanel_Animation(336, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            this.sidePanel_Animation(0, _sidePanelWidthTarget);
        }

        /// <summary>
        /// One 0.3-second animation is shared by both panels. A new Completed handler is attached
        /// each time because a new animation object is created on every call.
        /// </summary>
        private void sidePanel_Animation(double from, double to)
        {
            DoubleAnimation animation = new DoubleAnimation();
            animation.Duration = new Duration(TimeSpan.FromSeconds(0.3));
            animation.From = from;
            animation.To = to;
            animation.Completed += new EventHandler(CloseAnimation_Completed);
            sidePanel1.BeginAnimation(DockPanel.WidthProperty, animation);
            sidePanel2.BeginAnimation(DockPanel.WidthProperty, animation);
        }
        #endregion

        #region CommandLineShorcut
        /// <summary>
        /// Runs only when the review button is enabled. Each selected patient's selected studies
        /// become a FileCollection, which is exported only if FileUtils.IsExportable accepts it.
        /// Export status comes back through OnExportStatus.
        /// </summary>
        public void ProcessF11Key()
        {
            if (RCButton.IsEnabled == false)
            {
                return;
            }

            List<StudyListItem> list = new List<StudyListItem>();
            foreach (PatientListItem patient in patientDataGrid.SelectedItems)
            {
                foreach (StudyListItem item in studyGrid.SelectedItems)
                {
                    list.Add(item);
                }
                FileCollection fileList = ConvertStudyToFileList(list, patient);
                if (FileUtils.IsExportable(fileList, false))
                {
                    FileExporter exporter = new FileExporter();
                    exporter.FileList = fileList;
                    exporter.RetryQueueControl = retryQueue;
                    exporter.SendStatusHandler += new FileExporter.StudySendStatus(OnExportStatus);
                    exporter.Start(StudySendTriggerEnum._StudyNoteAfterExport, false);
                }
            }
        }
        /// <summary>
        /// Prints under the same enabled check as F11.
        /// </summary>
        public void ProcessF12Key()
        {
            if (RCButton.IsEnabled == false)
            {
                return;
            }

            this.PrintMenuSelected();
        }

        /// <summary>
        /// Creates one file entry per study and repeats the patient's identity fields on each one
        /// next to that study's times, file name and period.
        /// </summary>
        private FileCollection ConvertStudyToFileList(List<StudyListItem> list, PatientListItem patient)
        {
            FileCollection collection = new FileCollection();
            foreach (StudyListItem item in list)
            {
                FileListItem newItem = new FileListItem()
                {
                    Key = patient.Key,
                    ID = patient.ID,
                    LastName = patient.LastName,
                    FirstName = patient.FirstName,
                    BirthDate = patient.BirthDate,
                    Sex = patient.Sex,
                    RecordTime = item.RecordTime,
                    CreationTime = item.CreationTime,
                    FileName = item.FileName,
                    Period = item.Period
                };
                collection.Add(newItem);
            }

            return collection;
        }

        /// <summary>
        /// Status can arrive off the UI thread, so all work is dispatched. Any status other than
        /// _StudyStatusInit shows a topmost, non-modal error, using CHECKEXPORT when the item is
        /// null. _StudyStatusInit leads to removing the record and refreshing the study grid.
        /// </summary>
        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (StudyStatusEnum._StudyStatusInit != status)
                {
                    MessageWindow messageWindow = new MessageWindow()
                    {
                        Topmost = true,
                        Title = Properties.Resources.NETWORKERROR,
                        Image = MessageBoxImage.Asterisk,
                        Button = MessageWindowButton.OK,
                        Message = Properties.Resources.EXPORTFAIL
                    };
                    if (null == item)
                    {
                        messageWindow.Message = Properties.Resources.CHECKEXPORT;
                    }

                    messageWindow.Show();
                }
                else
                {
                    this.DeleteCurrentRecord(item);
                    this.UpdateStudyList();
                }
            }));
        }

        /// <summary>
        /// Acts only when FileDeleteAfterExportServer is on and FileExport equals Export_Server.
        /// The file delete ignores failures, and the row is then deleted through
        /// SecureSQLite3Interface, with CreationTime used as the record time.
        /// </summary>
        private void DeleteCurrentRecord(FileListItem item)
        {
            if (ECGSettings.FileDeleteAfterExportServer && (ECGSettings.FileExport == (int)DataTransferType.Export_Server))
            {
                List<Database.Study> deleteList = new List<Database.Study>();
                deleteList.Add(new Database.Study()
                {
                    PatientKey = item.Key,
                    RecordTime = item.CreationTime,
                    RecordFile = item.FileName,
                    AccessNum = item.AccessNumber,
                });
                try
                {
                    FileInfo info = new FileInfo(item.FileName);
                    info.Delete();
                }
                catch
                {
                }
                var dbInterface = SecureSQLite3Interface.GetInstance();
                dbInterface.DeleteRecord(deleteList);
            }
        }

        #endregion
    }
}
