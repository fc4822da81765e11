/*
 * Shows the study records whose Status is above zero, lets the user resend or withdraw the
 * selected ones, and sets its own theme in code. The constructor fills the page's Resources with
 * light or dark brushes, colours and pack-URI images under fixed keys. On load the page subscribes
 * to the retryQueue control's PageUpdate. Each update recounts the queued records, refills the
 * bound collection in pages of 76 and re-evaluates the two buttons. Sending passes the selected
 * rows to a FileExporter, whose status callback either shows an error window or may delete the
 * file and record and reload. Withdrawing sets each selected record's Status to 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommonLibs;
using Database;
using ECG.FileFormat;
using ECG.Properties;
using ECG.Print;
using MediaColor = System.Windows.Media.Color;

namespace ECG
{
    // Interaction logic for RetryQueuePage.xaml
    public partial class RetryQueuePage : Page, IPrintMenu
    {
        /// <summary>
        /// Raised with false when the page loads; nothing else in this page raises it.
        /// </summary>
        public event IPrintMenu.Enabler SetEnable;

        /// <summary>
        /// Chooses between the pet and the patient database reader and ID column, and is passed on
        /// to the exporter.
        /// </summary>
        private bool _isVet = false;
        /// <summary>
        /// The grid is always bound to this one collection; each reload clears and refills it
        /// instead of replacing it.
        /// </summary>
        private FileCollection _fileCollection = new();
        /// <summary>
        /// Width the side panel column is fixed at when an animation completes: 0 after closing,
        /// 336 after opening.
        /// </summary>
        private double _sidePanelWidthTarget;
        /// <summary>
        /// Rows requested per database read; for example, 160 queued records are read at offsets 0,
        /// 76 and 152.
        /// </summary>
        private const int _fileGridPageSize = 76;
        /// <summary>
        /// Queued-record count from the last UpdateRetryQueueList; it bounds the paging loop in
        /// FileCollectionJob.
        /// </summary>
        private int _fileCount = 0;

        /// <summary>
        /// Tells AddResource how to convert its string: as a colour, as a brush, or as an image
        /// file name in the White or Black resource folder.
        /// </summary>
        private enum ResourceEnum { Color, ColorBrush, PngImageWhite, PngImageBlack }

        public RetryQueuePage(bool isVet = false)
        {
            _isVet = isVet;
            // 이 호출은 디자이너에 필요합니다.
            InitializeComponent();
            // Resources are added after InitializeComponent. Both themes register the same keys,
            // so each name the XAML uses resolves in either theme.
            InitializeTheme();
        }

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
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            // The image keys are identical for both themes; only the folder differs.
            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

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
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Colours go through ColorConverter and brushes through BrushConverter from hex strings
        /// such as #d9e1e7. Image names are appended to a pack URI into this assembly's
        /// Resources/White or Resources/Black folder, so every image must exist under the same name
        /// in both.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    Resources.Add(name, (MediaColor)ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }

        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");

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
        /// Handles the end of both open and close animations, setting the grid column to the stored
        /// target so the column matches the panel's final width.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget);
        }

        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked closes the panel: the width animates from 336 to 0, and the column is set to
            // 0 afterwards.
            _sidePanelWidthTarget = 0;
            sidePanel_Animation(336, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecked reopens the panel from 0 to 336.
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, 336);
        }

        private void sidePanel_Animation(double from, double to)
        {
            // Each call creates a new 0.3 second Width animation and attaches the completion
            // handler to that animation alone.
            DoubleAnimation animation = new DoubleAnimation();
            animation.Duration = TimeSpan.FromSeconds(0.3);
            animation.From = from;
            animation.To = to;
            animation.Completed += new EventHandler(CloseAnimation_Completed);
            sidePanel.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        private void retryQueuePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Disables the print menu for this page, then listens for retry queue updates.
            SetEnable?.Invoke(false);
            retryQueue.PageUpdate += RetryQueue_PageUpdate;
        }

        private void RetryQueue_PageUpdate()
        {
            UpdateRetryQueueList();
            UpdateFileButtonStatus();
        }

        /// <summary>
        /// 전체 파일 내보내기 버튼을 클릭합니다.
        /// </summary>
        private void sendListButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the rows currently selected in the grid are exported.
            Database.FileCollection exportableFiles = new();
            foreach (Database.FileListItem item in fileDataGrid.SelectedItems)
            {
                exportableFiles.Add(item);
            }

            // If FileUtils.IsExportable rejects the selection, nothing happens.
            if (FileUtils.IsExportable(exportableFiles) == true)
            {
                // The exporter is given the retry queue control and reports each result through
                // OnExportStatus.
                FileExporter exporter = new FileExporter() { FileList = exportableFiles, RetryQueueControl = retryQueue };
                exporter.SendStatusHandler += OnExportStatus;
                exporter.Start(StudySendTriggerEnum.Manual, _isVet);
            }
        }

        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            // Any status above Success counts as a failure. The window is built through the
            // Dispatcher so the callback can arrive on any thread; a null item switches the text
            // to CHECKEXPORT.
            if (status > StudyStatusEnum.Success)
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                    MessageWindow window = new MessageWindow()
                    {
                        Topmost = true,
                        Title = Properties.Resources.NETWORKERROR,
                        Image = MessageBoxImage.Asterisk,
                        Button = MessageWindowButton.OK,
                        Message = Properties.Resources.EXPORTFAIL
                    };

                    if (item == null)
                        window.Message = Properties.Resources.CHECKEXPORT;

                    window.Show();
                }));
            }
            else
            {
                // On success the record may be deleted according to its SendStatus, and the list
                // is then reloaded through the Dispatcher.
                DeleteCurrentRecord(item);
                UpdateRetryQueueList();
            }
        }

        private void DeleteCurrentRecord(FileListItem item)
        {
            // SendStatus sets the rule. Above 20 follows fileDeleteAfterExportServer; 11 to 20
            // deletes only when autoKeyStore is off; 10 or less never deletes. For example, status
            // 15 with autoKeyStore on keeps both the file and the record.
            bool isDeleteNeeded = false;

            if (item.SendStatus > 20) // Export
            {
                isDeleteNeeded = Settings.Default.fileDeleteAfterExportServer;
            }
            else if (item.SendStatus > 10) // Save
            {
                isDeleteNeeded = !Settings.Default.autoKeyStore;
            }

            if (isDeleteNeeded == true)
            {
                List<Study> record = new List<Study>();
                record.Add(new Study()
                {
                    PatientKey = item.Key,
                    RecordTime = item.CreationTime,
                    RecordFile = item.FileName,
                    AccessNum = item.AccessNumber,
                });

                // Errors while deleting the file are swallowed, so the database record is still
                // deleted when the file is missing or locked.
                try
                {
                    FileInfo info = new FileInfo(item.FileName);
                    info.Delete();
                }
                catch { }

                Database.SecureSQLite3Interface db = Database.SecureSQLite3Interface.GetInstance();
                db.DeleteRecord(record);
            }
        }

        /// <summary>
        /// 파일 목록 창에서 'X' 버튼을 누르면 선택된 파일만 삭제합니다.
        /// </summary>
        private void delListButton_Click(object sender, RoutedEventArgs e)
        {
            // Withdrawing a row does not touch its file; it rewrites the record with Status 0,
            // which takes it out of the list because the list reads only Status > 0.
            Database.SecureSQLite3Interface db = Database.SecureSQLite3Interface.GetInstance();

            foreach (Database.FileListItem item in fileDataGrid.SelectedItems)
            {
                Database.Study record = new Study()
                {
                    PatientKey = item.Key,
                    RecordFile = item.FileName,
                    RecordTime = item.CreationTime,
                    AccessNum = item.AccessNumber,
                    Status = 0
                };
                db.UpdateRecord(record);
            }

            // The retry queue control is notified once, after all selected records are updated.
            retryQueue.UpdateStatus();
        }

        private void fileDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Grid selection is mirrored into each row's IsChecked in both directions, so the
            // check marks follow the selection; the buttons are then re-evaluated.
            foreach (object item in e.AddedItems)
            {
                Database.FileListItem rowItem = (Database.FileListItem)item;
                rowItem.IsChecked = true;
            }

            foreach (object item in e.RemovedItems)
            {
                Database.FileListItem rowItem = (Database.FileListItem)item;
                rowItem.IsChecked = false;
            }

            UpdateFileButtonStatus();
        }

        private void UpdateRetryQueueList()
        {
            // The whole refresh runs on the UI thread through the Dispatcher, so callers such as
            // the exporter callback can invoke it from any thread.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate {
                string condition = $"WHERE Status > 0";
                SecureSQLite3Interface db = SecureSQLite3Interface.GetInstance();
                // The count is taken first; it sets the row header width and how many pages are
                // read.
                _fileCount = db.ReadRecordCountFrom("StudyTable", condition);
                // For example, if Utils.DigitFrom returns 3 for the count, the row header is 3 *
                // 14 + 25 = 67 wide.
                fileDataGrid.RowHeaderWidth = (Utils.DigitFrom(_fileCount) * 14) + 25;
                fileDataGrid.ItemsSource = _fileCollection;
                // The same filter, rewritten as a clause to append to the record readers' query.
                condition = "AND (Status > 0)";

                // The task's body immediately goes back to the Dispatcher, so the refill itself
                // runs on the UI thread once this delegate has returned.
                Task.Run(() =>
                {
                    FileCollectionJob(db, condition);
                });
            }));
        }

        private void FileCollectionJob(SecureSQLite3Interface db, string condition)
        {
            // The bound collection is cleared and filled only on the UI thread.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate 
            {
                // Clearing first ensures a reload never duplicates rows.
                _fileCollection.Clear();
                string dt = Utils.GetDateFormat(ECGSettings.DateFormat);
                string dttm = Utils.GetDateTimeFormat(ECGSettings.DateFormat);

                // Reads _fileCount records in pages of _fileGridPageSize, passing each page's
                // offset and size to the reader.
                for (int index=0; index < _fileCount; index += _fileGridPageSize)
                {
                    // Vet mode reads pet studies and takes the ID from PetId; otherwise it reads
                    // patient studies and uses PatientId.
                    var ds = _isVet == true ?
                            db.ReadPetStudyRecord(condition, index, _fileGridPageSize)
                            : db.ReadPatientStudyRecord(condition, index, _fileGridPageSize);

                    // A page with no result table adds nothing, and the loop goes on to the next
                    // offset.
                    if (ds.Tables.Count > 0)
                    {
                        foreach (DataRow row in ds?.Tables[0].Rows)
                        {
                            string id = row.Field<string>(_isVet == true ? "PetId" : "PatientId")!.Trim();
                            string firstname = row.Field<string>("FirstName")?.Trim();
                            string lastname = row.Field<string>("LastName")?.Trim();
                            // Birthday and RecordTime are formatted with the date and date-time
                            // patterns for the configured date format.
                            string bday = row.Field<DateTime>("Birthday").ToString(dt);
                            string gender = Utils.GenderLabelFrom((GenderEnum)row.Field<int>("Gender"));

                            // The raw RecordTime is also kept as CreationTime for the later delete
                            // and update calls that identify the record.
                            DateTime createTime = row.Field<DateTime>("RecordTime");
                            string recordtime = createTime.ToString(dttm);
                            // Gender and Period are stored as integers and cast to their enums
                            // before being turned into labels.
                            RecordPeriodEnum recordPeriod = (RecordPeriodEnum)row.Field<int>("Period");
                            string eclength = Utils.LabelFrom(recordPeriod);
                            string recordfile = row.Field<string>("RecordFile")!.Trim();
                            int key = row.Field<int>("Key");
                            string accessnum = row.Field<string>("AccessNum")?.Trim();
                            int sendStatus = row.Field<int>("Status");

                            // Rows start unchecked; IsChecked is then driven by grid selection.
                            _fileCollection.Add(new Database.FileListItem()
                            {
                                IsChecked = false,
                                ID = id,
                                LastName = lastname,
                                FirstName = firstname,
                                BirthDate = bday,
                                Sex = gender,
                                RecordTime = recordtime,
                                Duration = eclength,
                                Key = key,
                                FileName = recordfile,
                                CreationTime = createTime,
                                Period = recordPeriod,
                                AccessNumber = accessnum,
                                SendStatus = sendStatus
                            });
                        }
                    }
                }
            }));
        }

        private void UpdateFileButtonStatus()
        {
            // Both buttons are enabled exactly when at least one row is selected.
            int selectCnt = fileDataGrid.SelectedItems.Count;
            sendListButton.IsEnabled = selectCnt > 0 ? true : false;
            delListButton.IsEnabled = selectCnt > 0 ? true : false;
        }

        /// <summary>
        /// Required by IPrintMenu; this page takes no action when it is selected.
        /// </summary>
        public void PrintMenuSelected()
        {
        }
    }
}
