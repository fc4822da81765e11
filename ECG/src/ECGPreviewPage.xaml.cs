/*
 * Shows a print preview of one recorded ECG file and decides what happens to that recording when
 * the user leaves. The caller sets File, Patient, StudyId, Execute, PrevPage and the saved menu
 * states before the page loads, and Loaded then renders the preview bitmaps into PreviewStack. In
 * Single mode OK only prints. In Batch mode OK and Cancel apply the auto print, export and store
 * settings, and may delete the study row and its file. Both buttons finish in
 * ReturnToRequestedPage, which restores the previous page and may then jump to the worklist or the
 * review page.
 */
using CommonLibs;
using ECG.FileFormat;
using ECG.Print;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ECG
{
    public partial class ECGPreviewPage : Page, Print.IPrintMenu
    {
        public Database.PatientInfo Patient { get; set; }
        public Database.FileListItem File { get; set; }
        public int StudyId { get; set; }
        /// <summary>
        /// File has the same value as Single. Batch is the zero value, so Execute is Batch unless
        /// the caller sets it.
        /// </summary>
        public enum RunMode { Batch, Single, File = Single }
        public RunMode Execute { get; set; }

        /// <summary>
        /// Holds one bitmap per preview page and is replaced on every UpdateContentsView call.
        /// </summary>
        List<RenderTargetBitmap> _previewBitmap;
        public event Print.IPrintMenu.Enabler SetEnable;
        public bool[] Enabled { get; set; }
        public bool[] Checked { get; set; }
        public object PrevPage { get; set; }
        /// <summary>
        /// ReturnToRequestedPage is the only place that raises GoBack here, and it always passes
        /// backAnnuciator as false.
        /// </summary>
        public delegate void GoBackHandler(bool[] enabled, bool[] check, object page, bool backAnnuciator = true);
        public event GoBackHandler GoBack;
        public delegate void GotoWorklist();
        public event GotoWorklist WorklistHandler;
        public delegate void GotoReviewPage(Database.PatientInfo info, Database.Study study);
        public event GotoReviewPage ReviewHandler;
        /// <summary>
        /// DeleteCurrentRecord sets this once the study row is removed. ReturnToReview checks it so
        /// a deleted study is not opened for review.
        /// </summary>
        bool _IsRecordDeleted;
        public ECGPreviewPage()
        {
            InitializeComponent();
            InitializeTheme();
            // Rendering waits for Loaded because File and Execute are properties the caller can
            // set only after the constructor returns.
            this.Loaded += ECGPreviewPage_Loaded;
        }

        private void ECGPreviewPage_Loaded(object sender, RoutedEventArgs e)
        {
            SetEnable?.Invoke(false);
            // OK reads as OK in Batch mode and as PRINT in Single mode.
            okButton.Content = Execute == RunMode.Batch ? Properties.Resources.OK : Properties.Resources.PRINT;
            UpdateContentsView();
            UpdateMenuStatus();
        }

 
        private void UpdateContentsView()
        {
            // Each call builds a fresh PrintService and regenerates every preview page. The stack
            // is cleared first so repeated calls replace the images instead of appending to them.
            // The 10-unit top and bottom margins leave 20 units between pages.
            PrintService ps = new PrintService(false);
            _previewBitmap = ps.MakePreviewBitmaps(File, false);

            PreviewStack.Children.Clear();
            foreach (var item in _previewBitmap)
            {
                Image image = new Image();
                image.Source = item;
                image.Margin = new Thickness(0, 10, 0, 10);
                PreviewStack.Children.Add(image);
            }
        }

        private void UpdateMenuStatus()
        {
            // This relies on enum order. Longterm2 locks speed but keeps gain adjustable, any
            // other period above None locks both, and None leaves both combo boxes as the XAML set
            // them.
            if (File.Period == RecordPeriodEnum.Longterm2)
            {
                speedComboBox.IsEnabled = false;
                gainComboBox.IsEnabled = true;
            }
            else if (File.Period > RecordPeriodEnum.None)
            {
                speedComboBox.IsEnabled = false;
                gainComboBox.IsEnabled = false;
            }
        }

        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        /// <summary>
        /// Fills the same resource keys as SetDarkTheme, so either theme supplies every name the
        /// XAML looks up. Only the values and the image folder differ.
        /// </summary>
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

        /// <summary>
        /// Chooses how AddResource reads its string: as a Color, as a brush, or as an image file
        /// name under the White or Black resource folder.
        /// </summary>
        private enum ResourceEnum
        {
            Color,
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color:
                    // The explicit cast unboxes the parsed object into a Color struct.
                    this.Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
                    break;
                case ResourceEnum.ColorBrush:
                    {
                        BrushConverter converter = new BrushConverter();
                        this.Resources.Add(name, converter.ConvertFrom(content));
                    }
                    break;
                case ResourceEnum.PngImageWhite:
                    {
                        ImageSourceConverter converter = new ImageSourceConverter();
                        // Builds a pack URI into this assembly's resources. For example,
                        // "bar-1836-x-64.png" resolves to …/Resources/White/bar-1836-x-64.png.
                        this.Resources.Add(name, converter.ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    }
                    break;
                case ResourceEnum.PngImageBlack:
                    {
                        ImageSourceConverter converter = new ImageSourceConverter();
                        this.Resources.Add(name, converter.ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Registers the same nine image keys for both themes; blackOrWhite only picks the folder.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            AddResource(blackOrWhite, "SidePanelOpen", "close-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInUncheck", "close-button-over.png");
            AddResource(blackOrWhite, "SidePanelClose", "open-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInCheck", "open-button-over.png");
            AddResource(blackOrWhite, "ButtonEU", "button-296-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-296-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-296-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-296-x-48-disable.png");
        }

        public void PrintMenuSelected()
        {

        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // Single mode only prints; the study and its file are never deleted on this path.
            if (Execute == RunMode.Single)
            {
                PrintService ps = new PrintService(false);
                ps.Print(File, false);
            }
            else
            {
                // Tells the no-export branch below whether a printout was made; if so, the file
                // stays on disk.
                bool printPerformed = false;
                if (Properties.Settings.Default.autoKeyPrintOut)
                {
                    printPerformed = true;
                    PrintService ps = new PrintService(false);
                    // The second argument is true exactly when auto-store is off.
                    ps.Print(File, !Properties.Settings.Default.autoKeyStore);
                }
                if (Properties.Settings.Default.autoKeyExport)
                {
                    // Deletion after a successful export is left to OnExportStatus. If
                    // IsExportable returns false, nothing is deleted in this pass.
                    Database.FileCollection fc = new Database.FileCollection { File };
                    if (FileUtils.IsExportable(fc, true))
                    {
                        FileExporter fexporter = new FileExporter
                        {
                            FileList = fc,
                            RetryQueueControl = this.retryQueue
                        };
                        fexporter.SendStatusHandler += OnExportStatus;
                        fexporter.Start(StudySendTriggerEnum.AutomaticAfterAcquisition, false);
                    }
                }
                else
                {
                    // Example: with auto-store off, print on and export off, this is
                    // DeleteCurrentRecord(false, false), which removes the study row but keeps the
                    // file. With print off, the file is deleted as well.
                    DeleteCurrentRecord(false, !printPerformed);
                }
            }
            // Runs as soon as Start returns, whatever OnExportStatus reports later.
            ReturnToRequestedPage();
        }

        // file export auto on event callback
        private void OnExportStatus(Database.FileListItem item, StudyStatusEnum status)
        {
            // Any status above Undefined is handled as a failure. Otherwise the export succeeded,
            // and DeleteCurrentRecord removes the record only if auto-store is off.
            if (status > StudyStatusEnum.Undefined)
            {
                // Dispatcher.Invoke runs this block on the page's UI thread. Creating the window
                // and touching other pages need that thread if the callback arrives from another
                // one.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    MessageWindow msgBox = new MessageWindow();
                    msgBox.Topmost = true;
                    msgBox.Title = Properties.Resources.NETWORKERROR;
                    msgBox.Image = MessageBoxImage.Information;
                    msgBox.Button = MessageWindowButton.OK;
                    msgBox.Message = Properties.Resources.EXPORTFAIL;

                    // A null item swaps the EXPORTFAIL message for CHECKEXPORT.
                    if (item == null)
                    {
                        msgBox.Message = Properties.Resources.CHECKEXPORT;
                    }

                    msgBox.Show();

                    // PrevPage is matched by its Title string to choose whose retry queue to
                    // refresh. Any other title refreshes nothing.
                    Page prevPage = this.PrevPage as Page;
                    if (prevPage.Title == "ECGPage")
                        (prevPage as ECGPage).RefreshRetryQueueControl();
                    else if (prevPage.Title == "DisclosurePage")
                        (prevPage as DisclosurePage).RefreshRetryQueueControl();
                }));
            }
            else        // Success
            {
                DeleteCurrentRecord(false, true);
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel in Batch mode forces removal of the study row and file even when auto-store
            // is on. In Single mode the recording is left alone.
            if (Execute == RunMode.Batch)
                DeleteCurrentRecord(true, true);
            ReturnToRequestedPage();
        }

        private void ReturnToRequestedPage()
        {

            // The previous page is always restored first. The auto-return setting may then move
            // on; values other than the three cases do nothing more.
            GoBack?.Invoke(Enabled, Checked, PrevPage, false);

            switch (Properties.Settings.Default.generalAutoReturn)
            {
                case (int)AutoReturnEnum.OFF:
                    break;
                case (int)AutoReturnEnum.WORKLIST:
                    WorklistHandler?.Invoke();
                    break;
                case (int)AutoReturnEnum.REVIEW:
                    ReturnToReview();
                    break;
            }
        }

        private void ReturnToReview()
        {
            // Review opens only for a stored recording that still exists. With auto-store off, or
            // after a deletion, it returns without raising ReviewHandler.
            if (!Properties.Settings.Default.autoKeyStore)
            {
                return;
            }
            if (_IsRecordDeleted)
            {
                return;
            }
            ReviewHandler?.Invoke(this.Patient, new Database.Study { Id = StudyId, PatientKey = this.Patient.Key, RecordTime = File.CreationTime, RecordFile = File.FileName, AccessNum = File.AccessNumber });
        }

        private void DeleteCurrentRecord(bool isForcedErase, bool isFileDelete = true)
        {
            // 강제 삭제(isForcedErase)이거나 자동저장 옵션이 꺼져 있을 때 
            if (isForcedErase == true || Properties.Settings.Default.autoKeyStore == false)
            {
                // 검사기록 제거
                List<Database.Study> deleteStudies = new List<Database.Study>();
                // The study row is identified by patient key, creation time, file name and access
                // number, not by StudyId.
                deleteStudies.Add(new Database.Study { PatientKey = this.Patient.Key, RecordTime = File.CreationTime, RecordFile = File.FileName, AccessNum = File.AccessNumber });
                Database.SecureSQLite3Interface.GetInstance().DeleteRecord(deleteStudies);
                // 파일 삭제
                if (isFileDelete == true)
                {
                    // Any failure to delete the file is swallowed. _IsRecordDeleted is still set
                    // below, because the study row is already gone.
                    try
                    {
                        FileInfo file = new FileInfo(File.FileName);
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
                _IsRecordDeleted = true;
            }
        }

        private void patientButton_Click(object sender, RoutedEventArgs e)
        {
            // Unchecked at once, so the toggle behaves like a push button.
            patientButton.IsChecked = false;
            ECG.Patient.PatientWindow editWindow = new ECG.Patient.PatientWindow();
            editWindow.IsNewButton = false;
            editWindow.IsUrgentCheckBox = true;
            editWindow.Patient = this.Patient;
            editWindow.IsFromFileInfo = true;
            editWindow.ShowDialog();
            // Patient takes a clone of the dialog's Patient for every result, before the result is
            // examined.
            this.Patient = editWindow.Patient.Clone() as Database.PatientInfo;
            // Result None takes the reanalysis path and OK only rewrites the patient info in the
            // file. Any other result changes nothing beyond Patient.
            if (editWindow.Result == System.Windows.MessageBoxResult.None)
            {
                // 재분석 수행
                AnalysisSettings analysisSetting = new AnalysisSettings
                {
                    LevelDA = (ushort)(Properties.Settings.Default.analysisLevel + 1),
                    LevelST = (ushort)Properties.Settings.Default.analysisSTAnalysis,
                    ParamAge = Database.PatientInfo.GetAgeLevelForShuma(editWindow.Patient.Age, editWindow.Patient.AgeUnit),
                };
                // LevelDA above is the stored setting plus one, so a stored 0 becomes 1. The file
                // is then reanalysed with the current filters and the configured long-term lead.
                FilterSettings filterSetting = ECGModule.GetFilterSettings();
                FileUtils.ReanalysisFile(File, editWindow.Patient, analysisSetting, filterSetting, Properties.Settings.Default.longtermLead);
                if (editWindow.IsModifiedMandatory)
                {
                    // A change to a mandatory field is also written to every file of this patient.
                    FileUtils.UpdateAllFilesPatientInfo(editWindow.Patient, true);
                }
                UpdateContentsView();
            }
            else if (editWindow.Result == System.Windows.MessageBoxResult.OK)
            {
                if (editWindow.IsModifiedMandatory || editWindow.IsModifiedComplementary)
                {
                    // The preview is redrawn only when the update reports true.
                    if (FileUtils.UpdateFilePatientInfoByUserOption(File, editWindow.Patient) == true)
                    {
                        UpdateContentsView();
                    }
                }
            }
        }

        private void speedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded skips selection changes raised while the XAML is still loading, before File
            // is set.
            if (this.IsLoaded)
                UpdateContentsView();
        }

        private void gainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
                UpdateContentsView();
        }

        /// <summary>
        /// Width the side panel column takes when the running animation completes; it is set before
        /// each animation starts.
        /// </summary>
        double _sidePanelWidthTarget;
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            // The animation moves only sidePanel.Width; the grid column is resized at the end. For
            // example, after closing it becomes 0, so the content area gains the 336 units.
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget);
        }

        /// <summary>
        /// Checked closes the panel (336 to 0) and Unchecked opens it (0 to 336).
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
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation();
            // 200 milliseconds; the arguments are days, hours, minutes, seconds and milliseconds.
            animation.Duration = new TimeSpan(0, 0, 0, 0, 200);
            animation.From = from;
            animation.To = to;
            animation.Completed += CloseAnimation_Completed;
            sidePanel.BeginAnimation(WidthProperty, animation);
        }
    }
}
