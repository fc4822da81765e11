/*
 * Drives a live twelve-channel wave screen and the recording workflow around it. Wave,
 * lead-status, heart-rate, arrhythmia, QRS and start events from ECGModule.Dispatcher may arrive
 * off the UI thread. Waves are queued and drained on each render frame, and the other events are
 * marshalled with Dispatcher.BeginInvoke. Checking autoButton books a recording with
 * ECGModule.Recorder. A one-second timer, whose count is advanced by lead-status events, decides
 * when DoJob runs. RecordCompleted then goes to OnRecordCompleted, which uses _quickKey or the
 * auto-key settings to print, export, delete, preview or navigate. Subscriptions made in
 * Page_Loaded are removed in Page_Unloaded.
 */
using CommonLibs;
using Database;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Print;
using ECG.Properties;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ECG
{
    public partial class ECGPage : System.Windows.Controls.Page, IPrintMenu, INotifyPropertyChanged
    {
        /// <summary>
        /// Must be set before the page loads, because Page_Loaded reloads it from the database by
        /// Patient.Key; a null Patient throws there.
        /// </summary>
        public Database.PatientInfo Patient { get; set; }
        public Database.WorklistItem WorkOrder { get; set; }
        /// <summary>
        /// Raised from OnRecordCompleted when previewing is on, with the finished study's file item
        /// and id, so the host can show the preview page in Batch mode.
        /// </summary>
        public delegate void PreviewSelected(Database.PatientInfo info, Database.FileListItem item, int studyId, ECGPreviewPage.RunMode mode);
        public event PreviewSelected PreviewHandler;
        public delegate void GotoWorklist();
        public event GotoWorklist WorklistHandler;
        public delegate void GotoReviewPage(Database.PatientInfo info, Database.Study study);
        public event GotoReviewPage ReviewHandler;
        public delegate void RecordingStatus(bool isRecording);
        public event RecordingStatus RecordingHandler;

        /// <summary>
        /// Seconds elapsed in the current recording. It is incremented in OnLeadStatus, not in the
        /// timer. autoButton_Checked sets it to zero, or to recordPreAcquisition - 1 when the first
        /// period is chosen. recordTimer_Tick reads it.
        /// </summary>
        private int _recordTickCount = 0;
        private List<WaveControl> _waveControls = new List<WaveControl>();      
        /// <summary>
        /// Its Tag tells autoButton_Unchecked why recording stopped: "expired" means DoJob finished
        /// and the booking stands, while null means the booking is discarded.
        /// </summary>
        private DispatcherTimer _recordTimer = new DispatcherTimer();
        private List<LeadStatusControl> _lead = new List<LeadStatusControl>();
        private ECGSoundPlayer _sound = new ECGSoundPlayer();
        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack };
        /// <summary>
        /// Filled by OnWaveData on whatever thread raises it and emptied by RenderWaves on the UI
        /// thread, which is why a concurrent queue is used.
        /// </summary>
        private ConcurrentQueue<ECGWaveData> _waveQueue = new ConcurrentQueue<ECGWaveData>();

        public enum QuickKeyEnum { NONE, F9, F10, F11, F12 };
        /// <summary>
        /// Set by the F9–F12 handlers before they toggle autoButton. It is read when the study
        /// completes or an export reports back, and reset to NONE once that action is done or the
        /// booking is discarded.
        /// </summary>
        private QuickKeyEnum _quickKey = QuickKeyEnum.NONE;
        private Rect _unitGrid;
        /// <summary>
        /// The setter raises PropertyChanged, and DataContext is this page, so bindings to UnitGrid
        /// refresh when Page_Loaded computes it from the DPI.
        /// </summary>
        public Rect UnitGrid
        {
            get { return _unitGrid; }
            set { _unitGrid = value; OnPropertyChanged("UnitGrid");  }
        }

        public ECGPage()
        {
            Title = "ECGPage";
            ClipToBounds = true;
            IsHitTestVisible = true;
            // DataContext is set before InitializeComponent so bindings created from markup
            // resolve against this page at once.
            DataContext = this;
            InitializeComponent();
            InitializeTheme();
            // Only the interval is set here; Tick is attached in Page_Loaded and the timer is
            // started only when a recording is booked.
            _recordTimer.Interval = TimeSpan.FromSeconds(1);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Disables the print menu through the IPrintMenu event while this live page is shown.
            SetEnable?.Invoke(false);
            Patient = SecureSQLite3Interface.GetInstance().ReadPatientInfo(Patient.Key);
            // Each pair adds one limb channel and one chest channel. RenderWaves addresses the
            // channels by name, so this list is used only for bulk operations such as gain, speed
            // and clearing.
            _waveControls.Add(channelI); _waveControls.Add(channelV1);
            _waveControls.Add(channelII); _waveControls.Add(channelV2);
            _waveControls.Add(channelIII); _waveControls.Add(channelV3);
            _waveControls.Add(channelaVR); _waveControls.Add(channelV4);
            _waveControls.Add(channelaVL); _waveControls.Add(channelV5);
            _waveControls.Add(channelaVF); _waveControls.Add(channelV6);

            // The index of each control in this list is cast to LeadPositionEnum in OnLeadStatus,
            // so this order has to stay in step with that enum.
            _lead.Add(leadRA); _lead.Add(leadLL); _lead.Add(leadLA);
            _lead.Add(leadV1); _lead.Add(leadV2); _lead.Add(leadV3);
            _lead.Add(leadV4); _lead.Add(leadV5); _lead.Add(leadV6);
          
            // Computed from the current DPI so the background grid keeps its scale; assigning it
            // through the property notifies the bindings.
            UnitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            CompositionTarget.Rendering += RenderWaves;

            // Each handler attached here is detached in Page_Unloaded; keep the two lists matched,
            // or events keep reaching a page that is no longer shown.
            ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
            ECGModule.Dispatcher.DispatchLeadStatus += OnLeadStatus;
            ECGModule.Dispatcher.DispatchStartEvent += OnStartEvent;
            ECGModule.Dispatcher.DispatchHeartRate += OnHeartRate;
            ECGModule.Dispatcher.DispatchArrhythmia += OnArrhythmia;
            ECGModule.Dispatcher.DispatchQRS += OnQRS;
            ECGModule.Dispatcher.DispatchHRV += OnHRV;
            // The pacemaker option of the freshly loaded patient record is passed to the
            // dispatcher before any data is processed.
            ECGModule.Dispatcher.IsEnabledPacemaker = Patient.Pacemaker;
            
            ECGModule.Recorder.RecordCompleted += OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull += OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles += OnDeleteOldFiles;
            // Losing the selected port clears the waves. Choosing a port also empties DStore and
            // EStore through RestartECG.
            ekgModule.SelectedPortRemoved += this.ClearAllWaves;
            ekgModule.PortSelected += this.RestartECG;
            patientControl.Patient = Patient;
            patientControl.ClearDisclosure += NewDisclosure;
            autoButton.IsEnabled = false;
            // autoButton starts disabled and is enabled later by OnWaveData once enough data is
            // stored; the timer text is shown only while it is checked.
            recordingTime.Visibility = (autoButton.IsChecked) ? Visibility.Visible : Visibility.Collapsed;
            _recordTimer.Tick += recordTimer_Tick;
            // displayBackground 0 selects the grid background with dark guide and wave brushes.
            // Any other value gives a black background with green brushes. The shared brushes are
            // recoloured in place, so anything drawn with them changes.
            if (Properties.Settings.Default.displayBackground == 0)
            {
                contentsGrid.Background = Resources["magentaGrid"] as DrawingBrush;
                (Resources["guideBrush"] as SolidColorBrush).Color = Colors.DimGray;
                (Resources["waveBrush"] as SolidColorBrush).Color = Colors.Black;
            }
            else
            {
                contentsGrid.Background = Brushes.Black;
                (Resources["guideBrush"] as SolidColorBrush).Color = Colors.YellowGreen;
                (Resources["waveBrush"] as SolidColorBrush).Color = Colors.SpringGreen;
            }
            // When the demo sign is enabled it stays visible here, and OnLeadStatus then toggles
            // it on every status event.
            if (Properties.Settings.Default.displayDemo == false)
                demoSign.Visibility = Visibility.Collapsed;
            ApplySpeedGainSettings();
            ApplyRealTimeDiagSetting();
            // If the module is not in its usual state, the waves, heart rate and auto button are
            // reset at once instead of waiting for an event.
            if (!ECGModule.IsUsual()) ClearAllWaves();
            SetFilterInfo();
        }

        /// <summary>
        /// Mirrors the subscriptions in Page_Loaded. The record timer is not stopped here, only
        /// detached from its Tick handler.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            CompositionTarget.Rendering -= RenderWaves;
            _recordTimer.Tick -= recordTimer_Tick;
            patientControl.ClearDisclosure -= NewDisclosure;
            ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
            ECGModule.Dispatcher.DispatchLeadStatus -= OnLeadStatus;
            ECGModule.Dispatcher.DispatchStartEvent -= OnStartEvent;
            ECGModule.Dispatcher.DispatchHeartRate -= OnHeartRate;
            ECGModule.Dispatcher.DispatchArrhythmia -= OnArrhythmia;
            ECGModule.Dispatcher.DispatchQRS -= OnQRS;
            ECGModule.Dispatcher.DispatchHRV -= OnHRV;
            ECGModule.Recorder.RecordCompleted -= OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull -= OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles -= OnDeleteOldFiles;
            ekgModule.SelectedPortRemoved -= this.ClearAllWaves;
            ekgModule.PortSelected -= this.RestartECG;
        }
        /// <summary>
        /// Runs when a port is selected: the displayed waves and both stores are emptied so data
        /// from the previous port is not mixed in.
        /// </summary>
        private void RestartECG()
        {
            ClearAllWaves();
            ECGModule.DStore.Clear();
            ECGModule.EStore.Clear();
        }
        /// <summary>
        /// Only a true argument clears; false leaves stores and waves untouched.
        /// </summary>
        private void NewDisclosure(bool isClear)
        {
            if (isClear)
            {
                ECGModule.DStore.Clear(); ECGModule.EStore.Clear();
                ClearAllWaves();
            }
        }
        /// <summary>
        /// Hooked to CompositionTarget.Rendering, so it runs once per frame on the UI thread and
        /// draws every wave queued since the last frame.
        /// </summary>
        private void RenderWaves(object sender, EventArgs e)
        {
            while (_waveQueue.Count > 0)
            {
                ECGWaveData wave;
                if (_waveQueue.TryDequeue(out wave))
                {
                    // Values holds twelve entries: indices 0 to 5 feed the left-column channels
                    // and 6 to 11 the right-column ones, drawn in pairs per row.
                    channelI.DrawData(wave.Values[0], true); channelV1.DrawData(wave.Values[6], true);
                    channelII.DrawData(wave.Values[1], true); channelV2.DrawData(wave.Values[7], true);
                    channelIII.DrawData(wave.Values[2], true); channelV3.DrawData(wave.Values[8], true);
                    channelaVR.DrawData(wave.Values[3], true); channelV4.DrawData(wave.Values[9], true);
                    channelaVL.DrawData(wave.Values[4], true); channelV5.DrawData(wave.Values[10], true);
                    channelaVF.DrawData(wave.Values[5], true); channelV6.DrawData(wave.Values[11], true);
                }
            }
        }
        
        /// <summary>
        /// Invalid samples are dropped before they are queued, so they are neither drawn nor able
        /// to enable autoButton.
        /// </summary>
        public void OnWaveData(ECGWaveData wave)
        {
            if (!wave.IsValid) return;
            _waveQueue.Enqueue(wave);

            // Enabling autoButton touches a UI control, so it is posted to the UI thread and the
            // caller's thread is not blocked.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!ECGModule.IsUsual()) return;
                // Without a fixed record time, the button waits until DStore holds more than
                // recordPreAcquisition + 1 entries. For example, a setting of 10 gives cnt 11, so
                // a size of 12 is needed.
                long cnt = Settings.Default.recordPreAcquisition + 1;
                if (Settings.Default.ecgRecordTime > 0)
                { autoButton.IsEnabled = true; return; }
                if (ECGModule.DStore.GetSize() > cnt)
                    autoButton.IsEnabled = true;
            }));
        }
        /// <summary>
        /// Last lead status received. It starts at 1024, and OnQRS plays sound only when this is 0,
        /// so no QRS sound plays before the first status event reports 0.
        /// </summary>
        private ushort _leadstate = 1024;
        private byte _saturation = 0x00;
        /// <summary>
        /// Called once per lead-status event, and this call is also what advances _recordTickCount,
        /// which makes it the clock for the recording length.
        /// </summary>
        public void OnLeadStatus(ushort lead, byte saturation)
        {
            _leadstate = lead;
            _saturation = saturation;
            _recordTickCount++;
            // The fault sound plays when either value is non-zero, lead is not 1024 and
            // recordLeadFault is on. For example, lead 0 with saturation 5 still plays it, because
            // 0 is not 1024.
            if (lead != 0 || saturation != 0)
            {
                if (lead != 1024 && Settings.Default.recordLeadFault == true)
                    _sound.Play(ECGSoundPlayer.Sound.FAULT);
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Recomputes all nine lead indicators from the same lead and saturation pair,
                // using the list position as the lead position.
                for (int i = 0; i < 9; i++)
                    _lead[i].Status = Utils.GetLeadStatus((LeadPositionEnum)i, lead, saturation);

                // With the demo setting on, each status event flips the sign between visible and
                // collapsed, so it blinks at the rate of status events.
                if (Properties.Settings.Default.displayDemo == true)
                {
                    if (demoSign.Visibility == Visibility.Collapsed)
                        demoSign.Visibility = Visibility.Visible;
                    else if (demoSign.Visibility == Visibility.Visible)
                        demoSign.Visibility = Visibility.Collapsed;
                }
                else
                    demoSign.Visibility = Visibility.Collapsed;
            }));
        }
        /// <summary>
        /// Only a start signal acts; it checks autoButton, which runs autoButton_Checked exactly as
        /// a click would, while a stop signal is ignored.
        /// </summary>
        public void OnStartEvent(bool start)
        {
            if (start)
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (autoButton.IsChecked == false) autoButton.IsChecked = true;                   
                }));

        }
        public void OnHeartRate(int hr)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Shows "---" instead of the value whenever the module is not in its usual state.
                heartRateTextBlock.Text = (ECGModule.IsUsual()) ? hr.ToString() : "---";
            }));
        }
        public void OnArrhythmia(int arr, ECGWaveData wave)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                diagnosisTextBlock.Visibility = Visibility.Visible;
                // The arrhythmia code is cast to ArrhythmiaEnum for its label; the wave argument
                // is not used here.
                diagnosisTextBlock.Text = (ECGModule.IsUsual()) ? Utils.DiagnosisLabelFrom((ArrhythmiaEnum)arr) : "---";
            }));
        }
        public void OnQRS(bool qrs)
        {
            // Requires the sound setting, a detected QRS and a last lead status of exactly 0.
            if (Settings.Default.recordQRSSound == true && qrs == true && _leadstate == 0)
            {
                // The sound is played on a thread-pool task so the dispatcher thread raising OnQRS
                // is not held up by playback.
                System.Threading.Tasks.Task.Run(() =>
                {
                    _sound.Play(ECGSoundPlayer.Sound.QRS);
                });
            }
        }
        public void OnHRV(bool hrv)
        {
        }
        private void CloseAnimation_Completed(object sender, EventArgs e) 
        {            
            // After either animation ends, the column is set to a star width equal to the target:
            // 0 after closing and 336 after opening.
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget, GridUnitType.Star);           
        }
        private double _sidePanelWidth = 0;
        private double _sidePanelWidthTarget = 0;

        /// <summary>
        /// Checking the side-panel button closes the panel by animating from its current width,
        /// ActualWidth divided by DpiScaleX, down to 0.
        /// </summary>
        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            DpiScale dsc = VisualTreeHelper.GetDpi(this);
            _sidePanelWidth = sidePanelColumn.ActualWidth;
            _sidePanelWidthTarget = 0;
            sidePanel_Animation(_sidePanelWidth / dsc.DpiScaleX, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Opening always animates from 0 to 336, whatever width the panel had before it was
            // closed.
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, _sidePanelWidthTarget);
        }

        private void sidePanel_Animation(double from, double to)
        {
            DoubleAnimation anim = new DoubleAnimation();
            anim.Duration = new Duration(TimeSpan.FromSeconds(0.2));
            anim.From = from;
            anim.To = to;
            // A new animation is built on each toggle, so each Completed handler fires once for
            // its own run.
            anim.Completed += CloseAnimation_Completed;
            sidePanel.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        /// <summary>
        /// True only once a patient with an id is confirmed; autoButton_Unchecked raises
        /// RecordingHandler(false) only in that case, matching the true raised on start.
        /// </summary>
        private bool _patientEntered = false;             
        private void autoButton_Checked(object sender, RoutedEventArgs e)
        {
            // Catches a null Patient, a null PatientId and an empty PatientId alike, and then asks
            // for patient details before recording.
            if (!(Patient?.PatientId?.Length > 0))
            {
                var pw = new PatientWindow();
                pw.Patient = Patient;
                pw.ShowDialog();
                // Cancelling the dialog unchecks the button again, which runs autoButton_Unchecked
                // before this method returns.
                if (pw.Result != MessageBoxResult.OK)
                { 
                    _patientEntered = false; 
                    autoButton.IsChecked = false; 
                    return; 
                }
                patientControl.UpdatePatientTitle(pw.Patient);             
                Patient = pw.Patient;
                ECGModule.Patient = pw.Patient;
            }
            _patientEntered = true;
            autoButton.Content = Properties.Resources.STOP;            
            recordingTime.Visibility = Visibility.Visible;
            recordTimeComboBox.IsEnabled = false;

            // With the first period selected, the count starts at recordPreAcquisition - 1 and the
            // start time moves back the same number of seconds. For example, a setting of 10 gives
            // a count of 9 and a start 9 seconds earlier, so data already buffered counts as
            // recorded.
            _recordTickCount = 0;
            DateTime recordStart = Utils.Truncate(DateTime.Now);
            if (recordTimeComboBox.SelectedIndex == 0)
            {
                _recordTickCount = Properties.Settings.Default.recordPreAcquisition - 1;
                recordStart = recordStart.AddSeconds(-_recordTickCount);
            }
            // The selected combo index is cast to RecordPeriodEnum, so the combo's item order has
            // to match that enum.
            ECGModule.Recorder.Booking(Patient, recordStart, (RecordPeriodEnum)recordTimeComboBox.SelectedIndex, WorkOrder);
            // The timer only runs the Tick checks; elapsed time still comes from lead-status
            // events.
            _recordTimer.Start();
            RecordingHandler?.Invoke(true);
            patientControl.IsEnabled = false;
        }

        private void autoButton_Unchecked(object sender, RoutedEventArgs e)
        {
            autoButton.Content = Properties.Resources.AUTO;
            recordingTime.Visibility = Visibility.Collapsed;
            recordTimeComboBox.IsEnabled = true; patientControl.IsEnabled = true;
            // Mirrors the RecordingHandler(true) raised in autoButton_Checked; it is skipped when
            // the patient dialog was cancelled.
            if (_patientEntered) RecordingHandler?.Invoke(false);
            _recordTimer.Stop();
            recordingTime.Text = Properties.Resources.READY;
            // A null Tag means the user, a quick key or ClearAllWaves stopped the recording, so
            // the booking is dropped. After a normal expiry the Tag is "expired" and the study
            // goes ahead.
            if (_recordTimer.Tag == null)
            {               
                ECGModule.Recorder.DiscardBooking();
                // No study follows, so no quick key is left for the next recording.
                _quickKey = QuickKeyEnum.NONE;
            }
            _recordTimer.Tag = null;
        }

        /// <summary>
        /// Compares the elapsed count with the length of the chosen period. Once the count exceeds
        /// it, the recorder is asked on each tick whether the job has ended.
        /// </summary>
        private async void recordTimer_Tick(object sender, EventArgs e)
        {
            int seconds = Utils.SecondsFrom((RecordPeriodEnum)recordTimeComboBox.SelectedIndex);
            if (_recordTickCount > seconds)
            {
                // The timer itself is handed to DoJob. Because the handler is async, the UI thread
                // stays free while DoJob runs.
                bool ended = await ECGModule.Recorder.DoJob(_recordTimer, false);
                if (ended == true)
                {
                    _recordTimer.Stop();
                    // The Tag is set before unchecking, so autoButton_Unchecked sees "expired" and
                    // keeps the booking; it then resets the Tag to null.
                    _recordTimer.Tag = "expired";
                    autoButton.IsChecked = false;
                }
            }
            else
            {
                // A negative count shows READY; otherwise it is shown as minutes and seconds, so
                // 65 reads "01:05".
                recordingTime.Text = (_recordTickCount < 0) ? Properties.Resources.READY : TimeSpan.FromSeconds(_recordTickCount).ToString(@"mm\:ss");
            }
        }

        /// <summary>
        /// The patient is reread from the database by the study's key and a file-list item is built
        /// from it before anything is posted to the UI thread. Every later action here uses that
        /// item.
        /// </summary>
        private void OnRecordCompleted(Database.Study study)
        {
            Database.SecureSQLite3Interface sqliteInterface = Database.SecureSQLite3Interface.GetInstance();
            Database.PatientInfo info = sqliteInterface.ReadPatientInfo(study.PatientKey);
            var item = new Database.FileListItem()
            {
                ID = info.PatientId,
                Key = info.Key,
                FirstName = info.FirstName,
                LastName = info.LastName,
                BirthDate = info.Birthday.ToString(Utils.GetDateFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat)),
                Sex = Utils.GenderLabelFrom(info.Gender),
                FileName = study.RecordFile,
                CreationTime = study.RecordTime,
                AccessNumber = study.AccessNum,
                Period = study.Period
            };

            // The quick key is checked first, in the order F12, F11, F10. F9 and NONE fall through
            // to the auto-key settings below.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                RecordingHandler?.Invoke(false);

                if (_quickKey == QuickKeyEnum.F12)  // F12=QuickPrintOut
                {
                    var ps = new ECG.Print.PrintService(false);
                    ps.Print(item, true);
                    // After a quick print the database row is removed, but the record file is
                    // kept, because false is passed for file deletion.
                    DeleteCurrentRecord(item, false);
                    _quickKey = QuickKeyEnum.NONE;
                    return;
                }
                // The quick key stays F11 while the export runs, because OnExportStatus uses it to
                // delete after a USB export and then resets it.
                if (_quickKey == QuickKeyEnum.F11)   // F11=QuickStore&Send
                {
                    var collection = new FileCollection();
                    collection.Add(item);

                    if (FileUtils.IsExportable(collection, true) == true)
                    {
                        var fex = new FileExporter();
                        fex.FileList = collection;
                        fex.SendStatusHandler += OnExportStatus;
                        fex.RetryQueueControl = retryQueue;
                        fex.Start(StudySendTriggerEnum.AUTO_TRIGGER_KEY, false);
                    }
                    else
                    {
                        // Not exportable, so no status callback will come to reset the key; it is
                        // reset here instead.
                        _quickKey = QuickKeyEnum.NONE;
                    }

                    return;
                }
                // F10 keeps the stored study and skips printing, exporting and auto-return.
                if (_quickKey == QuickKeyEnum.F10) // F10=QuickStore
                {
                    _quickKey = QuickKeyEnum.NONE;
                    return;
                }

                // With preview on, the preview page takes over and none of the print, export,
                // delete or return steps below run.
                if (Settings.Default.recordPreview == true)
                {
                    PreviewHandler?.Invoke(info, item, study.Id, ECGPreviewPage.RunMode.Batch);
                    return;
                }

                // printOut records whether a print was sent, so the deletion below keeps the file
                // that was just printed.
                bool printOut = false;
                if (Settings.Default.autoKeyPrintOut == true)
                {
                    printOut = true;
                    var ps = new ECG.Print.PrintService(false);
                    ps.Print(item, !Settings.Default.autoKeyStore);
                }

                // When exporting is on, the study is never deleted here; otherwise, with
                // auto-store off, the row is deleted, and the file too only if nothing was
                // printed.
                if (Settings.Default.autoKeyExport == true)
                {
                    var collection = new FileCollection();
                    collection.Add(item);

                    if (FileUtils.IsExportable(collection, true) == true)
                    {
                        var fex = new FileExporter();
                        fex.FileList = collection;
                        fex.SendStatusHandler += OnExportStatus;
                        fex.RetryQueueControl = retryQueue;
                        fex.Start(StudySendTriggerEnum.AUTO_TRIGGER, false);
                    }
                }
                else if (Settings.Default.autoKeyStore == false)
                    DeleteCurrentRecord(item, !printOut);

                // Auto-return is chosen by the integer setting. The review choice goes through
                // ReturnToReview, which does nothing unless auto-store is on.
                if (Settings.Default.generalAutoReturn == ((int)AutoReturnEnum.WORKLIST))
                    WorklistHandler?.Invoke();
                else if (Settings.Default.generalAutoReturn == ((int)AutoReturnEnum.REVIEW))
                    ReturnToReview(info, study);

            }));
        }
        /// <summary>
        /// Handles export results for both quick and auto exports. Any status other than
        /// SEND_SUCCESS shows a message, and a null item selects the check-export text instead.
        /// </summary>
        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            if(status != StudyStatusEnum.SEND_SUCCESS)
            {
                // Invoke, not BeginInvoke, so the message window is created on the UI thread
                // before this callback returns.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    var w = new MessageWindow();
                    w.Topmost = true; w.Title = Properties.Resources.NETWORKERROR; w.Image = MessageBoxImage.Asterisk; w.Button = MessageWindowButton.OK;
                    w.Message = Properties.Resources.EXPORTFAIL;
                    if (item == null)
                        w.Message = Properties.Resources.CHECKEXPORT;
                    w.Show();
                }));
            }
            else
            {
                // After a successful USB export, the record is deleted only for the F11 quick key.
                // For other transfer types, deletion depends on fileDeleteAfterExportServer.
                if (Settings.Default.fileExport == ((int)DataTransferType.Export_USB))
                {
                    if (_quickKey == QuickKeyEnum.F11)
                        DeleteCurrentRecord(item);
                }
                else if (Settings.Default.fileDeleteAfterExportServer == true)
                    DeleteCurrentRecord(item);
            }
            // Reset after every status, success or failure, so a later recording starts with no
            // quick key.
            _quickKey = QuickKeyEnum.NONE;
        }

        /// <summary>
        /// Going to review needs a stored study, so nothing happens when auto-store is off.
        /// </summary>
        private void ReturnToReview(Database.PatientInfo info, Database.Study study)
        {
            if (Settings.Default.autoKeyStore == false)
                return;
            ReviewHandler?.Invoke(info, study);
        }

        /// <summary>
        /// The Study passed to DeleteRecord uses the page's current Patient.Key with the item's
        /// time, file and access number, not item.Key.
        /// </summary>
        private void DeleteCurrentRecord(Database.FileListItem item, bool isFileDelete = true)
        {
            List<Database.Study> sl = new List<Database.Study>();
            sl.Add(new Database.Study()
            {
                PatientKey = Patient.Key,
                RecordTime = item.CreationTime,
                RecordFile = item.FileName,
                AccessNum = item.AccessNumber
            });
            Database.SecureSQLite3Interface sqliteInterface = Database.SecureSQLite3Interface.GetInstance();
            sqliteInterface.DeleteRecord(sl);

            if (isFileDelete == true)
            {
                // Any exception from deleting the file is swallowed, so a missing or locked file
                // leaves it on disk while the database row is already gone.
                try
                {
                    var fi = new System.IO.FileInfo(item.FileName);
                    fi.Delete();
                }
                catch { }
            }
        }

        /// <summary>
        /// Only saves Settings.Default; this handler writes no setting of its own.
        /// </summary>
        private void recordTimeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// The selected index is cast to SignalGainEnum, so the combo's item order has to match
        /// that enum's order.
        /// </summary>
        private void gainComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {           
            SignalGainEnum gain = (SignalGainEnum)gainComboBox.SelectedIndex;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (var wc in _waveControls)
                    wc.Gain = gain;
            }));

            Properties.Settings.Default.Save();
        }

        private void speedComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            PaperSpeedEnum speed = (PaperSpeedEnum)speedComboBox.SelectedIndex;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (var wc in _waveControls)
                    wc.Speed = speed;
            }));

            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Reads the stored gain and speed and applies both to every channel. It is posted to the
        /// dispatcher, so it runs after Page_Loaded has filled _waveControls.
        /// </summary>
        private void ApplySpeedGainSettings()
        {
            SignalGainEnum gain = (SignalGainEnum)Settings.Default.ecgGain;
            PaperSpeedEnum speed = (PaperSpeedEnum)Settings.Default.ecgSpeed;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (var wc in _waveControls)
                {
                    wc.Speed = speed;
                    wc.Gain = gain;
                }
            }));
        }

        /// <summary>
        /// Can be raised from module events, so all UI work is posted to the dispatcher.
        /// </summary>
        private void ClearAllWaves()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                _waveControls.ForEach(c => c.ClearWave());
                ApplyRealTimeDiagSetting();
                heartRateTextBlock.Text = "---";
                autoButton.IsEnabled = false;
                // Unchecking first runs autoButton_Unchecked, which discards the booking,
                // collapses the timer text and sets it to READY. The lines after it then show
                // DISCARDED, so that message is what remains.
                if (autoButton.IsChecked == true)
                {
                    autoButton.IsChecked = false;
                    _recordTimer.Tag = null;
                    recordingTime.Visibility = Visibility.Visible;
                    recordingTime.Text = Properties.Resources.DISCARDED;
                }
            }));
        }

        /// <summary>
        /// The INITIALIZING text is shown first, then hidden when real-time analysis is 0 or the
        /// port name is empty.
        /// </summary>
        private void ApplyRealTimeDiagSetting()
        {
            diagnosisTextBlock.Text = Properties.Resources.INITIALIZING; diagnosisTextBlock.Visibility = Visibility.Visible;
            // A null selectedPort makes the length test false, so the text stays visible in that
            // case.
            if (Settings.Default.analysisRealTime == 0 || Settings.Default.selectedPort?.Length == 0)
                diagnosisTextBlock.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Each size is a pixel value divided by the DPI scale. At a 1.5 scale, 560 becomes about
        /// 373.3 units, which again renders as 560 device pixels.
        /// </summary>
        private void InitializeLayout()
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            diagnosisBorder.Width = 560 / dpi.DpiScaleX; diagnosisBorder.Height = 48 / dpi.DpiScaleY;
            diagnosisBorder.CornerRadius = new CornerRadius(20 / dpi.DpiScaleX);
            diagnosisTextBlock.FontSize = 24 / dpi.DpiScaleY;

            sidePanelButton.Margin = Utils.NewScaledThickness(this, 56, 4, 0, 4);
            heartRateBox.CornerRadius = new CornerRadius(12 / dpi.DpiScaleY);
            heartRateBox.Margin = Utils.NewScaledThickness(this, 20, 20, 20, 0); heartRateBox.Height = 160 / dpi.DpiScaleY;
            heartRateTextBlock.FontSize = 112 / dpi.DpiScaleX;
            bpmTextBlock.FontSize = 28 / dpi.DpiScaleX; bpmTextBlock.Margin = Utils.NewScaledThickness(this, 0, 123, 0, 0);

            leadBox.Height = 224 / dpi.DpiScaleY; leadBox.Margin = Utils.NewScaledThickness(this, 20, 8, 20, 0);
            leadTitleBD.CornerRadius = new CornerRadius(12 / dpi.DpiScaleX, 12 / dpi.DpiScaleY, 0, 0);
            leadTitleBD.Margin = Utils.NewScaledThickness(this, 4, 4, 4, 0);
            leadTitle.FontSize = 20 / dpi.DpiScaleY;
            autoButton.Width = 296 / dpi.DpiScaleX;
            autoButton.Height = 104 / dpi.DpiScaleY;
            autoButton.Margin = Utils.NewScaledThickness(this, 20, 24, 20, 0);
            autoButton.ContentSize = 48 / dpi.DpiScaleX;
            autoButton.ContentPadding = Utils.NewScaledThickness(this, 60, 16, 112, 16);
            
            InitializeComboBoxLayout(recordTimeComboBox, 20, 13, 20, 22, 40);
            InitializeComboBoxLayout(gainComboBox, 20, 259, 20, 22, 40);
            InitializeComboBoxLayout(speedComboBox, 20, 8, 20, 22, 40);

            filterBox.Height = 224 / dpi.DpiScaleY; filterBox.Margin = Utils.NewScaledThickness(this, 20, 8, 20, 0);
            filterTitleBD.CornerRadius = new CornerRadius(12 / dpi.DpiScaleX, 12 / dpi.DpiScaleY, 0, 0);
            filterTitleBD.Margin = Utils.NewScaledThickness(this, 4, 4, 4, 0);
            filterTitle.FontSize = 20 / dpi.DpiScaleY;
            bpmTextBlock.FontSize = 18 / dpi.DpiScaleX;
            lpfTextBlock.FontSize = 18 / dpi.DpiScaleX; acTextBlock.FontSize = 18 / dpi.DpiScaleX;
            emgTextBlock.FontSize = 18 / dpi.DpiScaleX; baseValBlock.FontSize = 18 / dpi.DpiScaleX;
            lpfValBlock.FontSize = 18 / dpi.DpiScaleX; acValBlock.FontSize = 18 / dpi.DpiScaleX;
            emgValBlock.FontSize = 18 / dpi.DpiScaleX;
        }

        /// <summary>
        /// Applies the same DPI division to one combo box; its bottom margin is always 0.
        /// </summary>
        private void InitializeComboBoxLayout(System.Windows.Controls.ComboBox cb, double left, double top, double right, double fontSize, double height)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            cb.Margin = Utils.NewScaledThickness(this, left, top, right, 0);
            cb.FontSize = fontSize / dpi.DpiScaleY;
            cb.Height = height / dpi.DpiScaleY;
        }

        /// <summary>
        /// Runs from the constructor after InitializeComponent; both themes add the same set of
        /// resource keys with different values.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode() == true) SetDarkTheme();
            else SetWhiteTheme();
        }
        /// <summary>
        /// Colour strings go through BrushConverter. Image names are appended to a pack URI under
        /// the White or Black resource folder of the ECG assembly.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        { 
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new System.Windows.Media.ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }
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
        /// The same keys and file names are used for both themes; only the folder chosen by the
        /// argument differs.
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

        public event IPrintMenu.Enabler SetEnable;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by the UnitGrid setter with the property name so bindings reread it.
        /// </summary>
        private void OnPropertyChanged(String v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }

        public void PrintMenuSelected()
        {
        }

        /// <summary>
        /// Opens a modal dialog with the most recent lead status and saturation stored by
        /// OnLeadStatus.
        /// </summary>
        private void lead_Clicked(object sender, RoutedEventArgs e)
        {
            var lsw = new LeadStatusWindow(_leadstate, _saturation);
            lsw.ShowDialog();
        }

        /// <summary>
        /// Raised by the recorder; the message is posted to the UI thread and shown non-modally.
        /// </summary>
        private void OnStorageMightbeFull()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var w = new MessageWindow();
                // TimeOutMs is set to 3000.
                w.Topmost = true; w.TimeOutMs = 3000;
                w.Title = Properties.Resources.SYSTEM; w.Image = MessageBoxImage.Asterisk; w.Button = MessageWindowButton.OK;
                w.Message = Properties.Resources.STORAGEFULL;
                w.Show();
            }));
        }

        private void OnDeleteOldFiles()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var w = new MessageWindow();
                w.Topmost = true; w.TimeOutMs = 3000;
                w.Title = Properties.Resources.SYSTEM; w.Image = MessageBoxImage.Exclamation; w.Button = MessageWindowButton.OK;
                w.Message = Properties.Resources.DELETEOLDFILES;
                w.Show();
            }));
        }
        /// <summary>
        /// Forwards F8 to the patient control as if it were clicked, passing null event arguments.
        /// </summary>
        public void ProcessF8Key()
        {
            patientControl.EventMouseDown(this, null);
        }

        /// <summary>
        /// Each quick-key method sets _quickKey and then toggles recording. A second press while
        /// recording stops it, which discards the booking and resets the key to NONE.
        /// </summary>
        public void ProcessF9Key()
        {
            _quickKey = QuickKeyEnum.F9;
            autoButton.IsChecked = !autoButton.IsChecked;
        }

        public void ProcessF10Key()
        {
            _quickKey = QuickKeyEnum.F10;
            autoButton.IsChecked = !autoButton.IsChecked;
        }

        public void ProcessF11Key()
        {
            _quickKey = QuickKeyEnum.F11;
            autoButton.IsChecked = !autoButton.IsChecked;
        }

        public void ProcessF12Key()
        {
            _quickKey = QuickKeyEnum.F12;
            autoButton.IsChecked = !autoButton.IsChecked;
        }

        /// <summary>
        /// Fills the filter panel from settings through Utils; the muscle filter shows only ON or
        /// OFF.
        /// </summary>
        private void SetFilterInfo()
        {
            baseValBlock.Text = Utils.BaseString(Properties.Settings.Default.filterBase);
            lpfValBlock.Text = Utils.LPFString(Properties.Settings.Default.filterLPF);
            acValBlock.Text = Utils.ACString(Properties.Settings.Default.filterAC);
            emgValBlock.Text = Properties.Settings.Default.filterMuscle == ((int)FilterMuscleEnum.OFF_Muscle) ? Properties.Resources.OFF : Properties.Resources.ON;
        }

        /// <summary>
        /// Public so other parts of the program can ask the retry queue control to refresh its
        /// status.
        /// </summary>
        public void RefreshRetryQueueControl()
        {
            retryQueue.UpdateStatus();
        }
    }
}
