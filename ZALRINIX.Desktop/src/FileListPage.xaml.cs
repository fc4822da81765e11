/*
 * Shows the stored ECG studies in a data grid and runs the actions a user takes on the selected
 * rows: editing patient data with reanalysis, preview, export, printing, deletion, and importing
 * new study files. UpdateFileList reads the record count, then queues FileCollectionJob, which
 * marshals back to the UI thread and refills the one _fileCollection bound to the grid from a
 * patient/study query. The search box text becomes an SQL condition for that query, and
 * searchBox.Tag tells whether the box holds a real keyword (1) or the placeholder (0). Grid
 * selection drives which buttons are enabled and whether the print menu is on, through SetEnable.
 * Theme colours and images are added to the page resources once, during construction.
 */
using ECG;
using ECG.Print;
using ECG.Patient;
using ECG.FileFormat;
using CommonLibs;
using Database;
using Microsoft.Win32;
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZALRINIX.Desktop.Properties;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// Interaction logic for FileListPage.xaml
    /// </summary>
    public partial class FileListPage : Page, IPrintMenu
    {
        /// <summary>
        /// Signature of PreviewHandler: the patient read from the study file, the list row it came
        /// from, a study id (this page always passes 0) and the run mode.
        /// </summary>
        public delegate void PreviewSelected(PatientInfo info, FileListItem item, int studyId, ECGPreviewPage.RunMode mode);
        /// <summary>
        /// Raised with whether export, and with it printing, is available: false when the page
        /// loads, then the export button's enabled state after each selection change.
        /// </summary>
        public event IPrintMenu.Enabler SetEnable;
        public event PreviewSelected PreviewHandler;

        private const int _fileGridPageSize = 76;

        /// <summary>
        /// The single collection bound to fileDataGrid; it is cleared and refilled in place, never
        /// replaced.
        /// </summary>
        private FileCollection _fileCollection = new FileCollection();
        /// <summary>
        /// Total StudyTable row count from the last UpdateFileList; it also serves as the row limit
        /// for the patient/study read.
        /// </summary>
        private int _fileCount = 0;
        /// <summary>
        /// Width the side panel column takes once the current open/close animation completes: 0
        /// when closed, 336 when open.
        /// </summary>
        private double _sidePanelWidthTarget;

        public FileListPage()
        {
            // InitializeComponent must run first, because ClearSearchBox uses searchBox and
            // deleteButton created from the XAML.
            InitializeComponent();
            InitializeTheme();

            ClearSearchBox();
        }

        private void Page_Loaded(Object sender, RoutedEventArgs e)
        {
            // The print menu starts disabled; UpdateFileButtonStatus below raises SetEnable again
            // from the real selection.
            SetEnable?.Invoke(false);
            deleteButton.Visibility = Visibility.Collapsed;

            UpdateFileList();
            UpdateFileButtonStatus();
        }

        /// <summary>
        /// Tells AddResource which kind of value to build from its string: a Color struct, a brush,
        /// or an image from the white or black asset folder.
        /// </summary>
        private enum ResourceEnum
        {
            Color = 0,
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        };

        /// <summary>
        /// Runs once, from the constructor, so the palette follows the dark-mode setting at the
        /// time the page is created.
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
        /// Adds the same 14 colour keys as SetDarkTheme, two of them as Color values for the header
        /// gradient and the rest as brushes, then the image set from the White folder.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
            AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#f0f4f6");
            AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#80a8d0");
            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#f5f8fa");
            AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        /// <summary>
        /// Dark counterpart of SetWhiteTheme, using the same keys so the XAML can look them up
        /// under either theme.
        /// </summary>
        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#d6dbe9");
            AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#585e6e");
            AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#383e4b");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#abbdf2");
            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "SplitterTxtBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");
            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private void AddResource(ResourceEnum resource, String name, String content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    // Color keys give a Color struct rather than a brush, for places such as
                    // gradient stops that need a colour.
                    Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/Black/" + content));
                    break;
            }
        }

        /// <summary>
        /// Registers every image key from the folder chosen by blackOrWhite; the file names are
        /// identical in both folders, so only the folder changes between themes.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            AddResource(blackOrWhite, "TitleBarBkBrush", "title-bar-1836-x-56.png");
            AddResource(blackOrWhite, "ItemCheckButton", "item-check-28-x-28.png");

            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "SidePanelOpen", "close-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInUncheck", "close-button-over.png");
            AddResource(blackOrWhite, "SidePanelClose", "open-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInCheck", "open-button-over.png");

            AddResource(blackOrWhite, "ButtonEU", "button-296-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-296-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-296-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-296-x-48-disable.png");
        }

        /// <summary>
        /// A null or 0 Tag means the box still shows the placeholder, so focusing it empties the
        /// box and shows the delete button.
        /// </summary>
        private void searchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if(searchBox.Tag == null || (int)searchBox.Tag == 0)
            {
                ReadySearchBox();
            }
        }

        /// <summary>
        /// Escape restores the placeholder and reloads the unfiltered list. Any other key first
        /// turns a placeholder box into an empty ready box. F11 and F12 are acted on only once the
        /// box is already ready.
        /// </summary>
        private void searchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                ClearSearchBox();
                UpdateFileList();
            }
            else
            {
                if ((int)searchBox.Tag == 0)
                {
                    ReadySearchBox();
                }
                else
                {
                    if (e.Key == Key.F11)
                    {
                        ProcessF11Key();
                    }
                    else if (e.Key == Key.F12)
                    {
                        ProcessF12Key();
                    }
                }
            }
        }

        /// <summary>
        /// Builds an extra WHERE fragment from the keyword and reloads the list; placeholder or
        /// empty text gives a null condition and so the full list.
        /// </summary>
        private void searchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            String condition = null;
            if (searchBox.Text.Length > 0 && (int)searchBox.Tag != 0)
            {
                // Single quotes are doubled so the keyword stays inside the SQL string literals,
                // e.g. O'Neil becomes O''Neil.
                String keyword = searchBox.Text.Replace("'", "''");
                // The keyword is matched as a substring against patient ID, first name, last name
                // and access number on the table aliased p, joined by OR inside one parenthesised
                // group that follows AND.
                condition = "AND ( p.PatientId LIKE '%" + keyword + "%'" +
                " OR p.FirstName LIKE '%" + keyword + "%'" +
                " OR p.LastName LIKE '%" + keyword + "%'" +
                " OR p.AccessNum LIKE '%" + keyword + "%' ";
                // If the text does not yield a date condition and the helper throws, the exception
                // is swallowed and the group closes with just the four name/ID/access number
                // tests.
                try
                {
                    condition += Util.GetDateSearchConditionStatement(searchBox.Text);
                }
                catch
                {
                }
                condition += ")";
            }

            UpdateFileList(condition);
        }

        /// <summary>
        /// Empties the box and keeps it ready for typing; with empty text, searchBox_TextChanged
        /// passes no condition.
        /// </summary>
        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            ReadySearchBox();
        }

        /// <summary>
        /// Puts the box into placeholder state: Tag 0, the SEARCHTEXT resource followed by today's
        /// date as yyyyMMdd and a closing parenthesis, the delete button hidden, and keyboard focus
        /// cleared.
        /// </summary>
        private void ClearSearchBox()
        {
            searchBox.Tag = 0;
            searchBox.Text = Properties.Resources.SEARCHTEXT + DateTime.Now.ToString(" yyyyMMdd)");
            deleteButton.Visibility = Visibility.Collapsed;
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Puts the box into input state: Tag 1, no text, the delete button shown, and focus on the
        /// box.
        /// </summary>
        private void ReadySearchBox()
        {
            searchBox.Tag = 1;
            searchBox.Text = null;
            deleteButton.Visibility = Visibility.Visible;
            searchBox.Focus();
        }

        private void fileDataGrid_LoadingRow(Object sender, DataGridRowEventArgs e)
        {
        }

        /// <summary>
        /// Mirrors the grid selection into each row's IsChecked flag, which FileCollectionJob
        /// resets to false on every reload, then recomputes the button states.
        /// </summary>
        private void fileDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (FileListItem item in e.AddedItems)
            {
                item.IsChecked = true;
            }
            foreach (FileListItem item in e.RemovedItems)
            {
                item.IsChecked = false;
            }

            UpdateFileButtonStatus();
        }

        /// <summary>
        /// Reloads the grid with an optional SQL fragment from the search box. The row-header width
        /// grows with the value Utils.DigitFrom returns for the count: 14 per unit plus 25, so 3
        /// gives 67.
        /// </summary>
        private void UpdateFileList(String condition = null)
        {

            _fileCount = ECGModule.DB.ReadRecordCountFrom("StudyTable", null);
            fileDataGrid.RowHeaderWidth = Utils.DigitFrom(_fileCount) * 14 + 25;
            fileDataGrid.ItemsSource = _fileCollection;

            if (_fileCount >= 0)
            {
                // The job is started on a worker thread, but FileCollectionJob immediately runs
                // its whole body on the UI thread through the Dispatcher, so the reload takes
                // place after this method returns.
                Task.Run(() => { FileCollectionJob(condition); });
            }
            // This uses the collection as it stands before the queued job refills it; the job sets
            // noResult again once the rows are loaded.
            noResult.Visibility = _fileCollection.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Clears _fileCollection and fills it with one FileListItem per row of the patient/study
        /// query, formatting dates with the configured date format. Runs on the UI thread because
        /// it changes the collection bound to the grid.
        /// </summary>
        private void FileCollectionJob(String condition)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    _fileCollection.Clear();

                    String strDate = Utils.GetDateFormat(ECGSettings.DateFormat);
                    String strDateTime = Utils.GetDateTimeFormat(ECGSettings.DateFormat);
                    // Reads with offset 0 and the unfiltered StudyTable count from UpdateFileList,
                    // whatever the condition is.
                    DataSet fileInfos = ECGModule.DB.ReadPatientStudyRecord(condition, 0, _fileCount);
                    if (fileInfos.Tables.Count > 0)
                    {
                        foreach (DataRow r in fileInfos?.Tables[0].Rows)
                        {
                            String id = r.Field<String>("PatientId").Trim();
                            String firstName = r.Field<String>("FirstName")?.Trim();
                            String lastName = r.Field<String>("LastName")?.Trim();
                            String birthStr = r.Field<DateTime>("Birthday").ToString(strDate);
                            String genderStr = Utils.GenderLabelFrom((GenderEnum)r.Field<Int32>("Gender"));
                            DateTime registerDate = r.Field<DateTime>("RecordTime");
                            String recordTime = registerDate.ToString(strDateTime);
                            RecordPeriodEnum currPeriod = (RecordPeriodEnum)r.Field<Int32>("Period");
                            String strDuration = Utils.LabelFrom(currPeriod);
                            String fileName = r.Field<String>("RecordFile").Trim();
                            Int32 key = r.Field<Int32>("Key");
                            // An age of -1 or less makes the birth date column blank, even though
                            // Birthday is still read and formatted.
                            Int32 age = r.Field<Int32>("Age");

                            _fileCollection.Add(new FileListItem
                            {
                                IsChecked = false,
                                ID = id,
                                LastName = lastName,
                                FirstName = firstName,
                                BirthDate = age > -1 ? birthStr : String.Empty,
                                Sex = genderStr,
                                RecordTime = recordTime,
                                Duration = strDuration,
                                Key = key,
                                FileName = fileName,
                                CreationTime = registerDate,
                                Period = currPeriod
                            });
                        }
                    }
                    noResult.Visibility = _fileCollection.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                }
            ));
        }

        /// <summary>
        /// Opens the patient editor for the first selected row only, because every branch of the
        /// loop ends with break. The editor gets the patient data read from the study file, with
        /// Key and RegisterDate taken from the database record.
        /// </summary>
        private void patientButton_Click(object sender, RoutedEventArgs e)
        {
            // Releases the toggle so the button does not stay pressed after the click.
            patientButton.IsChecked = false;

            SecureSQLite3Interface infoInter = SecureSQLite3Interface.GetInstance();
            Int32 lastSelectedIndex = fileDataGrid.SelectedIndex;
            foreach (FileListItem item in fileDataGrid.SelectedItems)
            {
                PatientInfo pInfo = infoInter.ReadPatientInfo(item.Key);

                PatientWindow wnd = new PatientWindow();
                wnd.IsNewButton = false;
                wnd.IsUrgentCheckBox = true;
                wnd.Patient = FileUtils.GetPatientInfo(item.FileName);
                wnd.IsFromFileInfo = true;
                wnd.Patient.Key = pInfo.Key;
                wnd.Patient.RegisterDate = pInfo.RegisterDate;
                wnd.ShowDialog();
                // A None result leads to reanalysis of the study with the current settings and the
                // edited patient. The DA level is passed one above the stored rule, e.g. a stored
                // 2 becomes 3.
                if (wnd.Result == MessageBoxResult.None)
                {
                    (ushort ruleDA, ushort ruleST) = ECGModule.GetAnalysisSettings();
                    AnalysisSettings analSettings = new AnalysisSettings { LevelDA = (ushort)(ruleDA + 1), LevelST = ruleST };
                    analSettings.ParamAge = PatientInfo.GetAgeLevelForShuma(wnd.Patient.Age, wnd.Patient.AgeUnit);
                    FilterSettings filterSettings = ECGModule.GetFilterSettings();
                    FileUtils.ReanalysisFile(item, wnd.Patient, analSettings, filterSettings, ECGModule.GetLongtermLead());

                    // When mandatory fields changed, every file of this patient is updated as
                    // well, not only the reanalysed one.
                    if (wnd.IsModifiedMandatory)
                    {
                        FileUtils.UpdateAllFilesPatientInfo(wnd.Patient, true);
                    }
                    UpdateFileList();
                    break;
                }
                else if (wnd.Result == MessageBoxResult.OK && (wnd.IsModifiedMandatory == true || wnd.IsModifiedComplementary == true))
                {
                    FileUtils.UpdateFilePatientInfoByUserOption(item, wnd.Patient);
                    UpdateFileList();
                    break;
                }
                else
                {
                    break;
                }
            }

            // UpdateFileList refills the collection, so the previously selected index is set again
            // to keep the same row position selected.
            fileDataGrid.SelectedIndex = lastSelectedIndex;
        }

        /// <summary>
        /// Raises PreviewHandler for the first selected row in file mode, with the patient read
        /// from the study file, its Key from the list row and RegisterDate from the database.
        /// </summary>
        private void previewbutton_Click(object sender, RoutedEventArgs e)
        {
            previewbutton.IsChecked = false;

            SecureSQLite3Interface infoInter = SecureSQLite3Interface.GetInstance();
            Int32 lastSelectedIndex = fileDataGrid.SelectedIndex;
            foreach (FileListItem item in fileDataGrid.SelectedItems)
            {
                PatientInfo pInfo = infoInter.ReadPatientInfo(item.Key);

                PatientInfo patient = FileUtils.GetPatientInfo(item.FileName);
                patient.Key = item.Key;
                patient.RegisterDate = pInfo.RegisterDate;
                PreviewHandler?.Invoke(patient, item, 0, ECGPreviewPage.RunMode.File);
                break;
            }
            fileDataGrid.SelectedIndex = lastSelectedIndex;
        }

        /// <summary>
        /// Copies the selection into a new FileCollection, checks it with FileUtils.IsExportable
        /// and, if exportable, starts a manual export that reports each result through
        /// OnExportStatus and uses the page's retryQueue control.
        /// </summary>
        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            exportButton.IsChecked = false;

            FileCollection exportList = new FileCollection();
            foreach (FileListItem item in fileDataGrid.SelectedItems)
            {
                exportList.Add(item);
            }

            if (FileUtils.IsExportable(exportList, false))
            {
                FileExporter exporter = new FileExporter();
                exporter.FileList = exportList;
                exporter.RetryQueueControl = retryQueue;
                exporter.SendStatusHandler += OnExportStatus;
                exporter.Start(StudySendTriggerEnum.SendByManual, false);
            }
        }

        /// <summary>
        /// Handles an export result. Statuses ordered after COMPLETED count as failures and show a
        /// non-modal message. Any other status may delete the local study and then refreshes the
        /// list at the same scroll position.
        /// </summary>
        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            if (status > StudyStatusEnum.COMPLETED)
            {
                // Marshals to the UI thread, so the message window can be created whichever thread
                // reports the status.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        MessageWindow wnd = new MessageWindow
                        {
                            Topmost = true,
                            Title = Properties.Resources.NETWORKERROR,
                            Image = MessageBoxImage.Information,
                            Button = MessageWindowButton.Ok,
                            Message = Properties.Resources.EXPORTFAIL
                        };
                        // A null item gets the CHECKEXPORT text in place of EXPORTFAIL.
                        if (item == null)
                        {
                            wnd.Message = Properties.Resources.CHECKEXPORT;
                        }
                        wnd.Show();
                    }
                ));
            }
            else
            {
                DeleteCurrentRecord(item);
                updateFileListView();
            }
        }

        /// <summary>
        /// Deletes the exported study, both file and database record, only when deletion after
        /// export is enabled and the export target is the server; otherwise it does nothing.
        /// </summary>
        private void DeleteCurrentRecord(FileListItem item)
        {
            if(ECGSettings.FileDeleteAfterExportServer == true && ECGSettings.FileExport == (int)DataTransferType.Export_Server)
            {
                List<Study> list = new List<Study>();
                list.Add(new Study()
                {
                    PatientKey = item.Key,
                    RecordTime = item.CreationTime,
                    RecordFile = item.FileName,
                    AccessNum = item.AccessNumber
                });
                // A missing or locked file is ignored, so the database record is removed even when
                // the file could not be deleted.
                try
                {
                    FileInfo fileInfo = new FileInfo(item.FileName);
                    fileInfo.Delete();
                }
                catch
                {
                }
                SecureSQLite3Interface.GetInstance().DeleteRecord(list);
            }
        }

        /// <summary>
        /// Reloads the list on the UI thread, reading the grid's vertical scroll offset before the
        /// reload and applying it afterwards.
        /// </summary>
        private void updateFileListView()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    var scrollViewer = Utils.GetVisualChild<ScrollViewer>(fileDataGrid);
                    double currentPos = scrollViewer.VerticalOffset;
                    UpdateFileList();
                    scrollViewer.ScrollToVerticalOffset(currentPos);
                }
            ));
        }

        /// <summary>
        /// Lets the user pick one or more .ekgx or .ltecg files and imports them on a worker thread
        /// behind a progress window, then reloads the list. Cancelling the dialog changes nothing.
        /// </summary>
        private async void importButton_Click(object sender, RoutedEventArgs e)
        {
            importButton.IsChecked = false;

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "EKG Files (*.ekgx;*.ltecg)|*.ekgx;*.ltecg";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                ProgressWindow waitWnd = new ProgressWindow();
                waitWnd.Title = Properties.Resources.IMPORT;
                waitWnd.Message = Properties.Resources.PLEASEWAIT;
                waitWnd.Topmost = true;
                waitWnd.Show();
                await ImportFiles(dlg.FileNames, waitWnd);
                waitWnd.Close();

                UpdateFileList();
            }
        }

        /// <summary>
        /// Imports the files in order on a worker thread; any message is shown on the UI thread.
        /// The first file that fails the storage check or cannot be parsed stops the import of all
        /// remaining files, while those already imported stay registered.
        /// </summary>
        private async Task ImportFiles(String[] fileNames, ProgressWindow waitWnd)
        {
            await Task.Run(() =>
            {
                foreach (var currentFile in fileNames)
                {
                    using (FileStream ekgFileStream = File.OpenRead(currentFile))
                    {
                        // Stops when taking this file's length from the available storage leaves
                        // less than the minimum, e.g. 1000 available, a 300 file and a minimum of
                        // 800 give 700 < 800.
                        if (Utils.GetStorageSize() - ekgFileStream.Length < Utils.GetStorageMinimumSize())
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                                delegate ()
                                {
                                    MessageWindow message = new MessageWindow
                                    {
                                        Topmost = true,
                                        TimeOutMs = 7000,
                                        Title = Properties.Resources.SYSTEM,
                                        Image = MessageBoxImage.Information,
                                        Button = MessageWindowButton.Ok,
                                        Message = Properties.Resources.STORAGEFULL
                                    };
                                    message.Show();
                                }
                            ));
                            break;
                        }
                        Boolean passed = true;
                        StudyEnum studyType = FileCommons.ReadHeader(ekgFileStream);
                        // ReadHeader has advanced the stream, so it is rewound before the full
                        // reader parses the file from the start.
                        ekgFileStream.Position = 0;
                        switch (studyType)
                        {
                            case StudyEnum.Resting:
                                RestingFile rfile = new RestingFile();
                                passed = rfile.ReadStream(ekgFileStream);
                                if (passed == true)
                                {
                                    RegisterPatientAndStudy(currentFile, rfile, waitWnd);
                                }
                                break;
                            case StudyEnum.Longterm:
                                LongtermFile lfile = new LongtermFile();
                                passed = lfile.ReadStream(ekgFileStream);
                                if (passed == true)
                                {
                                    RegisterPatientAndStudy(currentFile, lfile, waitWnd);
                                }
                                break;
                            // A header that matches neither resting nor long-term leaves passed
                            // true, so the file is skipped without a message.
                            default:
                                break;
                        }
                        if (passed == false)
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                                delegate ()
                                {
                                    MessageWindow message = new MessageWindow
                                    {
                                        Topmost = true,
                                        TimeOutMs = 7000,
                                        Title = Properties.Resources.SYSTEM,
                                        Image = MessageBoxImage.Warning,
                                        Button = MessageWindowButton.Ok,
                                        Message = $"{currentFile}: {Properties.Resources.WRONGFILE}"
                                    };
                                    message.Show();
                                }
                            ));
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Adds the study to the patient with the same patient ID when one exists, after passing
        /// the stored patient and the source path to FileUtils.UpdatePatientInfo; otherwise it
        /// creates a new patient together with the study.
        /// </summary>
        private void RegisterPatientAndStudy(String srcPathname, FileCommons ekgFile, ProgressWindow waitWnd)
        {
            PatientInfo patient = ekgFile.GetPatientInfo();
            Study study = ekgFile.GetStudyInfo();
            if (ECGModule.DB.IsExistSameID(patient.PatientId) == true)
            {
                PatientInfo existingPatient = ECGModule.DB.ReadPatientInfo(patient.PatientId);
                FileUtils.UpdatePatientInfo(srcPathname, existingPatient, true);
                MakeNewStudyOnly(existingPatient, study, srcPathname);
            }
            else
            {
                MakeNewPatientAndStudy(patient, study, srcPathname);
            }
        }

        /// <summary>
        /// Links the study to patient.Key, gives it a storage path from that key and study type,
        /// and sets status 0. The source file is copied, overwriting any existing file, only after
        /// the database record was created.
        /// </summary>
        private void MakeNewStudyOnly(PatientInfo patient, Study study, String srcPathname)
        {
            study.PatientKey = patient.Key;
            study.RecordFile = Utils.GetStudyFilePath(patient.Key, study.Type);
            study.Status = 0;
            if (ECGModule.DB.CreateRecord(study) == true)
            {
                try
                {
                    File.Copy(srcPathname, study.RecordFile, true);
                }
                catch { }
                Log.Write("Imported record - " + srcPathname);
            }
        }

        /// <summary>
        /// Creates the patient record and then the study. A Birthday of DateTime's default, with 0
        /// ticks, is replaced by a date derived from the age, e.g. Age 2 with DaysIn returning 365
        /// gives 730 days before today.
        /// </summary>
        private void MakeNewPatientAndStudy(PatientInfo patient, Study study, String srcPathname)
        {
            Boolean isAgeMoifed = false;
            if (patient.Birthday.Ticks == 0)
            {
                DateTime now = DateTime.Now.Date;
                Int32 days = patient.Age * Utils.DaysIn(patient.AgeUnit);
                TimeSpan span = new TimeSpan(days, 0, 0, 0);
                patient.Birthday = now - span;
                isAgeMoifed = true;
            }
            if (ECGModule.DB.CreateRecord(patient, true) == true)
            {
                // When the birthday was derived, the source file is updated with the patient
                // before the study is made.
                if (isAgeMoifed == true)
                {
                    FileUtils.UpdatePatientInfo(srcPathname, patient, true);
                }
                MakeNewStudyOnly(patient, study, srcPathname);
            }
        }

        /// <summary>
        /// Deletes the selected studies only after a Yes/No confirmation and a password check
        /// against the current user's password, then reloads the list.
        /// </summary>
        private async void delListButton_Click(object sender, RoutedEventArgs e)
        {
            delListButton.IsChecked = false;

            MessageWindow cw = new MessageWindow
            {
                Title = Properties.Resources.CONFIRM,
                Message = Properties.Resources.DELETEOK,
                Image = MessageBoxImage.Warning,
                Button = MessageWindowButton.YesNo
            };
            cw.ShowDialog();
            if (cw.Result == MessageBoxResult.Yes)
            {
                PasswordWindow pw = new PasswordWindow();
                pw.RealPassword = ECGModule.User.Password;
                pw.ShowDialog();
                if (pw.IsPassed == true)
                {
                    ProgressWindow waitWnd = new ProgressWindow();
                    waitWnd.Title = Properties.Resources.DELETE;
                    waitWnd.Message = Properties.Resources.PLEASEWAIT;
                    waitWnd.Topmost = true;
                    waitWnd.Show();
                    await DeleteFiles();
                    waitWnd.Close();

                    UpdateFileList();
                }
            }
        }

        /// <summary>
        /// Collects the selected rows on the UI thread, because SelectedItems belongs to the grid.
        /// Then, on the worker thread, it deletes each file, ignoring failures, and removes all the
        /// study records in one database call.
        /// </summary>
        private async Task DeleteFiles()
        {
            await Task.Run(() =>
            {
                List<Study> list = new List<Study>();
                List<String> fileList = new List<String>();
                // Dispatcher.Invoke is synchronous, so both lists are filled before the deletion
                // loop starts.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        foreach (FileListItem item in fileDataGrid.SelectedItems)
                        {
                            list.Add(new Study
                            {
                                PatientKey = item.Key,
                                RecordTime = item.CreationTime,
                                RecordFile = item.FileName
                            });
                            fileList.Add(item.FileName);
                        }
                    }));

                foreach (String fileName in fileList)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        fileInfo.Delete();
                    }
                    catch
                    {
                    }
                }
                ECGModule.DB.DeleteRecord(list);
            });
        }

        /// <summary>
        /// Editing and preview need exactly one selected row; export and delete need at least one.
        /// The print menu follows the export rule.
        /// </summary>
        private void UpdateFileButtonStatus()
        {
            Int32 count = fileDataGrid.SelectedItems.Count;
            patientButton.IsEnabled = count == 1;
            previewbutton.IsEnabled = count == 1;
            exportButton.IsEnabled = count > 0;
            delListButton.IsEnabled = count > 0;

            SetEnable?.Invoke(exportButton.IsEnabled);
        }

        /// <summary>
        /// Prints every selected study; unlike deletion, the Study objects here also carry the
        /// recording period.
        /// </summary>
        public void PrintMenuSelected()
        {
            List<Study> list = new List<Study>();
            foreach (FileListItem item in fileDataGrid.SelectedItems)
            {
                list.Add(new Study
                {
                    PatientKey = item.Key,
                    RecordTime = item.CreationTime,
                    RecordFile = item.FileName,
                    Period = item.Period
                });
            }
            new PrintService(false).Print(list);
        }

        /// <summary>
        /// The animation changes sidePanel.Width, and on completion the grid column is set to the
        /// target width so that the layout matches the panel.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget);
        }

        /// <summary>
        /// Checked closes the panel: the width goes from 336 to 0 over 0.3 s.
        /// </summary>
        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 0;
            sidePanel_Animation(336, 0);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, 336);
        }

        /// <summary>
        /// Animates sidePanel's Width over 0.3 seconds; the completion handler then sets the column
        /// to _sidePanelWidthTarget.
        /// </summary>
        private void sidePanel_Animation(Double from, Double to)
        {
            DoubleAnimation animation = new DoubleAnimation();
            animation.Duration = new Duration(TimeSpan.FromSeconds(0.3));
            animation.From = from;
            animation.To = to;
            animation.Completed += CloseAnimation_Completed;
            sidePanel.BeginAnimation(WidthProperty, animation);
        }

        /// <summary>
        /// F11 exports the selection, but only when export is enabled, so at least one row must be
        /// selected. The event arguments are null because the click handler does not read them, and
        /// it releases the toggle again.
        /// </summary>
        public void ProcessF11Key()
        {
            if (exportButton.IsEnabled)
            {
                exportButton.IsChecked = true;
                exportButton_Click(this, null);
            }
        }

        /// <summary>
        /// F12 prints the selection, gated on the export button's state, which follows the same
        /// at-least-one-row rule.
        /// </summary>
        public void ProcessF12Key()
        {
            if (exportButton.IsEnabled)
            {
                PrintMenuSelected();
            }
        }

        /// <summary>
        /// Page-level F11 and F12 shortcuts. The search box also handles these keys, but only once
        /// it holds a real keyword.
        /// </summary>
        private void fileListPage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                ProcessF11Key();
            }
            else if (e.Key == Key.F12)
            {
                ProcessF12Key();
            }
        }
    }
}
