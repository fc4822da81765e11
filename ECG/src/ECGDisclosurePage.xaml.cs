/*
 * Shows a scrolling full-disclosure view of recorded ECG data for one selected lead, with one
 * WaveControl row per chunk of stored samples read from DStore and the events that fall on it read
 * from EStore. Page_Loaded subscribes to the dispatcher, recorder and port events, and
 * Page_Unloaded removes each of them. In live mode, incoming wave data is drawn on channel0, and
 * each TurnOver appends the newest row. When live mode is off, a click on a row marks a region and
 * enables the auto button, which books a recording of that region. When the recording completes,
 * the pending quick key decides whether the study is printed, exported, left alone or previewed.
 * Two side grids list arrhythmia events and user events, and selecting one scrolls to the row that
 * holds it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using Database;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Print;
using CommonLibs;
using static ECG.Properties.Resources;
using static ECG.Properties.Settings;

namespace ECG
{
    public partial class DisclosurePage : Page, IPrintMenu, INotifyPropertyChanged
    {
        /// <summary>
        /// Selects what OnRecordCompleted does after a booked recording; NONE leads to a preview.
        /// </summary>
        public enum QuickKeyEnum { NONE, F9, F10, F11, F12 };
        /// <summary>
        /// Picks how AddResource turns its content string into a resource: a brush, or an image
        /// from the White or Black folder.
        /// </summary>
        private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack };
        public event PreviewSelected PreviewHandler;
        /// <summary>
        /// Raised when a completed recording should be shown in the preview page in batch mode.
        /// </summary>
        public delegate void PreviewSelected(PatientInfo info, FileListItem item, int studyId, ECGPreviewPage.RunMode mode);

        /// <summary>
        /// DataContext is set to the page itself so that XAML bindings such as UnitGrid resolve
        /// against its properties. The theme resources are added right after InitializeComponent.
        /// </summary>
        public DisclosurePage()
        {
            Title = "DisclosurePage";
            ClipToBounds = true;
            IsHitTestVisible = true;
            DataContext = this;
            InitializeComponent();
            InitializeTheme();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event IPrintMenu.Enabler SetEnable;
        /// <summary>
        /// Lets bindings on UnitGrid refresh when a new grid size is assigned.
        /// </summary>
        private void OnPropertyChanged(string v) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));

        public PatientInfo Patient { get; set; }
        public WorklistItem WorkOrder { get; set; }

        /// <summary>
        /// Index of the displayed lead, used both as the lead combo box index and as the index into
        /// each ECGWaveData's Values; leads above 5 use an auto-gain denominator of 2.
        /// </summary>
        private int _channelNo = Default.disclosureLead;
        private PaperSpeedEnum _speed = (PaperSpeedEnum)Default.disclosureSpeed;
        private SignalGainEnum _gain = (SignalGainEnum)Default.disclosureGain;
        private RecordPeriodEnum _region = (RecordPeriodEnum)Default.disclosureRecordPeriod;
        /// <summary>
        /// Number of samples drawn across one row at the current width and speed; every row
        /// position and selection coordinate is expressed in these samples.
        /// </summary>
        private long _dataCountInRow;
        private long _rowCount;
        private double _viewWidth;
        /// <summary>
        /// The newest row; in live mode, AddLatestWaveControl redraws it while it is partial and
        /// places the next row 5 grid units below it.
        /// </summary>
        private WaveControl _lastControl;
        /// <summary>
        /// True when the last row was built from fewer samples than a full row, so it must be
        /// redrawn once more data arrives.
        /// </summary>
        private bool _hasRoomInLastControl = false;
        private long _lastDataPosition = 0;
        /// <summary>
        /// First sample of the selected region, a multiple of 500; autoButton_Click converts it
        /// back to a start time for the booking.
        /// </summary>
        private long _startInData;
        /// <summary>
        /// Dashed rectangles that outline the selection, one per row it covers; they are kept in
        /// disclosureWave's children until ClearSelectionRegion removes them.
        /// </summary>
        private List<Polygon> _selectedRegion = new List<Polygon>();
        private IDisposable _subscriptionForNewDisclosure;
        /// <summary>
        /// Upper time bound for both event grids; it advances as rows are added and resets to now
        /// on a new disclosure.
        /// </summary>
        private DateTime _lastTimeStamp;
        private QuickKeyEnum _quickKey = QuickKeyEnum.NONE;
        /// <summary>
        /// Width the side panel column takes once its animation completes: 0 when collapsed, 336
        /// when open.
        /// </summary>
        private double _sidePanelWidthTarget;

        private Rect _unitGrid;
        /// <summary>
        /// Size of one grid unit in device-independent pixels for the current DPI; rows are 5 units
        /// high and the wave starts 2 units plus a 10 pixel margin from the left.
        /// </summary>
        public Rect UnitGrid
        {
            get { return this._unitGrid; }
            set
            { 
                this._unitGrid = value;
                OnPropertyChanged("UnitGrid");
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Tells the print menu host that printing is unavailable from this page.
            SetEnable?.Invoke(false);
            // Patient must already hold a key before the page loads; the full record is re-read
            // from the database by that key.
            Patient = SecureSQLite3Interface.GetInstance().ReadPatientInfo(Patient.Key);
            patientControl.Patient = Patient;
            patientControl.ClearDisclosure += NewDisclosure;

            (FASTER.core.Status status, DateTime firstTimeStamp) = ECGModule.DStore.GetFirstTimeStamp();
            // Shows when the disclosure data starts, or nothing when the store has no first
            // timestamp yet.
            dateTimeLabel.Text = status.Found ? firstTimeStamp.ToString() : null;

            UnitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
            ECGModule.Dispatcher.NotifyUserEvent += UpdateDisclosureViewUserEvent;
            // Pacemaker detection in the dispatcher follows the patient's record.
            ECGModule.Dispatcher.IsEnabledPacemaker = Patient.Pacemaker;
            ECGModule.Recorder.RecordCompleted += OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull += OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles += OnDeleteOldFiles;
            ekgModule.SelectedPortRemoved += ClearAllWaves;
            ekgModule.PortSelected += RestartDisclosure;

            channel0.Speed = _speed;
            channel0.Label = Utils.LeadLabel(_channelNo);
            channelLabel.Text = channel0.Label;
            // channel0 stays hidden at zero height until live mode gives it 120 pixels.
            channel0Row.Height = new GridLength(0);

            autoButton.IsEnabled = false;
            liveButton.IsChecked = false;
            EnableButtons(false);
            liveButton.Content = TOLIVE;

            rangeComboBox.SelectedIndex = (int)_region;
            leadComboBox.SelectedIndex = _channelNo;

            // A displayBackground value of 0 selects the magenta paper grid with dark strokes; any
            // other value selects a black background with green strokes. The shared brushes are
            // changed in place, so every WaveControl that later takes them from Resources uses the
            // same colours.
            if (ECG.Properties.Settings.Default.displayBackground == 0)    // white
            {
                waveGrid.Background = Resources["magentaGrid"] as DrawingBrush;
                (Resources["guideBrush"] as SolidColorBrush).Color = Colors.DimGray;
                (Resources["labelBrush"] as SolidColorBrush).Color = Colors.Black;
                (Resources["waveBrush"] as SolidColorBrush).Color = Colors.Black;
                dateTimeLabel.Foreground = Brushes.DarkGray;
                channelLabel.Foreground = Brushes.DarkGray;
            }
            else
            {
                waveGrid.Background = Brushes.Black;
                (Resources["guideBrush"] as SolidColorBrush).Color = Colors.YellowGreen;
                (Resources["labelBrush"] as SolidColorBrush).Color = Colors.LimeGreen;
                (Resources["waveBrush"] as SolidColorBrush).Color = Colors.SpringGreen;
                dateTimeLabel.Foreground = Brushes.GhostWhite;
                channelLabel.Foreground = Brushes.GhostWhite;
            }
            channel0.LabelBrush = Resources["labelBrush"] as SolidColorBrush;
            channel0.GuideBrush = Resources["guideBrush"] as SolidColorBrush;
            channel0.WaveBrush = Resources["waveBrush"] as SolidColorBrush;

            ApplySettings();
            // When the module is not in its usual state at load, the stores and views are reset
            // and a fresh disclosure begins.
            if (!ECGModule.IsUsual())
            {
                ClearAllWaves();
                NewDisclosure(true);
            }

            rangeComboBox.Focus();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            patientControl.ClearDisclosure -= NewDisclosure;
            ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
            ECGModule.Dispatcher.NotifyUserEvent -= UpdateDisclosureViewUserEvent;
            ECGModule.Recorder.RecordCompleted -= OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull -= OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles -= OnDeleteOldFiles;
            ekgModule.SelectedPortRemoved -= ClearAllWaves;
            ekgModule.PortSelected -= RestartDisclosure;
            disclosureWave.Children.Clear();
            // Forces a blocking, compacting collection of the generation that holds the now-empty
            // children collection.
            GC.Collect(GC.GetGeneration(disclosureWave.Children), GCCollectionMode.Forced, true, true);
        }
        private void RestartDisclosure()
        {
            ClearAllWaves();
            NewDisclosure(true);
        }
        /// <summary>
        /// With isClear false this does nothing. Otherwise it empties both data stores first, then
        /// resets the row bookkeeping on the UI thread so the next live row starts again at
        /// position 0. Finally, it restarts the event grids' time window at the current second.
        /// </summary>
        private void NewDisclosure(bool isClear)
        {
            if (isClear)
            {
                ECGModule.DStore.Clear();
                ECGModule.EStore.Clear();
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _lastControl = null;
                    _lastDataPosition = 0;
                    disclosureWave.Children.Clear();
                    GC.Collect(GC.GetGeneration(disclosureWave.Children), GCCollectionMode.Forced, true, true);
                    // OnWaveData is detached while channel0 is cleared and attached once again
                    // afterwards.
                    ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
                    channel0.Clear();
                    ECGModule.Dispatcher.DispatchWaveData += OnWaveData; 
                }));
                _lastTimeStamp = Utils.Truncate(DateTime.Now);
                UpdateArrhythmiaEventGrid();
                UpdateUserEventGrid();
            }
        }
        /// <summary>
        /// Clears the live channel and any selection, and disables the buttons until valid data
        /// arrives again. It also arms a single 60 second timer; disposing the previous
        /// subscription first ensures that only the latest timer can fire.
        /// </summary>
        private void ClearAllWaves()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                channel0.Clear();
                channel0.ClearWave();
                ClearSelectionRegion();
                EnableButtons(false);
                _subscriptionForNewDisclosure?.Dispose();
                _subscriptionForNewDisclosure = System.Reactive.Linq.Observable.Timer(TimeSpan.FromSeconds(60))
                                                   .Subscribe((_) =>
                                                   {
                                                       // The timer fires off the UI thread; if the module
                                                       // is still not in its usual state after a minute,
                                                       // the stored data is discarded and a new disclosure
                                                       // starts.
                                                       if (!ECGModule.IsUsual())
                                                       {
                                                           NewDisclosure(true);
                                                       }
                                                   });
            }));
        }
        public void OnWaveData(ECGWaveData wave)
        {
            // Invalid frames are dropped before any UI work is queued.
            if (!wave.IsValid) return;
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Only live mode draws incoming samples; in still mode, the rows show stored data
                // only.
                if ((bool)liveButton.IsChecked) channel0.DrawData(wave.Values[_channelNo], true);
                if (ECGModule.IsUsual()) EnableButtons(true);
            }));
        }

        private void EnableButtons(bool enabled)
        {
            liveButton.IsEnabled = enabled;
            // While live mode is on, the update button stays disabled whatever the data state.
            if (liveButton.IsChecked != true) updateButton.IsEnabled = enabled;
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The 20 pixels are the left margin plus padding; the side panel's current column
            // width is also subtracted.
            _viewWidth = e.NewSize.Width - 20 - sidePanelColumn.Width.Value;
            ArrangeWaveControls();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
            disclosureView.ScrollToBottom();
        }
        /// <summary>
        /// Rebuilds every row from the store, showing at most the newest 1800 entries, counted as
        /// 500 samples each. Example: a store size of 2000 gives 900,000 samples, and with 5,000
        /// samples per row that makes 180 rows, the first starting at sample (2000 − 1800) × 500 =
        /// 100,000.
        /// </summary>
        private void ArrangeWaveControls()
        {
            long totalDataCount = Math.Min(ECGModule.DStore.GetSize(), 1800L) * 500L;
            _dataCountInRow = Utils.GetDataCountBy(VisualTreeHelper.GetDpi(this), _viewWidth, 2, _speed);
            // Ceiling division, so a final partial row still gets its own control.
            _rowCount = (totalDataCount / _dataCountInRow) + ((totalDataCount % _dataCountInRow) > 0 ? 1 : 0);
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                long dataPosition = Math.Max(ECGModule.DStore.GetSize() - totalDataCount / 500L, 0) * 500L;
                disclosureWave.Children.Clear();
                for (long i = 0; i < _rowCount; i++)
                {
                    // Each row sits 5 grid units below the previous one, with its baseline 4 units
                    // down: row 0 at 4, row 1 at 9, row 2 at 14.
                    AddNewWaveControl(dataPosition, (i + 1) * 5 - 1);
                    dataPosition += _dataCountInRow;
                }
                // Rebuilding discards any selection polygons along with the rows, so the auto
                // button must be re-enabled by a new click.
                autoButton.IsEnabled = false;
            }));
        }
        /// <summary>
        /// Called on each channel0 TurnOver in live mode. If the last row was partial, it is
        /// redrawn from the same start position with whatever data now exists, and then a new row
        /// is started one full row further on. With no row yet, the first row starts at sample 0.
        /// </summary>
        private void AddLatestWaveControl()
        {
            (FASTER.core.Status status, DateTime firstTimeStamp) = ECGModule.DStore.GetFirstTimeStamp();
            dateTimeLabel.Text = status.Found ? firstTimeStamp.ToString() : null;
            if (_lastControl == null)
            {
                AddNewWaveControl(0, 4);
            }
            else
            {
                if (_hasRoomInLastControl)
                {
                    int[] lastWaveData = ECGModule.DStore.GetWaveData(_channelNo, _lastDataPosition, _dataCountInRow).Item3;
                    (_, DateTime lastTimeStamp, long eventKey) = ECGModule.DStore.GetTimeStamp(_lastDataPosition);
                    ECGModule.EStore.GetEvents(eventKey, lastWaveData.Length, out List<ECGEventData> eventList);
                    _lastControl.DrawData(lastWaveData, false);
                    _lastControl.DrawECGEvent(lastTimeStamp, eventList);
                }
                // The new row starts right after the last one, whether or not that row was filled;
                // AddNewWaveControl adds nothing if no data exists there yet.
                AddNewWaveControl(_lastDataPosition + _dataCountInRow, _lastControl.ZeroPoint.Y + 5);
            }
            disclosureView.ScrollToBottom();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
        }
        /// <summary>
        /// Builds one row from _dataCountInRow samples starting at dataPosition. It draws the wave,
        /// the events found from that position's event key, and pacemaker marks when the patient
        /// has a pacemaker. An empty read adds nothing and leaves the last-row bookkeeping
        /// unchanged.
        /// </summary>
        private void AddNewWaveControl(long dataPosition, double offsetY)
        {
            (_, string label, int[] data) = ECGModule.DStore.GetWaveData(_channelNo, dataPosition, _dataCountInRow);
            if (data.Length != 0) 
            { 
                (_, DateTime timeStamp, long eventKey) = ECGModule.DStore.GetTimeStamp(dataPosition);
                ECGModule.EStore.GetEvents(eventKey, data.Length, out List<ECGEventData> eventList);
                // Leads with index above 5 get an auto-gain denominator of 2, matching channel0's
                // setting.
                var waveControl = new WaveControl(Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this)), _channelNo > 5 ? 2 : 1)
                { 
                    Label = label,
                    LabelBrush = Resources["labelBrush"] as SolidColorBrush,
                    Guide = GuideSettings.Single,
                    GuideBrush = Resources["guideBrush"] as SolidColorBrush,
                    ZeroPoint = new Point(2, offsetY),
                    Speed = _speed,
                    Gain = _gain,
                    WaveBrush = Resources["waveBrush"] as SolidColorBrush,
                    Margin = new Thickness(10, 0, 0, 0),
                    StartLine = true,
                    StartLineBrush = Brushes.Transparent
                };
                waveControl.DrawData(data, false);
                waveControl.DrawECGEvent(timeStamp, eventList);
                if (Patient.Pacemaker)
                {
                    // Pacemaker flags are read at one per 20 samples, so a 5,000 sample row asks
                    // for 250 flags.
                    ECGModule.DStore.GetPacemakerData(dataPosition, _dataCountInRow / 20L, out bool[] isPacePos);
                    waveControl.DrawPaceMaker(isPacePos);
                }
                disclosureWave.Children.Add(waveControl);
                disclosureWave.InvalidateVisual();
                _lastControl = waveControl;
                _hasRoomInLastControl = data.Length < _dataCountInRow;
                _lastDataPosition = dataPosition;
                // Integer division advances the time bound by whole seconds only: 2,750 samples
                // move it forward by 5 seconds.
                _lastTimeStamp = timeStamp + new TimeSpan(0, 0, data.Length / 500);
            }
        }
        private void disclosureWave_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ECGModule.IsUsual()) return;
            if (liveButton.IsChecked == true) return;
            Point clickedPos = e.GetPosition(disclosureView);
            // Clicks on the label area left of the wave, which is two grid units plus the 10 pixel
            // margin, are ignored.
            if (clickedPos.X < _unitGrid.Width * 2 + 10) return;
            ClearSelectionRegion();
            MakeSelectedRegions(clickedPos);
        }
        /// <summary>
        /// Converts a click into a sample index, centres a region of the selected record period on
        /// it, and outlines that region across as many rows as it spans. Example: with 5,000
        /// samples per row drawn over 1,000 pixels, a click 100 pixels in on row 2 gives 10,000 + 5
        /// × 100 = 10,500. A 10 second period spans 5,000 samples, so the region starts at 8,000
        /// and ends at 12,999.
        /// </summary>
        private void MakeSelectedRegions(Point point)   
        {
            double xOffset = _unitGrid.Width * 2 + 10;
            double scrolledValue = disclosureView.VerticalOffset;
            double heightOfOneWaveControl = _unitGrid.Height * 5;
            long xInControl = (long)(point.X - xOffset);
            // The scroll offset is added so that rows above the viewport are counted.
            long rowNo = (long)(point.Y + scrolledValue) / (long)heightOfOneWaveControl;
            double waveWidthInControl = Utils.GetWaveWidth(VisualTreeHelper.GetDpi(this), _viewWidth, 2, _speed);
            // Samples per pixel is truncated to a whole number before scaling, and the result is
            // rounded down to a multiple of 20.
            long clickedPosInData = (_dataCountInRow * rowNo + (long)(_dataCountInRow / waveWidthInControl) * xInControl) / 20L * 20L;
            long regionInData = Utils.SecondsFrom(_region) * 500;
            long selectedPositionInData = clickedPosInData - regionInData / 2;
            double dataWidth = waveWidthInControl / _dataCountInRow;
            // The start is rounded down to a whole second of 500 samples and clamped at 0, so
            // clicks near the top shift the region rather than cut it.
            _startInData = Math.Max(selectedPositionInData / 500L * 500L, 0);
            WaveRange selectedRange = new WaveRange { Start = _startInData, End = _startInData + regionInData - 1 };
            // Splits the region into pieces of at most one row's length; each piece gets its own
            // rectangle.
            selectedRange.Fold(out List<WaveRange> folded, _dataCountInRow);
            foreach (var range in folded)
            {
                GetPointsFrom(out PointCollection points, range, xOffset, dataWidth);
                _selectedRegion.Add(new Polygon 
                { 
                    Stroke = Default.displayBackground == 0 ? Brushes.Black : Brushes.GhostWhite, 
                    StrokeThickness = 1.5, 
                    StrokeDashArray = new DoubleCollection() { 3, 2 }, 
                    Fill = Brushes.Transparent, 
                    Points = points 
                });
            }
            foreach (var region in _selectedRegion)
            {
                disclosureWave.Children.Add(region);
            }
            (FASTER.core.Status statusFrom, _, _) = ECGModule.DStore.GetTimeStamp(_startInData);
            (FASTER.core.Status statusTo, _, _) = ECGModule.DStore.GetTimeStamp(_startInData + regionInData);
            // Booking is only offered when the store holds timestamps for both the start and the
            // end of the region.
            autoButton.IsEnabled = statusFrom.Found && statusTo.Found;
        }
        /// <summary>
        /// Removes only the selection polygons, leaving the wave rows in place, and disables
        /// booking.
        /// </summary>
        private void ClearSelectionRegion()
        {
            foreach (var item in _selectedRegion)
            {
                disclosureWave.Children.Remove(item);
            }
            _selectedRegion.Clear();
            autoButton.IsEnabled = false;
        }
        /// <summary>
        /// Builds the rectangle for one folded piece. Its row is taken from the midpoint, and its x
        /// position from the offset within that row. Example: samples 8,000 to 9,999 with 5,000 per
        /// row and 0.2 pixels per sample fall on row 1, starting 600 pixels past the offset and 400
        /// pixels wide.
        /// </summary>
        private void GetPointsFrom(out PointCollection points, WaveRange range, double offset, double dataWidth)
        {
            long rowNo = (range.Start + range.End) / 2 / _dataCountInRow;
            double xStart = range.Start % _dataCountInRow * dataWidth + offset;
            double xWidth = (range.End - range.Start + 1) * dataWidth;
            double yStart = rowNo * _unitGrid.Height * 5;
            double yHeight = _unitGrid.Height * 5;
            points = new PointCollection() { 
                new Point(xStart, yStart),
                new Point(xStart + xWidth, yStart), 
                new Point(xStart + xWidth, yStart + yHeight), 
                new Point(xStart, yStart + yHeight) };
        }
        /// <summary>
        /// Only when the width animation ends is the panel's final width committed to the column;
        /// the rows are then rebuilt for the new view width.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget, GridUnitType.Pixel);
            _viewWidth = ActualWidth - 20 - sidePanelColumn.Width.Value;
            ArrangeWaveControls();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
        }

        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 0;
            // Checking the button collapses the panel from 336 pixels to 0.
            sidePanel_Animation(336, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, 336);
        }
        private void sidePanel_Animation(double from, double to)
        {
            var closeAnimation = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromSeconds(0.3)),
                From = from,
                To = to
            };
            // The handler is attached to each new animation, so every open or close triggers one
            // re-layout.
            closeAnimation.Completed += CloseAnimation_Completed;
            sidePanel.BeginAnimation(WidthProperty, closeAnimation);
        }

        /// <summary>
        /// A patient without an ID must first be completed in the patient dialog; if the dialog is
        /// cancelled, the booking is dropped and any pending quick key is cleared. Otherwise, the
        /// recording is booked from the selected region's start time.
        /// </summary>
        private async void autoButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(Patient?.PatientId?.Length > 0))
            {
                PatientWindow pWindow = new PatientWindow { Patient = Patient };
                pWindow.ShowDialog();
                if (pWindow.Result != MessageBoxResult.OK)
                {
                    autoButton.IsChecked = false;
                    _quickKey = QuickKeyEnum.NONE;
                    return;
                }
                patientControl.UpdatePatientTitle(pWindow.Patient);
                Patient = pWindow.Patient;
            }
            (_, DateTime startTime, _) = ECGModule.DStore.GetTimeStamp(_startInData);
            ECGModule.Recorder.Booking(Patient, startTime, _region, WorkOrder);
            await ECGModule.Recorder.DoJob(null, false);
        }
        /// <summary>
        /// Raised by the recorder when a study is written. The file list item is built from the
        /// stored patient record, and the pending quick key then decides the follow-up on the UI
        /// thread.
        /// </summary>
        private void OnRecordCompleted(Study study)
        {
            SecureSQLite3Interface db = SecureSQLite3Interface.GetInstance();
            PatientInfo info = db.ReadPatientInfo(study.PatientKey);
            FileListItem item = new FileListItem
            {
                ID = info.PatientId,
                Key = info.Key,
                FirstName = info.FirstName,
                LastName = info.LastName,
                BirthDate = info.Birthday.ToString(Utils.GetDateFormat((DateFormatEnum)Default.generalDateFormat)),
                Sex = Utils.GenderLabelFrom(info.Gender),
                FileName = study.RecordFile,
                CreationTime = study.RecordTime,
                AccessNumber = study.AccessNum,
                Period = study.Period
            };
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_quickKey == QuickKeyEnum.F12)
                {
                    // For F12, the study is printed and then its database record is removed, while
                    // its file is kept.
                    new PrintService(false).Print(item, true);
                    DeleteCurrentRecord(item, false);
                    _quickKey = QuickKeyEnum.NONE;
                }
                else if (_quickKey == QuickKeyEnum.F11)
                {
                    // For F11, _quickKey is reset in OnExportStatus rather than here, unless
                    // nothing is exported.
                    FileCollection itemToSend = new FileCollection() { item };
                    if (FileUtils.IsExportable(itemToSend, true))
                    {
                        FileExporter exporter = new FileExporter
                        {
                            FileList = itemToSend,
                            RetryQueueControl = retryQueue
                        };
                        exporter.SendStatusHandler += OnExportStatus;
                        exporter.Start(StudySendTriggerEnum.MANUAL, false);
                    }
                    else
                    {
                        _quickKey = QuickKeyEnum.NONE;
                    }
                }
                else if (_quickKey == QuickKeyEnum.F10)
                {
                    // F10 only records the study; nothing else follows.
                    _quickKey = QuickKeyEnum.NONE;
                }
                else
                {
                    // With no quick key, the study opens in the preview page.
                    PreviewHandler?.Invoke(info, item, study.Id, ECGPreviewPage.RunMode.Batch);
                }
            }));
        }
        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            // Statuses ordered above COMPLETED are treated as failures; a null item switches the
            // message to the general export check.
            if (status > StudyStatusEnum.COMPLETED)
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var mWindow = new MessageWindow
                    {
                        Topmost = true,
                        Title = NETWORKERROR,
                        Image = MessageBoxImage.Asterisk,
                        Button = MessageWindowButton.OK,
                        Message = EXPORTFAIL
                    };
                    if (item == null) mWindow.Message = CHECKEXPORT;
                    mWindow.Show();
                }));
            }
            else
            {
                // After a successful USB export, the record and its file are deleted only when the
                // export came from F11. For other transfer types, they are deleted when the
                // delete-after-export setting is on.
                if (Default.fileExport == (int)DataTransferType.Export_USB)
                {
                    if (_quickKey == QuickKeyEnum.F11) DeleteCurrentRecord(item); 
                }
                else if (Default.fileDeleteAfterExportServer)
                {
                    DeleteCurrentRecord(item); 
                }
            }
            // The quick key is cleared on every status, successful or not.
            _quickKey = QuickKeyEnum.NONE;
        }
        /// <summary>
        /// Removes the study's database row, identified by the page's current patient key together
        /// with the item's record time, file and access number. It then deletes the file when
        /// asked, ignoring any failure to do so.
        /// </summary>
        private void DeleteCurrentRecord(FileListItem item, bool isFileDelete = true)
        {
            List<Study> list = new List<Study>
            {
                new Study
                {
                    PatientKey = Patient.Key,
                    RecordTime = item.CreationTime,
                    RecordFile = item.FileName,
                    AccessNum = item.AccessNumber
                }
            };
            SecureSQLite3Interface.GetInstance().DeleteRecord(list);
            if (isFileDelete)
            {
                try { new FileInfo(item.FileName).Delete(); } catch { }
            }
        }
        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateDisclosureView();
        }
        /// <summary>
        /// Called by the dispatcher for user events, possibly off the UI thread, so the rebuild is
        /// marshalled onto it.
        /// </summary>
        private void UpdateDisclosureViewUserEvent()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                UpdateDisclosureView();
            }));
        }
        /// <summary>
        /// Rebuilds all rows and both event grids from the stores, jumps to the newest row, and
        /// refreshes the start time label.
        /// </summary>
        private void UpdateDisclosureView()
        {
            ArrangeWaveControls();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
            disclosureView.ScrollToBottom();
            (FASTER.core.Status status, DateTime firstTimeStamp) = ECGModule.DStore.GetFirstTimeStamp();
            dateTimeLabel.Text = status.Found ? firstTimeStamp.ToString() : null;
        }
        private void liveButton_Checked(object sender, RoutedEventArgs e)
        {
            liveButton.Content = TOSTILL;
            updateButton.IsEnabled = false;
            channel0Row.Height = new GridLength(120);
            // In live mode, each TurnOver of channel0 appends the newest stored row.
            channel0.TurnOver += AddLatestWaveControl;
            channel0.Clear();
            disclosureView.ScrollToBottom();
            ArrangeWaveControls();
        }
        private void liveButton_Unchecked(object sender, RoutedEventArgs e)
        {
            channel0.Clear();
            // The TurnOver handler is removed so that no rows are appended in still mode.
            channel0.TurnOver -= AddLatestWaveControl;
            updateButton.IsEnabled = true;
            channel0Row.Height = new GridLength(0);
            liveButton.Content = TOLIVE;
            ArrangeWaveControls();
        }
        private void rangeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before the page has loaded are ignored.
            if (IsLoaded)
            {
                _region = (RecordPeriodEnum)rangeComboBox.SelectedIndex;
                ClearSelectionRegion();
                Default.Save();
            }
        }

        private void leadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // OnWaveData is detached while the lead changes, so frames are not drawn on
                // channel0 with a half-updated lead.
                ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
                channel0.Clear();
                _channelNo = leadComboBox.SelectedIndex;
                channel0.Label = Utils.LeadLabel(_channelNo);
                channelLabel.Text = channel0.Label;
                channel0.AutoGainDenominator = _channelNo > 5 ? 2 : 1;
                ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
                ArrangeWaveControls();
                Default.Save();
            }
        }

        private void speedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // _speed must be set before ArrangeWaveControls, because the samples per row
                // depend on it.
                _speed = (PaperSpeedEnum)speedComboBox.SelectedIndex;
                ArrangeWaveControls();
                channel0.Speed = _speed;
            }
        }

        private void gainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                _gain = (SignalGainEnum)gainComboBox.SelectedIndex;
                ArrangeWaveControls();
                channel0.Gain = _gain;
                channel0.AutoGainDenominator = _channelNo > 5 ? 2 : 1;
            }

        }
        /// <summary>
        /// Reloads speed, gain and lead from the saved settings. It rebuilds the rows with the
        /// saved speed before switching channel0's label and gain, with OnWaveData detached for
        /// that switch.
        /// </summary>
        private void ApplySettings()
        {
            _speed = (PaperSpeedEnum)Default.disclosureSpeed;
            _gain = (SignalGainEnum)Default.disclosureGain;
            ArrangeWaveControls();
            ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
            channel0.Speed = _speed;
            channel0.Gain = _gain;
            _channelNo = Default.disclosureLead;
            channel0.Label = Utils.LeadLabel(_channelNo);
            channelLabel.Text = channel0.Label;
            channel0.AutoGainDenominator = _channelNo > 5 ? 2 : 1;
            channel0.Clear();
            ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
        }
        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    ClearSelectionRegion();
                    break;
                case Key.Home:
                    disclosureView.ScrollToTop();
                    break;
                case Key.End:
                    disclosureView.ScrollToBottom();
                    break;
                case Key.PageUp:
                    disclosureView.PageUp();
                    break;
                case Key.PageDown:
                    disclosureView.PageDown();
                    break;
                default: break;
            }
        }
        /// <summary>
        /// Lists events whose code is below the user event code, between the store's first
        /// timestamp and _lastTimeStamp, and scrolls to the newest one.
        /// </summary>
        private void UpdateArrhythmiaEventGrid()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                DateTime firstTimeStamp = ECGModule.DStore.GetFirstTimeStamp().Item2;
                ECGModule.EStore.GetEvents(Event => Event < (int)ArrhythmiaEnum.USR, firstTimeStamp, _lastTimeStamp, out List<ECGEventLabel> eventList);
                arrhythmiaEventGrid.ItemsSource = eventList;
                // Column widths are set again on every refresh; the first column stays fixed at 72
                // and the second fills the rest.
                arrhythmiaEventGrid.Columns[0].Width = new DataGridLength(72);
                arrhythmiaEventGrid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                arrhythmiaEventGrid.Columns[0].MinWidth = 72;
                arrhythmiaEventGrid.Columns[1].MinWidth = 100;
                if (eventList.Count > 0) arrhythmiaEventGrid.ScrollIntoView(eventList[eventList.Count - 1]);
            }));
        }
        private void UpdateUserEventGrid()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                DateTime firstTimeStamp = ECGModule.DStore.GetFirstTimeStamp().Item2;
                // Only events whose code equals the user event code appear here.
                ECGModule.EStore.GetEvents(Event => Event == (int)ArrhythmiaEnum.USR, firstTimeStamp, _lastTimeStamp, out List<ECGEventLabel> eventList);
                userEventGrid.ItemsSource = eventList;
                userEventGrid.Columns[0].Width = new DataGridLength(72);
                userEventGrid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                userEventGrid.Columns[0].MinWidth = 72;
                userEventGrid.Columns[1].MinWidth = 100;
                if (eventList.Count > 0) userEventGrid.ScrollIntoView(eventList[eventList.Count - 1]);
            }));
        }
        private void arrhythmiaEventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ScrollToFocusedWave(arrhythmiaEventGrid.SelectedItem as ECGEventLabel);
        }
        private void userEventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ScrollToFocusedWave(userEventGrid.SelectedItem as ECGEventLabel);
            // Keeps keyboard focus on the grid so that the Delete handler below receives key
            // presses.
            Keyboard.Focus(userEventGrid);
        }
        private void userEventGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete in the event's TextBox deletes a character, not the event.
            if (e.Key == Key.Delete && e.OriginalSource is not TextBox)
            {
                if (userEventGrid.SelectedItem is ECGEventLabel eventLabel)
                {
                    // After deleting the event, the whole view is rebuilt so its marker disappears
                    // from the rows.
                    ECGModule.EStore.DeleteEvent(eventLabel.Key);
                    UpdateDisclosureView();
                }
            }
        }
        private void userEventGrid_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return saves the edited text to the event and rebuilds the view; Escape leaves the
            // edit without saving. Either way, focus returns to the grid.
            if (e.Key == Key.Return)
            {
                var senderBox = sender as TextBox;
                ECGEventLabel selectedItem = userEventGrid.SelectedItem as ECGEventLabel;
                if (selectedItem != null) 
                {
                    ECGModule.EStore.UpdateEvent(selectedItem.Key, senderBox.Text);
                    UpdateDisclosureView();
                }
                Keyboard.Focus(userEventGrid);
            }
            else if (e.Key == Key.Escape)
            {
                Keyboard.Focus(userEventGrid);
            }
        }
        /// <summary>
        /// Clears the focus marks on every row, then focuses the first matching event in each row
        /// whose time span contains the stamp, scrolling to that row. The span is taken as the
        /// row's start plus its whole seconds.
        /// </summary>
        private void ScrollToFocusedWave(ECGEventLabel eventLabel)
        {
            if (eventLabel == null) return;
            // The selection polygons must be removed first, because the loop below casts every
            // child to WaveControl.
            ClearSelectionRegion();
            foreach (WaveControl control in disclosureWave.Children)
            {
                control.ClearFocusEvent();
                var timeFrom = control.StartTime;
                var timeTo = control.StartTime.AddSeconds(_dataCountInRow / 500L);
                if (timeFrom <= eventLabel.Stamp && eventLabel.Stamp <= timeTo)
                {
                    foreach (var item in control.Events)
                    {
                        if (item.TimeStamp == eventLabel.Stamp)
                        {
                            control.FocusEvent(eventLabel.Stamp);
                            ScrollTo(control.ZeroPoint.Y);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// y is a row baseline in grid units; the target sits 3 units above it. If the target lies
        /// outside the visible band, the view pages to the multiple of the viewport height that
        /// contains it. Example: y = 49 with 10 pixel units gives 460; with a 300 pixel viewport at
        /// offset 0, the view moves to 300.
        /// </summary>
        private void ScrollTo(double y)
        {
            double candidate = Math.Max(0, y - 3) * _unitGrid.Height;
            double from = disclosureView.VerticalOffset;
            double to = from + disclosureView.ViewportHeight;
            if (!(from < candidate) || !(candidate < to))
            {
                var newValue = (long)(candidate / disclosureView.ViewportHeight);
                disclosureView.ScrollToVerticalOffset(newValue * disclosureView.ViewportHeight);
            }
        }
        public void PrintMenuSelected()
        {
        }

        #region == themes ==
        /// <summary>
        /// Adds the light or dark colour and icon resources, chosen by the system dark mode check.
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
        /// ResourceDictionary.Add rejects a key that is already present, so each theme may be added
        /// only once per page, as the constructor does. Images are loaded as pack URIs from the
        /// chosen folder.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
                default: break;
            }
        }
        private void SetWhiteTheme()
        {
            // color brushes
            AddResource(ResourceEnum.ColorBrush, "BoardBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "HeartRateBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "HeartRateTxtBrush", "#ff8400");
            AddResource(ResourceEnum.ColorBrush, "LeadBoxBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "AutoDefaultBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "AutoDisableBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "UpdateDisableBrush", "#ffffff");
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
            AddResource(ResourceEnum.ColorBrush, "EventTitleBkBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "EventTitleTxtBrush", "#d3e0ec");
            AddResource(ResourceEnum.ColorBrush, "EventBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "EventTxtBrush", "#758fa9");
            // icon images
            AddIconImages(ResourceEnum.PngImageWhite);
        }
        private void SetDarkTheme()
        {
            // color brushes
            AddResource(ResourceEnum.ColorBrush, "BoardBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "HeartRateBoxBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "HeartRateTxtBrush", "#ffa200");
            AddResource(ResourceEnum.ColorBrush, "LeadBoxBkBrush", "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "AutoDefaultBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "AutoDisableBrush", "#565b6a");
            AddResource(ResourceEnum.ColorBrush, "UpdateDisableBrush", "#656a79");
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
            AddResource(ResourceEnum.ColorBrush, "EventTitleBkBrush", "#4f5563");
            AddResource(ResourceEnum.ColorBrush, "EventTitleTxtBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "EventBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "EventTxtBrush", "#b1b8cc");
            // icon images
            AddIconImages(ResourceEnum.PngImageBlack);
        }
        /// <summary>
        /// The same resource keys are used for both themes; only the image folder differs.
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
            AddResource(blackOrWhite, "UpdateButtonEU", "update-button-296-x-40-default.png");
            AddResource(blackOrWhite, "UpdateButtonEC", "update-button-296-x-40-select.png");
            AddResource(blackOrWhite, "UpdateButtonO", "update-button-296-x-40-over.png");
            AddResource(blackOrWhite, "UpdateButtonD", "update-button-296-x-40-disable.png");
            AddResource(blackOrWhite, "LiveButtonEU", "to-still-296-x-40.png");
            AddResource(blackOrWhite, "LiveButtonEC", "to-live-296-x-40.png");
        }
        #endregion
        /// <summary>
        /// Shows a topmost notice that closes after 3 seconds, warning that storage may be full.
        /// </summary>
        private void OnStorageMightbeFull()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                var mWindow = new MessageWindow
                {
                    Topmost = true,
                    TimeOutMs = 3000,
                    Title = SYSTEM,
                    Image = MessageBoxImage.Asterisk,
                    Button = MessageWindowButton.OK,
                    Message = STORAGEFULL
                };
                mWindow.Show();
            }));
        }
        /// <summary>
        /// Shows a topmost notice, closing after 3 seconds, that old files are being deleted.
        /// </summary>
        private void OnDeleteOldFiles()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                var mWindow = new MessageWindow
                {
                    Topmost = true,
                    TimeOutMs = 3000,
                    Title = SYSTEM,
                    Image = MessageBoxImage.Exclamation,
                    Button = MessageWindowButton.OK,
                    Message = DELETEOLDFILES
                };
                mWindow.Show();
            }));
        }
        public void ProcessF8Key()
        {
            patientControl.EventMouseDown(this, null);
        }
        /// <summary>
        /// F9 books the selected region without setting a quick key, so the completed study follows
        /// whatever key is already pending, which is normally the preview.
        /// </summary>
        public void ProcessF9Key()
        {
            if (autoButton.IsEnabled)
            {
                autoButton_Click(this, null);
            }
        }
        /// <summary>
        /// F10 to F12 only act when a region is selected; each sets the quick key before booking so
        /// that OnRecordCompleted can choose its follow-up.
        /// </summary>
        public void ProcessF10Key()
        {
            if (autoButton.IsEnabled)
            {
                _quickKey = QuickKeyEnum.F10;
                autoButton_Click(this, null);
            }
        }
        public void ProcessF11Key()
        {
            if (autoButton.IsEnabled)
            {
                _quickKey = QuickKeyEnum.F11;
                autoButton_Click(this, null);
            }
        }
        public void ProcessF12Key()
        {
            if (autoButton.IsEnabled)
            {
                _quickKey = QuickKeyEnum.F12;
                autoButton_Click(this, null);
            }
        }
        public void RefreshRetryQueueControl()
        {
            retryQueue.UpdateStatus();
        }
    }
}
