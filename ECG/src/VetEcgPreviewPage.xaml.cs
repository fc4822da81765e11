/*
 * A WPF page that previews a recorded ECG file and then prints, exports, keeps or deletes it. On
 * load it renders preview images through PrintService into PreviewStack and enables or disables
 * the speed and gain combo boxes by the record's period. The speed and gain combos, the F9 key and
 * patient edits all re-render the same way. OK and Cancel decide the record's fate from RunMode
 * and the auto-key settings, and then raise GoBack and possibly the worklist or review events.
 * DeleteCurrentRecord sets _IsRecordDeleted, and ReturnToReview reads it, which is why each button
 * handler deletes before it navigates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CommonLibs;
using Database;
using ECG.Print;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Properties;

namespace ECG
{
    /// <summary>
    /// VetECGPreviewPage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class VetECGPreviewPage : Page, IPrintMenu
    {
        /// <summary>
        /// Record shown on this page. Its FileName also locates the .xml and .bev files that
        /// DeleteCurrentRecord removes.
        /// </summary>
        public PetInfo Pet { get; set; }
        public FileListItem File { get; set; }
        /// <summary>
        /// Only used as the Id of the Study handed to ReviewHandler. The database deletion matches
        /// on the other Study fields instead.
        /// </summary>
        public int StudyId { get; set; }
        /// <summary>
        /// Defaults to Batch. In Batch, OK applies the auto print/export/store settings and Cancel
        /// erases the record. In Single, OK only prints and Cancel leaves everything alone.
        /// </summary>
        public RunMode Execute { get; set; } = RunMode.Batch;

        public enum RunMode
        {
            Batch = 0,
            Single,
        }

        public event IPrintMenu.Enabler SetEnable;

        /// <summary>
        /// Handed back unchanged through GoBack, so the previous page can restore its menu state.
        /// </summary>
        public bool[] Enabled { get; set; }
        public bool[] Checked { get; set; }

        public delegate void GoBackHandler(bool[] enabled, bool[] check, object page, bool backAnnuciator = true);
        public event GoBackHandler GoBack;
        public delegate void GotoWorklist();
        public event GotoWorklist WorklistHandler;
        public delegate void GotoReviewPage(PetInfo info, Study study);
        public event GotoReviewPage ReviewHandler;

        /// <summary>
        /// Passed to GoBack. OnExportStatus also casts it by its Title to VetECGPage or
        /// VetDisclosurePage to refresh that page's retry queue.
        /// </summary>
        public object PrevPage { get; set; }

        /// <summary>
        /// Replaced by each UpdateContentsView call and holds the bitmaps of the latest render.
        /// </summary>
        private List<RenderTargetBitmap> _previewBitmap = null;
        /// <summary>
        /// Set once any deletion path has removed the database entry, even when the files were
        /// kept. After that, ReturnToReview no longer opens the review page.
        /// </summary>
        private bool _IsRecordDeleted = false;
        /// <summary>
        /// Final panel width: 0 when collapsed, 336 when expanded. CloseAnimation_Completed reads
        /// it to fix the grid column at the end of an animation.
        /// </summary>
        private double _sidePanelWidthTarget = 0.0;
        /// <summary>
        /// Toggled with F9 and passed to MakePreviewBitmaps on every render.
        /// </summary>
        private bool _isDebug = false;

        public VetECGPreviewPage()
        {
            InitializeComponent();
            // Runs once, from the constructor. AddResource uses ResourceDictionary.Add, which
            // throws on a key that already exists, so calling it a second time would fail.
            InitializeTheme();

            Loaded += ECGPreviewPage_Loaded;
        }

        private void ECGPreviewPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Passes false to the host's Enabler while this page is showing.
            SetEnable?.Invoke(false);

            // The same button means "OK" in Batch mode and "Print" in Single mode, and
            // okButton_Click branches on the same RunMode.
            okButton.Content = Execute == RunMode.Batch ? Properties.Resources.OK : Properties.Resources.PRINT;
            UpdateContentsView();
            UpdateMenuStatus();
        }

        private void UpdateContentsView()
        {
            // A new PrintService is built for every render, so each preview reflects the current
            // File, debug flag and patient data.
            PrintService print = new PrintService(true);
            _previewBitmap = print.MakePreviewBitmaps(File, _isDebug);

            // The old images are cleared first, so repeated renders replace the stack instead of
            // adding to it. Each bitmap becomes one Image with 10 units of space above and below.
            PreviewStack.Children.Clear();
            foreach (RenderTargetBitmap bitmap in _previewBitmap)
            {
                var img = new Image
                {
                    Source = bitmap,
                    Margin = new Thickness(0, 10, 0, 10)
                };
                PreviewStack.Children.Add(img);
            }
        }

        private void UpdateMenuStatus()
        {
            // LONGTERM is tested first, so it wins even if it also compares greater than NORMAL:
            // speed is locked and gain stays usable. Any other period above NORMAL locks both.
            // NORMAL and lower change nothing, so the XAML defaults remain.
            if (File.Period == RecordPeriodEnum.LONGTERM)
            {
                speedComboBox.IsEnabled = false;
                gainComboBox.IsEnabled = true;
            }
            else if (File.Period > RecordPeriodEnum.NORMAL)
            {
                speedComboBox.IsEnabled = false;
                gainComboBox.IsEnabled = false;
            }
        }

        private enum ResourceEnum
        {
            Color = 0,
            ColorBrush,
            PngImageWhite,
            PngImageBlack,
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
            AddResource(ResourceEnum.ColorBrush, "ContentBkBrush", "#f5f8fa");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ContentBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#161921");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#161921");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    {
                        Color color = (Color)ColorConverter.ConvertFromString(content);
                        Resources.Add(name, color);
                    }
                    break;
                case ResourceEnum.ColorBrush:
                    {
                        BrushConverter converter = new BrushConverter();
                        Brush brush = (Brush)converter.ConvertFrom(content);
                        Resources.Add(name, brush);
                    }
                    break;
                case ResourceEnum.PngImageWhite:
                    {
                        ImageSourceConverter converter = new ImageSourceConverter();
                        ImageSource image = (ImageSource)converter.ConvertFromString($"pack://application:,,,/ECG;component/Resources/White/{content}");
                        Resources.Add(name, image);
                    }
                    break;
                case ResourceEnum.PngImageBlack:
                    {
                        ImageSourceConverter converter = new ImageSourceConverter();
                        ImageSource image = (ImageSource)converter.ConvertFromString($"pack://application:,,,/ECG;component/Resources/Black/{content}");
                        Resources.Add(name, image);
                    }
                    break;
            }
        }

        /// <summary>
        /// Registers the same image keys for either theme. The folder comes from blackOrWhite, so
        /// the XAML can refer to one set of keys in both themes.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, @"TopBarBkBrush", @"bar-1836-x-64.png");

            AddResource(blackOrWhite, @"SidePanelOpen", @"close-button-default.png");
            AddResource(blackOrWhite, @"SidePanelOverInUncheck", @"close-button-over.png");
            AddResource(blackOrWhite, @"SidePanelClose", @"open-button-default.png");
            AddResource(blackOrWhite, @"SidePanelOverInCheck", @"open-button-over.png");

            AddResource(blackOrWhite, @"ButtonEU", @"button-296-x-48-default.png");
            AddResource(blackOrWhite, @"ButtonEC", @"button-296-x-48-select.png");
            AddResource(blackOrWhite, @"ButtonO", @"button-296-x-48-over.png");
            AddResource(blackOrWhite, @"ButtonD", @"button-296-x-48-disable.png");
        }

        public void PrintMenuSelected()
        {
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Single mode only prints. No export, deletion or settings check happens here.
            if (Execute == RunMode.Single)
            {
                PrintService print = new PrintService(true);
                print.Print(File, false);
            }
            else
            {
                // isPrinted records that a printout was made, so the record's files are kept on disk
                // below.
                bool isPrinted = false;
                if (Settings.Default.autoKeyPrintOut)
                {
                    isPrinted = true;
                    PrintService print = new PrintService(true);
                    // The second argument is the inverse of autoKeyStore, so it is true exactly
                    // when the record is not being kept.
                    print.Print(File, !Settings.Default.autoKeyStore);
                }

                // When exporting, deletion is left to OnExportStatus, which runs once a status
                // comes back. The page may already have navigated away by then, because
                // ReturnToRequestedPage follows straight after Start.
                if (Settings.Default.autoKeyExport)
                {
                    FileCollection files = new FileCollection() { File };
                    if (FileUtils.IsExportable(files, true))
                    {
                        FileExporter exporter = new FileExporter()
                        {
                            FileList = files,
                            RetryQueueControl = retryQueue,
                        };
                        exporter.SendStatusHandler += OnExportStatus;
                        exporter.Start(StudySendTriggerEnum.BATCH_AUTOEXPORT, true);
                    }
                }
                else
                {
                    // If autoKeyStore is off, the database entry is removed. The files go too
                    // unless a printout was made.
                    DeleteCurrentRecord(false, !isPrinted);
                }
            }

            ReturnToRequestedPage();
        }

        /// <summary>
        /// Any status above FAIL_RESULT counts as a failure. The record is kept, a message is
        /// shown, and the previous page refreshes its retry queue. Other statuses delete the record
        /// and its files if autoKeyStore is off.
        /// </summary>
        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            if (status > StudyStatusEnum.FAIL_RESULT)
            {
                // The UI work goes through the page's Dispatcher, so the window is created on the
                // UI thread whatever thread reports the status.
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var msgWindow = new MessageWindow()
                    {
                        Topmost = true,
                        Title = Properties.Resources.NETWORKERROR,
                        Image = MessageBoxImage.Asterisk,
                        Button = MessageWindowButton.OK,
                        Message = Properties.Resources.EXPORTFAIL,
                    };
                    // A null item switches the message from EXPORTFAIL to CHECKEXPORT.
                    if (item == null)
                        msgWindow.Message = Properties.Resources.CHECKEXPORT;
                    msgWindow.Show();

                    var pageview = PrevPage as Page;
                    if (pageview.Title == "ECGPage")
                        (pageview as VetECGPage).RefreshRetryQueueControl();
                    else if (pageview.Title == "DisclosurePage")
                        (pageview as VetDisclosurePage).RefreshRetryQueueControl();
                }));
            }
            else
            {
                DeleteCurrentRecord(false);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // In Batch, cancelling discards the new record even when autoKeyStore is on, because
            // isForcedErase bypasses that setting.
            if (Execute == RunMode.Batch)
            {
                DeleteCurrentRecord(true);
            }
            ReturnToRequestedPage();
        }

        /// <summary>
        /// GoBack always runs first, with backAnnuciator false. After that, generalAutoReturn may
        /// move on to the worklist or the review page. A value outside the three cases leaves
        /// navigation at GoBack.
        /// </summary>
        private void ReturnToRequestedPage()
        {
            GoBack?.Invoke(Enabled, Checked, PrevPage, false);

            switch (Settings.Default.generalAutoReturn)
            {
                case (int)AutoReturnEnum.OFF: // Back to ECG_Real Page
                    break;
                case (int)AutoReturnEnum.WORKLIST: // Back to WorkList Page
                    WorklistHandler?.Invoke();
                    break;
                case (int)AutoReturnEnum.REVIEW:
                    ReturnToReview();
                    break;
            }
        }

        /// <summary>
        /// Opens the review only for a record that is stored and still exists. If autoKeyStore is
        /// off, or a deletion already ran on this page, nothing happens.
        /// </summary>
        private void ReturnToReview()
        {
            if (Settings.Default.autoKeyStore == false)
                return;

            if (_IsRecordDeleted == true)
                return;

            Study study = new Study { Id = StudyId, PatientKey = Pet.Key, RecordTime = File.CreationTime, RecordFile = File.FileName, AccessNum = File.AccessNumber };
            ReviewHandler?.Invoke(Pet, study);
        }

        /// <summary>
        /// The record is deleted if isForcedErase is true or autoKeyStore is false. The database
        /// entry is matched by patient key, recording time, file name and access number.
        /// isFileDelete only controls the files on disk. For "a.ecg" those are "a.ecg", "a.ecg.xml"
        /// (appended) and "a.bev" (extension replaced).
        /// </summary>
        private void DeleteCurrentRecord(bool isForcedErase, bool isFileDelete = true)
        {
            if (isForcedErase || Settings.Default.autoKeyStore == false)
            {
                List<Study> studyInfo = new List<Study>();
                studyInfo.Add(new Study { PatientKey = Pet.Key, RecordTime = File.CreationTime, RecordFile = File.FileName, AccessNum = File.AccessNumber });
                SecureSQLite3Interface.GetInstance().DeleteRecord(studyInfo);

                if (isFileDelete == true)
                {
                    // Each delete has its own try, so a failure on one file does not stop the
                    // others, and errors are dropped silently.
                    try
                    {
                        FileInfo info = new FileInfo(File.FileName);
                        info.Delete();
                    }
                    catch
                    {
                    }

                    try
                    {
                        FileInfo info = new FileInfo(File.FileName + ".xml");
                        info.Delete();
                    }
                    catch
                    {
                    }

                    try
                    {
                        FileInfo info = new FileInfo(System.IO.Path.ChangeExtension(File.FileName, ".bev"));
                        info.Delete();
                    }
                    catch
                    {
                    }
                }

                // Set even when the files were kept, because the database entry is gone either
                // way.
                _IsRecordDeleted = true;
            }
        }

        private void patientButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecked straight away, so the toggle behaves like a push button.
            patientButton.IsChecked = false;

            PetWindow petInfoWindow = new PetWindow
            {
                IsNewButton = false,
                IsUrgentCheckBox = true,
                Pet = Pet,
                IsFromFileInfo = true
            };
            petInfoWindow.ShowDialog();

            // Pet is replaced by a clone of the dialog's pet whatever the result, including a
            // cancelled dialog.
            Pet = petInfoWindow.Pet.Clone() as PetInfo;

            // Result None triggers a full re-analysis. For example, an analysisLevel setting of 0
            // gives LevelDA 1. The pet's details are also written to every file when a mandatory
            // field changed. Result OK only rewrites this file's pet info, and re-renders only if
            // that write returns true.
            if (petInfoWindow.Result == MessageBoxResult.None)
            {
                AnalysisSettings analysis = new AnalysisSettings()
                {
                    LevelDA = (ushort)(Settings.Default.analysisLevel + 1),
                    LevelST = (ushort)Settings.Default.analysisSTAnalysis,
                    ParamAge = PatientInfo.GetAgeLevelForShuma(petInfoWindow.Pet.Age, petInfoWindow.Pet.AgeUnit),
                };
                FilterSettings filter = ECGModule.GetFilterSettings();
                FileUtils.ReanalysisFile(File, petInfoWindow.Pet, analysis, filter, Settings.Default.longtermLead);

                if (petInfoWindow.IsModifiedMandatory == true)
                {
                    FileUtils.UpdateAllFilesPetInfo(petInfoWindow.Pet, true);
                }

                UpdateContentsView();
            }
            else if (petInfoWindow.Result == MessageBoxResult.OK)
            {
                if (petInfoWindow.IsModifiedMandatory == true || petInfoWindow.IsModifiedComplementary == true)
                {
                    if (FileUtils.UpdateFilePetInfoByUserOption(File, petInfoWindow.Pet) == true)
                    {
                        UpdateContentsView();
                    }
                }
            }
        }

        private void speedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before the page has loaded are ignored, so the first render
            // is the one in the Loaded handler.
            if (IsLoaded == false)
                return;
            UpdateContentsView();
        }

        private void gainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded == false)
                return;
            UpdateContentsView();
        }

        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            // Runs when an animation ends and sets the column to the target width. Without it the
            // column would not follow the animated panel width.
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget);
        }

        /// <summary>
        /// Checking collapses the panel from 336 to 0; unchecking expands it from 0 to 336. The
        /// target is stored before the animation starts, so the Completed handler can read it.
        /// </summary>
        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 0;
            sidePanel_Animation(336, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, 336);
        }

        private void sidePanel_Animation(double from, double to)
        {
            // Each call builds a new 0.2-second animation on the panel's Width. BeginAnimation
            // replaces any animation already running on that property.
            DoubleAnimation anim = new DoubleAnimation();
            anim.Duration = TimeSpan.FromSeconds(0.2);
            anim.From = from;
            anim.To = to;
            anim.Completed += CloseAnimation_Completed;
            sidePanel.BeginAnimation(DockPanel.WidthProperty, anim);
        }

        private void vetECGPreviewPage_KeyDown(object sender, KeyEventArgs e)
        {
            // F9 flips the debug flag that MakePreviewBitmaps receives and re-renders immediately.
            if (e.Key == Key.F9)
            {
                _isDebug = !_isDebug;
                UpdateContentsView();
            }
        }
    }
}
