/*
 * Shows a live veterinary ECG on seven lead traces, records studies on demand and decides what
 * happens to each finished study. Wave packets from ECGModule.Dispatcher are put on a concurrent
 * queue by OnWaveData and drained into the WaveControls on every WPF rendering frame, while the
 * other module callbacks queue their UI updates through Dispatcher.BeginInvoke. The auto button,
 * or the F9 to F12 quick keys that toggle it, starts a booking with ECGModule.Recorder and a one
 * second timer, and unchecking it discards the booking unless the timer marked it expired. When
 * the recorder reports a finished study, OnRecordCompleted chooses print, export, delete, preview
 * or return from the stored quick key and the settings. Every module and port subscription added
 * in Page_Loaded is removed again in Page_Unloaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommonLibs;
using Database;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Print;

namespace ECG
{
    /// <summary>
    /// Interaction logic for VetECGPage.xaml
    /// </summary>
    public partial class VetECGPage : Page, IPrintMenu, INotifyPropertyChanged
    {
        /// <summary>
        /// Only the UnitGrid setter raises this, and the page is its own DataContext, so bindings
        /// to UnitGrid refresh through it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The only call shown is in Page_Loaded, which passes false.
        /// </summary>
        public event IPrintMenu.Enabler SetEnable;

        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }

        /// <summary>
        /// Set once in Page_Loaded from the current DPI scale; the setter raises PropertyChanged so
        /// bound elements pick up the new grid.
        /// </summary>
        public Rect UnitGrid
        {
            get { return _unitGrid; }
            set
            {
                _unitGrid = value;
                OnPropertyChanged(nameof(UnitGrid));
            }
        }

        /// <summary>
        /// Must be set before the page loads, because Page_Loaded reads Pet.Key to reload the
        /// record from the database. autoButton_Checked replaces it with the pet returned by the
        /// pet dialog.
        /// </summary>
        public PetInfo Pet { get; set; }
        /// <summary>
        /// Handed unchanged to ECGModule.Recorder.Booking when a recording starts.
        /// </summary>
        public PetWorklistItem WorkOrder { get; set; }

        /// <summary>
        /// Raised from OnRecordCompleted in Batch mode when no quick key is pending and the
        /// recordPreview setting is on.
        /// </summary>
        public delegate void PreviewSelected(PetInfo info, FileListItem item, int studyId, VetECGPreviewPage.RunMode mode);

        public event PreviewSelected PreviewHandler;

        /// <summary>
        /// Raised after an automatic record when generalAutoReturn selects WORKLIST.
        /// </summary>
        public delegate void GotoWorklist();

        public event GotoWorklist WorklistHandler;


        /// <summary>
        /// Raised by ReturnToReview, which skips it unless autoKeyStore is on.
        /// </summary>
        public delegate void GotoReviewPage(PetInfo info, Study study);

        public event GotoReviewPage ReviewHandler;

        /// <summary>
        /// Receives true when a recording starts, and false when it stops after a patient was
        /// entered or when the recorder completes a study.
        /// </summary>
        public delegate void RecordingStatus(bool isRecording);

        public event RecordingStatus RecordingHandler;

        /// <summary>
        /// Filled in Page_Loaded in the order I, II, III, aVR, aVL, aVF, V1; gain, speed and
        /// clearing are applied to every entry.
        /// </summary>
        private List<WaveControl> _waveControls = new List<WaveControl>();
        /// <summary>
        /// Ticks once a second while recording. Its Tag doubles as a flag: "expired" tells
        /// autoButton_Unchecked to keep the booking, null makes it discard.
        /// </summary>
        private DispatcherTimer _recordTimer = new DispatcherTimer();

        /// <summary>
        /// Order RA, LL, LA, V1 matters: OnLeadStatus casts each index 0 to 3 to LeadPositionEnum
        /// to compute that indicator's status.
        /// </summary>
        private List<LeadStatusControl> _lead = new List<LeadStatusControl>();

        /// <summary>
        /// Seconds shown on the recording clock. autoButton_Checked resets it, OnLeadStatus
        /// advances it by one per lead status callback, and recordTimer_Tick only reads it.
        /// </summary>
        private int _recordTickCount;

        private ECGSoundPlayer _sound = new ECGSoundPlayer();

        /// <summary>
        /// Tells AddResource whether content is a colour string or a PNG file name from the White
        /// or Black image folder.
        /// </summary>
        private enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack,
        }

        /// <summary>
        /// Records which quick key toggled the auto button, so OnRecordCompleted and OnExportStatus
        /// can pick the follow-up action; NONE means the normal auto path.
        /// </summary>
        public enum QuickKeyEnum
        {
            NONE=0,
            F9,
            F10,
            F11,
            F12
        }

        /// <summary>
        /// Lets OnWaveData add packets from whatever thread calls it while RenderWaves empties the
        /// queue on the UI thread.
        /// </summary>
        private ConcurrentQueue<ECGWaveData> _waveQueue = new ConcurrentQueue<ECGWaveData>();
        private QuickKeyEnum _quickKey;

        private Rect _unitGrid;
        /// <summary>
        /// Starts at 1024, the warm-up value per the comment in OnLeadStatus, so the QRS beep in
        /// OnQRS stays silent until a lead status of exactly 0 arrives.
        /// </summary>
        private ushort _leadstate = 1024;
        /// <summary>
        /// Last saturation value, kept with _leadstate for the lead status window.
        /// </summary>
        private byte _saturation = 0;

        /// <summary>
        /// Width the side panel had when closing began, used as the animation start.
        /// </summary>
        private double _sidePanelWidth;
        /// <summary>
        /// Width the side column is set to once the panel animation completes: 0 when closed, 336
        /// when opened.
        /// </summary>
        private double _sidePanelWidthTarget;

        /// <summary>
        /// True once a recording has a pet with an ID; autoButton_Unchecked reports a stop only
        /// then, so a cancelled pet dialog does not signal the end of a recording that never began.
        /// </summary>
        private bool _patientEntered = false;

        /// <summary>
        /// InitializeTheme runs after InitializeComponent and adds its brushes and images to this
        /// page's Resources; the one second timer interval is set here, before any recording.
        /// </summary>
        public VetECGPage()
        {
            this.Title = "ECGPage";
            this.ClipToBounds = true;
            this.IsHitTestVisible = true;
            this.DataContext = this;

            this.InitializeComponent();
            InitializeTheme();
            _recordTimer.Interval = TimeSpan.FromSeconds(1);
        }

        #region Event Handlers
        /// <summary>
        /// Order matters here: the pet is reloaded and the diagnosis set up before the wave
        /// callbacks are hooked, and the wave controls are listed before ApplySpeedGainSettings and
        /// ClearAllWaves loop over them.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetEnable?.Invoke(false);

            // Reloads the full pet record by key so the pacemaker flag and the pet control use the
            // stored values.
            Pet = SecureSQLite3Interface.GetInstance().ReadPetInfo(Pet.Key);

            ECGModule.Dispatcher.InitializeDiagnosis(Pet);  // Before binding waveform, need to be initialized QRS & HRV algorithms.

            _waveControls.Add(channelI);
            _waveControls.Add(channelII);
            _waveControls.Add(channelIII);
            _waveControls.Add(channelaVR);
            _waveControls.Add(channelaVL);
            _waveControls.Add(channelaVF);
            _waveControls.Add(channelV1);

            _lead.Add(leadRA);
            _lead.Add(leadLL);
            _lead.Add(leadLA);
            _lead.Add(leadV1);

            // Marks the V1 lead indicator as the veterinary variant.
            leadV1.isVet = true;

            // The DPI of this page's visual decides the on-screen size of the grid unit.
            DpiScale dpiScale = VisualTreeHelper.GetDpi(this);

            UnitGrid = Utils.GetUnitGrid(dpiScale);

            // Hook drawing event handler.
            System.Windows.Media.CompositionTarget.Rendering += RenderWaves;

            // Hook waveform and system event handler from ECGModule's
            ECGModule.Dispatcher.DispatchWaveData += this.OnWaveData;
            ECGModule.Dispatcher.DispatchLeadStatus += this.OnLeadStatus;
            ECGModule.Dispatcher.DispatchStartEvent += this.OnStartEvent;
            ECGModule.Dispatcher.DispatchHeartRate += this.OnHeartRate;
            ECGModule.Dispatcher.DispatchArrhythmia += this.OnArrhythmia;
            ECGModule.Dispatcher.DispatchQRS += this.OnQRS;
            ECGModule.Dispatcher.DispatchHRV += this.OnHRV;
            // Tells the dispatcher whether the pet has a pacemaker, taken from the reloaded
            // record.
            ECGModule.Dispatcher.IsEnabledPacemaker = Pet.Pacemaker;

            // Hook ECG recorder handler.
            ECGModule.Recorder.RecordCompleted += this.OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull += this.OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles += this.OnDeleteOldFiles;
            // Losing the selected port clears the traces; choosing a port also empties both data
            // stores through RestartECG.
            ekgModule.SelectedPortRemoved += this.ClearAllWaves;
            ekgModule.PortSelected += this.RestartECG;

            petControl.Pet = Pet;
            petControl.ClearDisclosure += this.NewDisclosure;

            // Stays disabled until OnWaveData decides enough data has arrived for a recording.
            autoButton.IsEnabled = false;
            // The recording clock is shown only while the auto button is checked.
            recordingTime.Visibility = autoButton.IsChecked ? Visibility.Visible : Visibility.Collapsed;

            _recordTimer.Tick += recordTimer_Tick;

            // Provide grid background differently from absolute system setting
            if (Properties.Settings.Default.displayBackground == 0)
            {
                // A displayBackground of 0 gives the magenta grid with black traces and dim gray
                // guides; any other value gives a black background with green traces.
                contentsGrid.Background = this.Resources["magentaGrid"] as DrawingBrush;
                (this.Resources["guideBrush"] as SolidColorBrush).Color = Colors.DimGray;
                (this.Resources["waveBrush"] as SolidColorBrush).Color = Colors.Black;
            }
            else
            {
                contentsGrid.Background = Brushes.Black;
                (this.Resources["guideBrush"] as SolidColorBrush).Color = Colors.YellowGreen;
                (this.Resources["waveBrush"] as SolidColorBrush).Color = Colors.SpringGreen;
            }

            // The demo sign is hidden here when demo display is off; OnLeadStatus makes it blink
            // when it is on.
            if (!Properties.Settings.Default.displayDemo) demoSign.Visibility = Visibility.Collapsed;

            ApplySpeedGainSettings();
            ApplyRealTimeDiagSetting();
            // When the module does not report its usual state, the page starts with cleared
            // traces, "---" heart rate and a disabled auto button.
            if (!ECGModule.IsUsual()) ClearAllWaves();

            SetFilterInfo();
        }

        /// <summary>
        /// Removes every subscription made in Page_Loaded so the module and port events stop
        /// calling into a page that has left the tree.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Media.CompositionTarget.Rendering -= RenderWaves;
            _recordTimer.Tick -= recordTimer_Tick;
            petControl.ClearDisclosure -= this.NewDisclosure;
            ECGModule.Dispatcher.DispatchWaveData -= this.OnWaveData;
            ECGModule.Dispatcher.DispatchLeadStatus -= this.OnLeadStatus;
            ECGModule.Dispatcher.DispatchStartEvent -= this.OnStartEvent;
            ECGModule.Dispatcher.DispatchHeartRate -= this.OnHeartRate;
            ECGModule.Dispatcher.DispatchArrhythmia -= this.OnArrhythmia;
            ECGModule.Dispatcher.DispatchQRS -= this.OnQRS;
            ECGModule.Dispatcher.DispatchHRV -= this.OnHRV;
            ECGModule.Recorder.RecordCompleted -= this.OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull -= this.OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles -= this.OnDeleteOldFiles;
            ekgModule.SelectedPortRemoved -= this.ClearAllWaves;
            ekgModule.PortSelected -= this.RestartECG;
        }

        /// <summary>
        /// Runs when a port is selected: the traces are cleared, then DStore and EStore are emptied
        /// so data from the previous port is not reused.
        /// </summary>
        private void RestartECG()
        {
            this.ClearAllWaves();
            ECGModule.DStore.Clear();
            ECGModule.EStore.Clear();
        }

        /// <summary>
        /// Acts only when the pet control asks for a clear; false leaves stores and traces
        /// untouched.
        /// </summary>
        private void NewDisclosure(bool isClear)
        {
            if (isClear)
            {
                ECGModule.DStore.Clear();
                ECGModule.EStore.Clear();
                ClearAllWaves();
            }
        }

        /// <summary>
        /// Runs once per WPF rendering frame on the UI thread and drains the whole queue, so
        /// packets never build up between frames. Each packet must carry at least seven value
        /// arrays, indexed 0 to 6 in the same lead order as _waveControls.
        /// </summary>
        private void RenderWaves(object sender, EventArgs e)
        {
            while (_waveQueue.Count > 0)
            {
                ECGWaveData wave;
                // TryDequeue can still fail after the count check, in which case the loop simply
                // tests the count again.
                if (_waveQueue.TryDequeue(out wave))
                {
                    channelI.DrawData(wave.Values[0], true);
                    channelII.DrawData(wave.Values[1], true);
                    channelIII.DrawData(wave.Values[2], true);
                    channelaVR.DrawData(wave.Values[3], true);
                    channelaVL.DrawData(wave.Values[4], true);
                    channelaVF.DrawData(wave.Values[5], true);
                    channelV1.DrawData(wave.Values[6], true);
                }
            }
        }

        /// <summary>
        /// Invalid packets are dropped before they reach the queue. The check that follows only
        /// ever enables the auto button; ClearAllWaves is what disables it again.
        /// </summary>
        public void OnWaveData(ECGWaveData wave)
        {
            if (!wave.IsValid)
                return;

            _waveQueue.Enqueue(wave);
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (ECGModule.IsUsual())
                {
                    // With recordPreAcquisition 5 the required size is 6, so DStore.GetSize() must
                    // reach 7 before a short recording can start.
                    long requiredBufferSize = Properties.Settings.Default.recordPreAcquisition + 1;

                    // A recordTime setting above 1 enables the button at the first valid packet,
                    // without waiting for stored data.
                    if (Properties.Settings.Default.ecgRecordTime > 1)
                    {
                        autoButton.IsEnabled = true;
                    }
                    else
                    {
                        if (ECGModule.DStore.GetSize() > requiredBufferSize) autoButton.IsEnabled = true;
                    }
                }
            }));
        }

        /// <summary>
        /// The lead and saturation values are stored on the calling thread for OnQRS and the lead
        /// window, and each call also advances the recording clock by one.
        /// </summary>
        public void OnLeadStatus(ushort lead, byte saturation)
        {
            _leadstate = lead;
            _saturation = saturation; 
            _recordTickCount++;

            // Example: lead 8 with recordLeadFault on plays the fault sound; lead 1024 stays
            // silent even with a non-zero saturation, because the inner check needs both.
            if (lead != 0 || saturation !=0)                          // If leadstate value is not zero, it means lead-off or weak
            {
                if (lead != 1024 && Properties.Settings.Default.recordLeadFault)  // but 1024 is not lead-off status, just warm-up status
                    _sound.Play(ECGSoundPlayer.Sound.FAULT);
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Four iterations, one per entry of _lead.
                for (int i = 0; i < 4; i++)
                {
                    _lead[i].Status = Utils.GetLeadStatus((LeadPositionEnum)i, lead, saturation);
                }

                if (Properties.Settings.Default.displayDemo)
                {
                    // Each callback flips the demo sign between visible and collapsed, which makes
                    // it blink while demo display is on.
                    if (demoSign.Visibility == Visibility.Collapsed) demoSign.Visibility = Visibility.Visible;
                    else if (demoSign.Visibility == Visibility.Visible) demoSign.Visibility = Visibility.Collapsed;
                }
                else
                {
                    demoSign.Visibility = Visibility.Collapsed;
                }
            }));
        }

        /// <summary>
        /// A start event from the module checks the auto button, which runs autoButton_Checked and
        /// begins a recording; a false event is ignored.
        /// </summary>
        public void OnStartEvent(bool start)
        {
            if (start)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (!autoButton.IsChecked) autoButton.IsChecked = true;
                }));
            }
        }

        /// <summary>
        /// The number is replaced by "---" while the module is not in its usual state.
        /// </summary>
        public void OnHeartRate(int hr)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                heartRateTextBlock.Text = ECGModule.IsUsual() ? hr.ToString() : "---";
            }));
        }

        /// <summary>
        /// Making the text visible here overrides the Hidden state set by ApplyRealTimeDiagSetting
        /// as soon as a result arrives.
        /// </summary>
        public void OnArrhythmia(int arr, ECGWaveData wave)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                diagnosisTextBlock.Visibility = Visibility.Visible;
                diagnosisTextBlock.Text = ECGModule.IsUsual() ? Utils.DiagnosisLabelFrom((ArrhythmiaEnumVet)arr) : "---";
            }));
        }

        /// <summary>
        /// Beeps only when the setting is on, a beat was detected and the last lead state was
        /// exactly 0; the sound plays on a pool task so the caller is not held up.
        /// </summary>
        public void OnQRS(bool qrs)
        {
            if (Properties.Settings.Default.recordQRSSound && qrs && _leadstate == 0)
            {
                Task.Run(() =>
                {
                    _sound.Play(ECGSoundPlayer.Sound.QRS);
                });
            }
        }

        public void OnHRV(bool hrv)
        {
        }

        #endregion
        #region UI Components' Event Handlers

        /// <summary>
        /// Applies the target as a star weight, so 336 is a proportion against the other star
        /// columns rather than pixels; 0 collapses the column.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget, GridUnitType.Star);
        }

        /// <summary>
        /// Checking closes the panel: it animates from the current column width, divided by the DPI
        /// scale, down to 0. Example: ActualWidth 504 at scale 1.5 starts the animation at 336.
        /// </summary>
        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            _sidePanelWidth = sidePanelColumn.ActualWidth;
            _sidePanelWidthTarget = 0;
            sidePanel_Animation(_sidePanelWidth / dpi.DpiScaleX, _sidePanelWidthTarget);
        }

        /// <summary>
        /// Unchecking opens the panel from 0 to 336.
        /// </summary>
        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, _sidePanelWidthTarget);
        }

        /// <summary>
        /// Each call builds a new 0.2 second Width animation whose completion sets the column width
        /// to _sidePanelWidthTarget.
        /// </summary>
        private void sidePanel_Animation(double from, double to)
        {
            DoubleAnimation anim = new DoubleAnimation();
            anim.Duration = new Duration(TimeSpan.FromSeconds(0.2));
            anim.From = from;
            anim.To = to;
            anim.Completed += this.CloseAnimation_Completed;
            sidePanel.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        /// <summary>
        /// A recording needs a pet with an ID. If none is set, the pet dialog is shown first;
        /// cancelling it unchecks the button, which runs autoButton_Unchecked with a null timer
        /// tag.
        /// </summary>
        private void autoButton_Checked(object sender, RoutedEventArgs e)
        {
            // True when Pet or PetId is null or PetId is empty, since the lifted comparison is
            // false for null.
            if (!(Pet?.PetId?.Length > 0))
            {
                PetWindow petDlg = new PetWindow() { Pet = this.Pet };
                petDlg.ShowDialog();

                if (petDlg.Result != MessageBoxResult.OK) {
                    _patientEntered = false;
                    autoButton.IsChecked = false;
                    return;
                }
                petControl.UpdatePetTitle(petDlg.Pet);
                this.Pet = petDlg.Pet;
                ECGModule.Pet = petDlg.Pet;
                // The diagnosis algorithms are set up again for the newly entered pet, as
                // Page_Loaded does for the loaded one.
                ECGModule.Dispatcher.InitializeDiagnosis(Pet);
            }
            _patientEntered = true;

            autoButton.Content = Properties.Resources.STOP;
            recordingTime.Visibility = Visibility.Visible;
            recordTimeComboBox.IsEnabled = false;

            _recordTickCount = 0;
            DateTime recordTime = Utils.Truncate(DateTime.Now);
            // Selection 0 includes pre-acquired data: with recordPreAcquisition 10 the clock
            // starts at 9 and the record time is moved 9 seconds earlier, so the booking covers
            // samples already held. A setting of 0 gives -1, which the tick shows as READY.
            if (recordTimeComboBox.SelectedIndex == 0)
            {
                _recordTickCount = Properties.Settings.Default.recordPreAcquisition - 1;
                recordTime = recordTime.AddSeconds(-_recordTickCount);
            }
            // The combo index is cast straight to RecordPeriodEnum, so item order must match the
            // enum.
            ECGModule.Recorder.Booking(this.Pet, recordTime, (RecordPeriodEnum)recordTimeComboBox.SelectedIndex, WorkOrder);
            _recordTimer.Start();
            RecordingHandler?.Invoke(true);
            this.petControl.IsEnabled = false;
        }

        /// <summary>
        /// Runs for every uncheck: STOP, quick keys, cancelled pet dialog, ClearAllWaves and timer
        /// expiry. Only the expired case keeps the booking.
        /// </summary>
        private void autoButton_Unchecked(object sender, RoutedEventArgs e)
        {
            autoButton.Content = Properties.Resources.AUTO;
            recordingTime.Visibility = Visibility.Collapsed;
            recordTimeComboBox.IsEnabled = true;
            this.petControl.IsEnabled = true;
            if (_patientEntered) RecordingHandler?.Invoke(false);
            _recordTimer.Stop();

            recordingTime.Text = Properties.Resources.READY;

            // To discard unsaved recording file
            if (_recordTimer.Tag == null)
            {
                // The tag holds "expired" only when recordTimer_Tick saw DoJob report the time
                // over. A STOP press, a quick key pressed while recording, a cancelled pet dialog
                // and ClearAllWaves all arrive here with a null tag. No study follows, so no quick
                // key is left for the next recording.
                ECGModule.Recorder.DiscardBooking();
                _quickKey = QuickKeyEnum.NONE;
            }

            // Reset so the next recording starts with a null tag and is discarded unless it also
            // expires.
            _recordTimer.Tag = null;
        }

        /// <summary>
        /// Displays the clock while the count is within the period limit; once it is past the
        /// limit, asks the recorder on each tick whether the job has finished.
        /// </summary>
        private async void recordTimer_Tick(object sender, EventArgs e)
        {
            // recordTimer has 2 purposes, one is periodic record expression and another is countdown
            int recordLimit = Utils.SecondsFrom((RecordPeriodEnum)recordTimeComboBox.SelectedIndex);
            if (_recordTickCount <= recordLimit)
            {
                // The escaped colon is required by TimeSpan custom formats. Example: a count of 75
                // shows 01:15, and a negative count shows READY.
                recordingTime.Text = _recordTickCount < 0 ? Properties.Resources.READY : TimeSpan.FromSeconds(_recordTickCount).ToString("mm\\:ss");
            }
            else
            {
                // The await lets further ticks arrive while DoJob is still running.
                bool isTimeOver = await ECGModule.Recorder.DoJob(_recordTimer, true);
                if (isTimeOver)
                {
                    _recordTimer.Stop();
                    // The tag must be set before unchecking, because autoButton_Unchecked runs at
                    // once and reads it to decide whether to discard.
                    _recordTimer.Tag = "expired";
                    autoButton.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// The pet record and file list item are built on the calling thread, and the follow-up
        /// runs on the UI thread. F12 prints, then removes the database entry but keeps the file;
        /// F11 exports and leaves deletion to OnExportStatus; F10 only clears the key; F9 and NONE
        /// take the settings-driven path.
        /// </summary>
        private void OnRecordCompleted(Study study)
        {
            SecureSQLite3Interface db = SecureSQLite3Interface.GetInstance();
            PetInfo info = db.ReadPetInfo(study.PatientKey);

            FileListItem item = new FileListItem()
            {
                ID = info.PetId,
                Key = info.Key,
                FirstName = info.Name,
                LastName = info.Client,
                BirthDate = info.Birthday.ToString(Utils.GetDateFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat)),
                Sex = Utils.GenderLabelFrom(info.Gender),
                FileName = study.RecordFile,
                CreationTime = study.RecordTime,
                AccessNumber = study.AccessNum,
                Period = study.Period
            };

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                RecordingHandler?.Invoke(false);

                if (_quickKey == QuickKeyEnum.F12)
                {
                    PrintService ps = new PrintService(true);
                    ps.Print(item, true);
                    DeleteCurrentRecord(item, false);
                    _quickKey = QuickKeyEnum.NONE;
                }
                else if (_quickKey == QuickKeyEnum.F11)
                {
                    // _quickKey is left as F11 for an export; OnExportStatus reads it to decide on
                    // deletion and then resets it.
                    FileCollection fileList = new FileCollection() {item};
                    // If the item cannot be exported no status callback will follow, so the key is
                    // cleared here instead.
                    if (FileUtils.IsExportable(fileList, true))
                    {
                        FileExporter exporter = new FileExporter() { FileList = fileList, RetryQueueControl = this.retryQueue };
                        exporter.SendStatusHandler += this.OnExportStatus;
                        exporter.Start(StudySendTriggerEnum.QuickKey, true);
                    }
                    else
                    {
                        _quickKey = QuickKeyEnum.NONE;
                    }
                }
                else if (_quickKey == QuickKeyEnum.F10)
                {
                    _quickKey = QuickKeyEnum.NONE;
                }
                else
                {
                    // When preview is on, the preview page handles the study and none of the auto
                    // print, export, store or return steps run.
                    if (Properties.Settings.Default.recordPreview)
                    {
                        PreviewHandler?.Invoke(info, item, study.Id, VetECGPreviewPage.RunMode.Batch);
                    }
                    else
                    {
                        bool isAlreadyPrinted = false;
                        if (Properties.Settings.Default.autoKeyPrintOut)
                        {
                            isAlreadyPrinted = true;
                            PrintService ps = new PrintService(true);
                            // The second argument is the negation of autoKeyStore.
                            ps.Print(item, !Properties.Settings.Default.autoKeyStore);
                        }
                        if (Properties.Settings.Default.autoKeyExport)
                        {
                            FileCollection fileList = new FileCollection() { item };
                            if (FileUtils.IsExportable(fileList, true))
                            {
                                FileExporter exporter = new FileExporter() { FileList = fileList, RetryQueueControl = this.retryQueue };
                                exporter.SendStatusHandler += this.OnExportStatus;
                                exporter.Start(StudySendTriggerEnum.AutoKey, true);
                            }
                        }
                        else
                        {
                            // Runs only when export is off. Example: print on, store off, export
                            // off removes the database entry but keeps the printed file, since
                            // isFileDelete is false.
                            if (!Properties.Settings.Default.autoKeyStore) DeleteCurrentRecord(item, !isAlreadyPrinted);
                        }

                        // Return to worklist windows
                        switch (Properties.Settings.Default.generalAutoReturn)
                        {
                            case (int)AutoReturnEnum.WORKLIST:
                                WorklistHandler?.Invoke();
                                break;

                            case (int)AutoReturnEnum.REVIEW:
                                ReturnToReview(info, study);
                                break;
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Any status ordered after COMPLETED counts as a failure; success may delete the study
        /// depending on the transfer type. The quick key is cleared at the end on both paths.
        /// </summary>
        private void OnExportStatus(FileListItem item, CommonLibs.StudyStatusEnum status)
        {
            if (status > CommonLibs.StudyStatusEnum.COMPLETED)
            {
                // Invoke blocks the calling thread until the message window has been shown on the
                // UI thread.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    MessageWindow msg = new MessageWindow() { Topmost = true, Title = Properties.Resources.NETWORKERROR, Image = MessageBoxImage.Asterisk, Button = MessageWindowButton.OK, Message = Properties.Resources.EXPORTFAIL };
                    // A null item switches the text to the general export check message.
                    if (item == null) msg.Message = Properties.Resources.CHECKEXPORT;
                    msg.Show();

                }));
            }
            else
            {
                // For USB export only an F11 recording is deleted; for other transfer types
                // deletion follows fileDeleteAfterExportServer.
                if (Properties.Settings.Default.fileExport == (int)DataTransferType.Export_USB)
                {
                    if (_quickKey == QuickKeyEnum.F11)                                          // F11 quick key need to do delete action
                    {
                        DeleteCurrentRecord(item, true);                                        // Must be delete for file & database information
                    }
                }
                else
                {
                    if (Properties.Settings.Default.fileDeleteAfterExportServer)
                    {
                        DeleteCurrentRecord(item, true);
                    }
                }
            }
            _quickKey = QuickKeyEnum.NONE;
        }

        /// <summary>
        /// Skips the review page when autoKeyStore is off, the setting under which the auto path
        /// may delete the study.
        /// </summary>
        private void ReturnToReview(PetInfo info, Study study)
        {
            if (!Properties.Settings.Default.autoKeyStore) return;

            ReviewHandler?.Invoke(info, study);
        }

        /// <summary>
        /// Deletes the study's database entry, matched by this page's Pet.Key and the item's time,
        /// file and access number, and the file itself when isFileDelete is true. Any exception
        /// from the file delete is swallowed, so the database deletion stands either way.
        /// </summary>
        private void DeleteCurrentRecord(FileListItem item, bool isFileDelete = true)
        {
            List<Study> studies = new List<Study>()
            {
                new Study()
                {
                    PatientKey = Pet.Key,
                    RecordTime = item.CreationTime,
                    RecordFile = item.FileName,
                    AccessNum = item.AccessNumber
                }
            };

            SecureSQLite3Interface.GetInstance().DeleteRecord(studies);

            if (isFileDelete)
            {
                try
                {
                    FileInfo fi = new FileInfo(item.FileName);
                    fi.Delete();
                }
                catch { }
            }
        }

        // Save configure information
        private void recordTimeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Persists the application settings on every selection change.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The combo index is cast to SignalGainEnum, so item order must match the enum; the new
        /// gain goes to all seven traces through the dispatcher, then settings are saved.
        /// </summary>
        private void gainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SignalGainEnum gain = (SignalGainEnum)gainComboBox.SelectedIndex;
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                foreach(WaveControl wc in _waveControls)
                {
                    wc.Gain = gain;
                }
            }));
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Same pattern as gain: the index is cast to PaperSpeedEnum and applied to every trace
        /// before settings are saved.
        /// </summary>
        private void speedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PaperSpeedEnum speed = (PaperSpeedEnum)speedComboBox.SelectedIndex;

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                foreach (WaveControl wc in _waveControls)
                {
                    wc.Speed = speed;
                }
            }));
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Reads the saved gain and speed and queues them for every trace; it relies on
        /// _waveControls being filled, as Page_Loaded does before calling it.
        /// </summary>
        private void ApplySpeedGainSettings()
        {
            SignalGainEnum gain = (SignalGainEnum)Properties.Settings.Default.ecgGain;
            PaperSpeedEnum speed = (PaperSpeedEnum)Properties.Settings.Default.ecgSpeed;
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                foreach (WaveControl wc in _waveControls)
                {
                    wc.Speed = speed;
                    wc.Gain = gain;
                }
            }));
        }

        /// <summary>
        /// Queued on the dispatcher, so it can be called from port events as well as from
        /// Page_Loaded. The auto button stays disabled until OnWaveData sees data again.
        /// </summary>
        private void ClearAllWaves()
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                _waveControls.ForEach(delegate (WaveControl c)
                {
                    c.ClearWave();
                });

                ApplyRealTimeDiagSetting();
                heartRateTextBlock.Text = "---";
                autoButton.IsEnabled = false;
                if (autoButton.IsChecked)
                {
                    // Unchecking runs autoButton_Unchecked at once, which discards the booking and
                    // writes READY; the next lines then override that to show DISCARDED.
                    autoButton.IsChecked = false;
                    _recordTimer.Tag = null;        // To discard unsaved recording file
                    recordingTime.Visibility = Visibility.Visible;
                    recordingTime.Text = Properties.Resources.DISCARDED;
                }
            }));
        }

        /// <summary>
        /// Shows INITIALIZING, but hides it when real-time analysis is off or the selected port is
        /// an empty string. A null port leaves it visible, because the lifted comparison is false.
        /// </summary>
        private void ApplyRealTimeDiagSetting()
        {
            diagnosisTextBlock.Text = Properties.Resources.INITIALIZING;
            diagnosisTextBlock.Visibility = Visibility.Visible;
            if (Properties.Settings.Default.analysisRealTime == 0 || Properties.Settings.Default.selectedPort?.Length == 0)
            {
                diagnosisTextBlock.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        /// <summary>
        /// Divides design pixel sizes by the DPI scale. Example: the 560 wide diagnosis border
        /// becomes about 373 at scale 1.5.
        /// </summary>
        private void InitializeLayout()
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            // Diagnosis information
            diagnosisBorder.Width = 560 / dpi.DpiScaleX;
            diagnosisBorder.Height = 48 / dpi.DpiScaleY;
            diagnosisBorder.CornerRadius = new CornerRadius(20 / dpi.DpiScaleX);
            diagnosisTextBlock.FontSize = 24 / dpi.DpiScaleY;

            // Side panel open/close button
            sidePanelButton.Margin = Utils.NewScaledThickness(this, 56, 4, 0, 4);

            // Heart rate window
            heartRateBox.CornerRadius = new CornerRadius(12 / dpi.DpiScaleY);
            heartRateBox.Margin = Utils.NewScaledThickness(this, 20, 20, 20, 0);
            heartRateBox.Height = 160 / dpi.DpiScaleY;
            heartRateTextBlock.FontSize = 112 / dpi.DpiScaleX;
            bpmTextBlock.FontSize = 28 / dpi.DpiScaleX;
            bpmTextBlock.Margin = Utils.NewScaledThickness(this, 0, 123, 0, 0);  // 3 dpi resolution precisely bottom margin error is solved

            // Lead information
            leadBox.Height = 224 / dpi.DpiScaleY;
            leadBox.Margin = Utils.NewScaledThickness(this, 20, 8, 20, 0);
            leadTitleBD.CornerRadius = new CornerRadius(12 / dpi.DpiScaleX, 12 / dpi.DpiScaleY, 0, 0);
            leadTitleBD.Margin = Utils.NewScaledThickness(this, 4, 4, 4, 0);
            leadTitle.FontSize = 20 / dpi.DpiScaleY;

            // Auto button
            autoButton.Width = 296 / dpi.DpiScaleX;
            autoButton.Height = 104 / dpi.DpiScaleY;
            autoButton.Margin = Utils.NewScaledThickness(this, 20, 24, 20, 0);
            autoButton.ContentSize = 48 / dpi.DpiScaleX;
            autoButton.ContentPadding = Utils.NewScaledThickness(this, 60, 16, 112, 16);


            // ComboBoxes
            InitializeComboBoxLayout(recordTimeComboBox, 20, 13, 20, 22, 40);
            InitializeComboBoxLayout(gainComboBox, 20, 259, 20, 22, 40);
            InitializeComboBoxLayout(speedComboBox, 20, 8, 20, 22, 40);

            // Filter information
            filterBox.Height = 224 / dpi.DpiScaleY;
            filterBox.Margin = Utils.NewScaledThickness(this, 20, 8, 20, 0);
            filterTitleBD.CornerRadius = new CornerRadius(12 / dpi.DpiScaleX, 12 / dpi.DpiScaleY, 0, 0);
            filterTitleBD.Margin = Utils.NewScaledThickness(this, 4, 4, 4, 0);
            filterTitle.FontSize = 20 / dpi.DpiScaleY;

            baseTextBlock.FontSize = 18 / dpi.DpiScaleX;
            lpfTextBlock.FontSize = 18 / dpi.DpiScaleX;
            acTextBlock.FontSize = 18 / dpi.DpiScaleX;
            emgTextBlock.FontSize = 18 / dpi.DpiScaleX;

            baseValBlock.FontSize = 18 / dpi.DpiScaleX;
            lpfValBlock.FontSize = 18 / dpi.DpiScaleX;
            acValBlock.FontSize = 18 / dpi.DpiScaleX;
            emgValBlock.FontSize = 18 / dpi.DpiScaleX;
        }

        private void InitializeComboBoxLayout(ComboBox cb, double left, double top, double right, double fontSize, double height)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            cb.Margin = Utils.NewScaledThickness(this, left, top, right, 0);
            cb.FontSize = fontSize / dpi.DpiScaleY;
            cb.Height = height / dpi.DpiScaleY;
        }

        /// <summary>
        /// Picks the colour and icon set once, from Utils.IsDarkMode, when the page is constructed.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        /// <summary>
        /// Colours are parsed by BrushConverter; images are loaded from pack URIs inside the ECG
        /// assembly's Resources/White or Resources/Black folder.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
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
            }
        }

        /// <summary>
        /// The white and dark themes add the same resource keys with different values, so either
        /// one fills the same set of names.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "BoardBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#d9e1e7");

            AddResource(ResourceEnum.ColorBrush, "HeartRateBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "HeartRateTxtBrush", "#ff8400");

            AddResource(ResourceEnum.ColorBrush, "LeadBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "AutoDefaultBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "AutoDisableBrush", "#d9e1e7");

            AddResource(ResourceEnum.ColorBrush, "LeadTitleBkBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "LeadTxtBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");

            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "BoardBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");

            AddResource(ResourceEnum.ColorBrush, "HeartRateBoxBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "HeartRateTxtBrush", "#ffa200");

            AddResource(ResourceEnum.ColorBrush, "LeadBoxBkBrush", "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "AutoDefaultBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "AutoDisableBrush", "#565b6a");

            AddResource(ResourceEnum.ColorBrush, "LeadTitleBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "LeadTxtBrush", "#b1b8cc");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#161921");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#161921");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#1c202a");

            AddIconImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Uses the same file names for both themes; only the folder chosen by AddResource differs.
        /// </summary>
        private void AddIconImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            AddResource(blackOrWhite, "SidePanelOpen", "close-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInUncheck", "close-button-over.png");
            AddResource(blackOrWhite, "SidePanelClose", "open-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInCheck", "open-button-over.png");
            AddResource(blackOrWhite, "AutoIconEU", "button-296-x-104-default.png");
            AddResource(blackOrWhite, "AutoIconOU", "button-296-x-104-over.png");
            AddResource(blackOrWhite, "AutoIconEC", "button-296-x-104-select.png");
            AddResource(blackOrWhite, "AutoIconOC", "button-296-x-104-over-stop.png");
            AddResource(blackOrWhite, "AutoIconD", "button-296-x-104-disable.png");
        }

        public void PrintMenuSelected()
        {
        }

        /// <summary>
        /// Opens a modal window built from the most recent lead state and saturation.
        /// </summary>
        private void lead_Clicked(object sender, RoutedEventArgs e)
        {
            VetLeadStatusWindow lsw = new VetLeadStatusWindow(_leadstate, _saturation);
            lsw.ShowDialog();
        }

        private void OnStorageMightbeFull()
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // The storage warning closes itself after 3000 ms.
                MessageWindow msg = new MessageWindow() { Topmost = true, TimeOutMs = 3000, Title = Properties.Resources.SYSTEM, Image = MessageBoxImage.Asterisk, Button = MessageWindowButton.OK, Message = Properties.Resources.STORAGEFULL };
                msg.Show();
            }));
        }

        private void OnDeleteOldFiles()
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                MessageWindow msg = new MessageWindow() { Topmost = true, TimeOutMs = 3000, Title = Properties.Resources.SYSTEM, Image = MessageBoxImage.Exclamation, Button = MessageWindowButton.OK, Message = Properties.Resources.DELETEOLDFILES };
                msg.Show();
            }));
        }

        public void ProcessF8Key()
        {
            // Opens the pet control as if it had been clicked, with no mouse event arguments.
            petControl.EventMouseDown(this, null);
        }

        /// <summary>
        /// The key is stored before toggling because toggling runs the Checked or Unchecked handler
        /// at once; during a recording the press stops and discards it.
        /// </summary>
        public void ProcessF9Key()
        {
            // The key is stored before toggling because toggling runs the Checked or Unchecked
            // handler at once. Pressed during a recording, it stops and discards that recording,
            // and the discard clears the value.
            _quickKey = QuickKeyEnum.F9;
            autoButton.IsChecked = !autoButton.IsChecked;
        }

        /// <summary>
        /// Same pattern as F9: when the study completes, F10 leaves it stored and only clears the
        /// key.
        /// </summary>
        public void ProcessF10Key()
        {
            _quickKey = QuickKeyEnum.F10;
            autoButton.IsChecked = !autoButton.IsChecked;
        }
        /// <summary>
        /// F11 makes the finished study go straight to export, and after a USB export it is
        /// deleted.
        /// </summary>
        public void ProcessF11Key()
        {
            _quickKey = QuickKeyEnum.F11;
            autoButton.IsChecked = !autoButton.IsChecked;
        }
        /// <summary>
        /// F12 makes the finished study print at once, then removes its database entry.
        /// </summary>
        public void ProcessF12Key()
        {
            _quickKey = QuickKeyEnum.F12;
            autoButton.IsChecked = !autoButton.IsChecked;
        }

        /// <summary>
        /// Every muscle filter value other than OFF_Muscle is shown as ON.
        /// </summary>
        private void SetFilterInfo()
        {
            baseValBlock.Text = Utils.BaseString(Properties.Settings.Default.filterBase);
            lpfValBlock.Text = Utils.LPFString(Properties.Settings.Default.filterLPF);
            acValBlock.Text = Utils.ACString(Properties.Settings.Default.filterAC);
            emgValBlock.Text = Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.OFF_Muscle ? Properties.Resources.OFF:Properties.Resources.ON;
        }

        /// <summary>
        /// Lets other pages ask the retry queue control to refresh its status.
        /// </summary>
        public void RefreshRetryQueueControl()
        {
            retryQueue.UpdateStatus();
        }
    }
}
