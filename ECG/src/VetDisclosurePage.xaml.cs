/*
 * Shows one ECG lead from ECGModule.DStore as a scrolling stack of WaveControl rows, with events
 * from ECGModule.EStore drawn on the rows and listed in two side grids, arrhythmia events and user
 * events. Page_Loaded subscribes to dispatcher, recorder and port events, and Page_Unloaded
 * removes the same handlers. In live mode, incoming packets are drawn on the channel0 strip, and
 * each channel0.TurnOver appends the newest stored row. A click on the rows selects a span of the
 * chosen record period. The auto button or keys F9 to F12 then book a recording of that span, and
 * OnRecordCompleted previews, prints, exports or drops the result according to _quickKey.
 * Throughout, 500 samples count as one second and as one store unit.
 */
using CommonLibs;
using Database;
using ECG.FileFormat;
using ECG.Patient;
using ECG.Print;
using FASTER.core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ECG
{
    /// <summary>
    /// DisclosurePage.xaml 
    /// </summary>
    public partial class VetDisclosurePage : System.Windows.Controls.Page, IPrintMenu, INotifyPropertyChanged
    {
        /// <summary>
        /// Chooses the follow-up OnRecordCompleted runs after a booked recording. ProcessF10Key to
        /// ProcessF12Key set it, and it returns to NONE once handled. F9 is never assigned here, so
        /// F9 and NONE both fall through to the preview handler.
        /// </summary>
        public enum QuickKeyEnum
        {
            NONE,
            F9,
            F10,
            F11,
            F12
        }

        /// <summary>
        /// Must be set before the page loads, because Page_Loaded dereferences its Key to reread
        /// the stored record and then replaces it with that record.
        /// </summary>
        public Database.PetInfo Pet { get; set; }
        /// <summary>
        /// Passed unchanged to Recorder.Booking with each booked recording.
        /// </summary>
        public Database.PetWorklistItem WorkOrder { get; set; }
        /// <summary>
        /// OnRecordCompleted raises this when no quick key is pending, so the finished study opens
        /// in the preview page in Batch mode.
        /// </summary>
        public delegate void PreviewSelected(Database.PetInfo info, Database.FileListItem item, int studyId, VetECGPreviewPage.RunMode mode);
        public event PreviewSelected PreviewHandler;

        /// <summary>
        /// Lead index used by both the rows and the live strip. Indices above 5 get an auto-gain
        /// denominator of 2 instead of 1.
        /// </summary>
        private int _channelNo = Properties.Settings.Default.disclosureLead;
        private PaperSpeedEnum _speed = (PaperSpeedEnum)Properties.Settings.Default.disclosureSpeed;
        private SignalGainEnum _gain = (SignalGainEnum)Properties.Settings.Default.disclosureGain;
        /// <summary>
        /// Record period used for the selection length. Each value maps one-to-one onto a
        /// rangeComboBox index.
        /// </summary>
        private RecordPeriodEnum _region = (RecordPeriodEnum)Properties.Settings.Default.disclosureRecordPeriod;

        /// <summary>
        /// Dashed rectangles for the current selection, one for each folded piece. They sit in
        /// disclosureWave.Children next to the WaveControl rows.
        /// </summary>
        private List<Polygon> _selectedRegion = new List<Polygon>();

        /// <summary>
        /// Samples per row, derived from DPI, view width and paper speed. Every conversion between
        /// a sample position and a row divides by it.
        /// </summary>
        private long _dataCountInRow = 0;
        private long _rowCount = 0;
        /// <summary>
        /// Width left for rows: the page width less 20 and the side panel column width.
        /// </summary>
        private double _viewWidth = 0;
        /// <summary>
        /// Newest row. AddLatestWaveControl extends the view from it.
        /// </summary>
        private WaveControl _lastControl = null;
        /// <summary>
        /// True when the newest row received fewer samples than a full row. AddLatestWaveControl
        /// then refills that row before adding the next one.
        /// </summary>
        private bool _hasRoomInLastControl = false;
        /// <summary>
        /// First sample of the newest row. The next row starts one row length after it.
        /// </summary>
        private long _lastDataPosition = 0;
        /// <summary>
        /// First sample of the current selection, a multiple of 500. autoButton_Click uses its time
        /// stamp as the recording start.
        /// </summary>
        private long _startInData = 0;
        /// <summary>
        /// One-shot 60-second timer started by ClearAllWaves. It is disposed and replaced each
        /// time, so only the newest pending restart can fire.
        /// </summary>
        private IDisposable _subscriptionForNewDisclosure;
        /// <summary>
        /// Upper end of the time window shown in both event grids. AddNewWaveControl moves it to
        /// the end of the newest row, and NewDisclosure resets it to the truncated current time.
        /// </summary>
        private DateTime _lastTimeStamp = DateTime.Now;
        private QuickKeyEnum _quickKey = QuickKeyEnum.NONE;

        /// <summary> 現在の画面サイズ </summary>
        private Rect _unitGrid = new Rect();

        /// <summary>
        /// Width the side panel is animating towards. CloseAnimation_Completed applies it to the
        /// column once the animation ends.
        /// </summary>
        private double _sidePanelWidthTarget;

        #region Initialize
        public VetDisclosurePage()
        {
            Title = "DisclosurePage";
            ClipToBounds = true;
            IsHitTestVisible = true;

            // Bindings in the page's XAML resolve against the page itself, so UnitGrid changes
            // reach them through PropertyChanged.
            DataContext = this;

            InitializeComponent();
            // Theme brushes and icon images are added to the page Resources after
            // InitializeComponent. This is the only call, once per instance; adding the same keys
            // to the ResourceDictionary a second time would throw.
            InitializeTheme();
        }
        #endregion Initialize

        #region INotifyPropertyChanged の実装
        /// <summary>
        /// データバインドを使用する場合、イベントを実装するのは必須
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }
        #endregion

        #region Properties relating graph size
        public Rect UnitGrid
        {
            get { return _unitGrid; }
            // Setter raises PropertyChanged, so the value Page_Loaded computes from the current
            // DPI reaches bound elements.
            set { _unitGrid = value; OnPropertyChanged("UnitGrid"); }
        }
        #endregion Properties relating graph size

        #region Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Disables the print menu through SetEnable on every load; nothing in this page
            // enables it again.
            SetEnable?.Invoke(false);

            // Reloaded by Key, so Pacemaker and PetId used later come from the stored record.
            Pet = SecureSQLite3Interface.GetInstance().ReadPetInfo(Pet.Key);
            petControl.Pet = Pet;
            petControl.ClearDisclosure += NewDisclosure;

            (var status, var dtime) = ECGModule.DStore.GetFirstTimeStamp();
            // Shows the store's first time stamp, or clears the label when the store has none.
            dateTimeLabel.Text = (status.Found) ? dtime.ToString() : null;
            // Grid unit for the current DPI. MakeSelectedRegions, GetPointsFrom and ScrollTo
            // measure rows in multiples of its height.
            UnitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));

            // イベント登録
            ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
            // Each handler added here is removed again in Page_Unloaded; a new subscription needs
            // its matching removal there.
            ECGModule.Dispatcher.NotifyUserEvent += UpdateDisclosureViewUserEvent;
            // Pacemaker detection follows the reloaded pet.
            ECGModule.Dispatcher.IsEnabledPacemaker = Pet.Pacemaker;
            ECGModule.Recorder.RecordCompleted += OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull += OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles += OnDeleteOldFiles;
            ekgModule.SelectedPortRemoved += ClearAllWaves;
            ekgModule.PortSelected += RestartDisclosure;

            // やっと準備整った
            channel0.Speed = _speed;
            // Live strip takes the stored speed and lead before any packet arrives.
            channel0.Label = Utils.LeadLabel(_channelNo);
            channelLabel.Text = channel0.Label;

            // LIVE画面OFF、オートボタンOFF
            channel0Row.Height = new GridLength(0);
            // The page opens in still mode with the live row collapsed. Auto stays off until a
            // selection is made, and live/update stay off until OnWaveData sees
            // ECGModule.IsUsual().
            autoButton.IsEnabled = false;
            liveButton.IsChecked = false;
            EnableButtons(false);
            liveButton.Content = Properties.Resources.TOLIVE;
            rangeComboBox.SelectedIndex = (int)_region;
            leadComboBox.SelectedIndex = _channelNo;

            // Setting 0 gives a magenta grid with dark traces; any other value gives a black
            // background with green traces. Only the Color of the shared brush instances changes,
            // and channel0 and every WaveControl built later take those same instances from
            // Resources.
            if (Properties.Settings.Default.displayBackground == 0)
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

            // Rows are first built here, with speed and gain reread from settings.
            ApplySettings();

            // データの表示
            if (!ECGModule.IsUsual())
            {
                ClearAllWaves();
                NewDisclosure(true);
            }

            rangeComboBox.Focus();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            petControl.ClearDisclosure -= NewDisclosure;

            // イベント解除 - ECG画面が戻ってきてイベント登録した後、このControlの要素がイベントを呼んでしまう
            ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
            ECGModule.Dispatcher.NotifyUserEvent -= UpdateDisclosureViewUserEvent;
            ECGModule.Recorder.RecordCompleted -= OnRecordCompleted;
            ECGModule.Recorder.StorageMightbeFull -= OnStorageMightbeFull;
            ECGModule.Recorder.DeleteOldFiles -= OnDeleteOldFiles;
            ekgModule.SelectedPortRemoved -= ClearAllWaves;
            ekgModule.PortSelected -= RestartDisclosure;

            // 表示を消去する
            disclosureWave.Children.Clear();
            // Forced, blocking, compacting collection of the generation holding the children
            // collection, so the removed row visuals are released at once.
            GC.Collect(GC.GetGeneration(disclosureWave.Children), GCCollectionMode.Forced, true, true);
        }

        /// <summary>
        /// Runs when a port is selected. It does what the 60-second timer does, but at once and
        /// without checking ECGModule.IsUsual().
        /// </summary>
        private void RestartDisclosure()
        {
            ClearAllWaves();
            NewDisclosure(true);
        }

        /// <summary>
        /// LIVEで計測を開始した場合は、計測が完了したタイミングで消去し、
        /// あらたなチャンクが届くまで1分待つ（ヘッドを抜いている場合を想定）
        /// </summary>
        /// <param name="isClear"></param>
        private void NewDisclosure(bool isClear)
        {
            // Only true does any work; false leaves stores and view as they are.
            if (isClear)
            {
                // Both stores are emptied before the UI reset, so rows and events rebuilt
                // afterwards start from position 0.
                ECGModule.DStore.Clear();
                ECGModule.EStore.Clear();
                // Invoke is synchronous on the UI thread, so the timer in ClearAllWaves can call
                // this from a background thread.
                Dispatcher.Invoke(DispatcherPriority.Normal,
                    new Action(
                    delegate
                    {
                        _lastControl = null;
                        _lastDataPosition = 0;
                        disclosureWave.Children.Clear();
                        GC.Collect(GC.GetGeneration(disclosureWave.Children), GCCollectionMode.Forced, true, true);
                        // OnWaveData is detached while channel0 is cleared and attached again
                        // after, leaving the page subscribed.
                        ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
                        channel0.Clear();
                        ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
                    }));
                // Grid window now ends at the current second. With both stores empty, the grids
                // stay empty until new rows extend _lastTimeStamp.
                _lastTimeStamp = Utils.Truncate(DateTime.Now);
                UpdateArrhythmiaEventGrid();
                UpdateUserEventGrid();
            }
        }

        private void ClearAllWaves()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    channel0.Clear();
                    channel0.ClearWave();
                    ClearSelectionRegion();
                    EnableButtons(false);
                    _subscriptionForNewDisclosure?.Dispose();
                    // Observable.Timer fires once after 60 seconds on a background thread. If the
                    // module still is not in its usual state, the stores are reset; NewDisclosure
                    // marshals its own UI work.
                    _subscriptionForNewDisclosure = Observable.Timer(TimeSpan.FromSeconds(60)).Subscribe(_ =>
                    {
                        if (!ECGModule.IsUsual())
                        {
                            NewDisclosure(true);
                        }
                    });
                }));
        }

        public void OnWaveData(ECGWaveData wave)
        {
            // Invalid packets are dropped before any UI-thread work is queued.
            if (!wave.IsValid)
            {
                return;
            }
            Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    if (liveButton.IsChecked == true)
                    {
                        // Only the selected lead's values go to the live strip, and only in live
                        // mode.
                        channel0.DrawData(wave.Values[_channelNo], true);
                    }

                    // Buttons are only ever enabled here; ClearAllWaves is what disables them
                    // again.
                    if (ECGModule.IsUsual())
                    {
                        EnableButtons(true);
                    }
                }));
        }

        private void EnableButtons(bool yesNo)
        {
            liveButton.IsEnabled = yesNo;
            // In live mode the update button stays disabled, as liveButton_Checked left it; only
            // in still mode does it follow yesNo.
            if (liveButton.IsChecked == false)
            {
                updateButton.IsEnabled = yesNo;
            }
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Row width excludes the side panel column and 20 more pixels. ArrangeWaveControls
            // rebuilds every row for the new width.
            _viewWidth = e.NewSize.Width - 20 - sidePanelColumn.Width.Value;
            ArrangeWaveControls();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
            disclosureView.ScrollToBottom();
        }

        /// <summary>
        /// 表示されているストア波形を描画する
        /// </summary>
        private void ArrangeWaveControls()
        {
            // Caps the view at the newest 1800 store units. For example, 2000 stored units give
            // Math.Min 1800 and 900,000 samples.
            long totalDataCount = Math.Min(ECGModule.DStore.GetSize(), 1800) * 500;
            _dataCountInRow = Utils.GetDataCountBy(VisualTreeHelper.GetDpi(this), _viewWidth, 2, _speed);
            // Ceiling division. For example, 12,500 samples in rows of 5000 give 2 full rows plus
            // 1 partial row, so 3 rows.
            _rowCount = (totalDataCount / _dataCountInRow) + ((totalDataCount % _dataCountInRow > 0) ? 1 : 0);
            Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    // Starts at the oldest of the shown units. Continuing the example, (2000 −
                    // 1800) × 500 = 100,000, so the oldest 200 units are skipped.
                    long current = Math.Max(ECGModule.DStore.GetSize() - (totalDataCount / 500), 0) * 500;
                    // Clearing removes the selection polygons as well as the old rows.
                    disclosureWave.Children.Clear();
                    for (long i = 0; i < _rowCount; i++)
                    {
                        // ZeroPoint Y runs 4, 9, 14 and so on in grid units. Each row is five
                        // units tall, matching rowHeight in MakeSelectedRegions and GetPointsFrom.
                        AddNewWaveControl(current, ((i + 1) * 5) - 1);
                        current = current + _dataCountInRow;
                    }
                    // Any selection was removed with the children, so auto is disabled until a new
                    // click.
                    autoButton.IsEnabled = false;
                }));
        }

        /// <summary>
        /// ストアの末尾に来た波形を描画する
        /// </summary>
        private void AddLatestWaveControl()
        {
            (var status, var dtime) = ECGModule.DStore.GetFirstTimeStamp();
            dateTimeLabel.Text = (status.Found) ? dtime.ToString() : null;

            // With no row yet, the first row starts at sample 0.
            if (_lastControl == null)
            {
                // 初期表示
                AddNewWaveControl(0, 4);
            }
            else
            {
                if (_hasRoomInLastControl)
                {
                    // The partial newest row is redrawn with a full row of data from its own
                    // start, and its events are refetched from that start key.
                    int[] data = ECGModule.DStore.GetWaveData(_channelNo, _lastDataPosition, _dataCountInRow).Item3;
                    var (_, stamp, key) = ECGModule.DStore.GetTimeStamp(_lastDataPosition);
                    ECGModule.EStore.GetEvents(key, data.Length, out List<ECGEventData> events);
                    _lastControl.DrawData(data, false);
                    _lastControl.DrawECGEvent(stamp, events);
                }

                // The next row starts one full row after the newest row and five grid units lower.
                // If the store has no data there yet, AddNewWaveControl adds nothing, and the next
                // TurnOver refills and retries.
                AddNewWaveControl(_lastDataPosition + _dataCountInRow, _lastControl.ZeroPoint.Y + 5);
            }

            disclosureView.ScrollToBottom();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
        }

        private void AddNewWaveControl(long dataPosition, double offsetY)
        {
            var (status, lead, data) = ECGModule.DStore.GetWaveData(_channelNo, dataPosition, _dataCountInRow);
            // Past the end of the store: no row is added, and the _last fields keep their values.
            if (data.Length == 0)
            {
                return;
            }

            // Events are looked up from the row's starting store key, over as many samples as the
            // row holds.
            var (_, startTime, startWaveKey) = ECGModule.DStore.GetTimeStamp(dataPosition);
            ECGModule.EStore.GetEvents(startWaveKey, data.Length, out List<ECGEventData> events);
            // Lead indices above 5 pass 2 as the second argument, the same rule channel0 uses for
            // AutoGainDenominator.
            WaveControl control = new WaveControl(Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this)), (_channelNo > 5 ? 2 : 1))
            {
                Label = lead,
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

            control.DrawData(data, false);
            control.DrawECGEvent(startTime, events);
            if (Pet.Pacemaker)
            {
                // One pacemaker flag is requested for each 20 samples of the row.
                ECGModule.DStore.GetPacemakerData(dataPosition, _dataCountInRow / 20, out bool[] pace);
                control.DrawPaceMaker(pace);
            }

            disclosureWave.Children.Add(control);
            disclosureWave.InvalidateVisual();

            _lastControl = control;
            // For example, 3200 samples returned for a 5000-sample row leave room, so the row is
            // refilled later.
            _hasRoomInLastControl = (data.Length < _dataCountInRow);
            _lastDataPosition = dataPosition;
            // Integer division drops partial seconds: 3200 samples add 6 seconds, not 6.4.
            _lastTimeStamp = startTime + new TimeSpan(0, 0, data.Length / 500);
        }

        /// <summary>
        /// Selection works only in still mode with the module in its usual state.
        /// </summary>
        private void disclosureWave_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ECGModule.IsUsual())
            {
                return;
            }
            if (liveButton.IsChecked == true)
            {
                return;
            }

            Point p = e.GetPosition(disclosureView);

            // メモリを開けている場所以外
            if (p.X < _unitGrid.Width * 2 + 10)
            {
                return;
            }

            ClearSelectionRegion();
            MakeSelectedRegions(p);
        }

        /// <summary>
        /// Turns a click point into a sample position, centres a selection of the record period on
        /// it, and draws the selection across as many rows as it covers.
        /// </summary>
        private void MakeSelectedRegions(Point point)
        {
            // クリックした1mmの処理
            double offset = _unitGrid.Width * 2 + 10; // 左側のマージンを2mm
            double offsetY = disclosureView.VerticalOffset;

            // マウスの位置からデータ位置を取得する
            // 30mmの行のどこか
            double rowHeight = _unitGrid.Height * 5; // 行数への変換のために1行の高さを取得する - マシン依存
            long xcoord = (long)(point.X - offset);  // 行の中のX位置 - 30mm/行中の位置
            // 何行目
            long yrow = (long)(point.Y + offsetY) / (long)rowHeight; // Y位置から増えた行数 - X位置の行数分補正されたY位置

            double dataWidth = Utils.GetWaveWidth(VisualTreeHelper.GetDpi(this), _viewWidth, 2, _speed);

            // Samples per pixel are truncated to a whole number first. For example, 5000 samples
            // over 1000 pixels gives 5, so a click 203 pixels in on row 2 gives 10,000 + 1015 =
            // 11,015.
            long newDataPointer = (_dataCountInRow * yrow + (long)(_dataCountInRow / dataWidth) * xcoord);
            // Rounded down to a multiple of 20, so the example gives 11,000.
            newDataPointer = (newDataPointer / 20) * 20;

            // Record period converted to samples at 500 per second; for example, 10 seconds gives
            // 5000.
            long selectedSpan = Utils.SecondsFrom(_region) * 500;

            // 範囲をできるだけ同じように
            long ptr = newDataPointer - selectedSpan / 2;
            // Pixels per sample; GetPointsFrom multiplies sample counts by it.
            double widthPerData = dataWidth / _dataCountInRow;
            // Start is rounded down to a multiple of 500 and clamped at 0 for clicks near the top.
            // The example stays at 8500, so the range is 8500 to 13,499.
            _startInData = Math.Max((ptr / 500) * 500, 0);

            WaveRange selectedRange = new WaveRange()
            {
                Start = _startInData,
                End = _startInData + selectedSpan - 1
            };
            // Fold receives the row length. GetPointsFrom draws each resulting piece as one
            // rectangle in a single row.
            selectedRange.Fold(out List<WaveRange> folded, _dataCountInRow);
            foreach (WaveRange range in folded)
            {
                GetPointsFrom(out PointCollection points, range, offset, widthPerData);

                _selectedRegion.Add(new Polygon()
                {
                    Stroke = (Properties.Settings.Default.displayBackground == 0) ? Brushes.Black : Brushes.GhostWhite,
                    StrokeThickness = 1.5d,
                    StrokeDashArray = new DoubleCollection() { 3, 2 },
                    Fill = Brushes.Transparent,
                    Points = points
                });
            }
            foreach (Polygon polygon in _selectedRegion)
            {
                disclosureWave.Children.Add(polygon);
            }
            // タイムスタンプが設定されていない波形は、自動認識が使えない
            var (status_from, _, _) = ECGModule.DStore.GetTimeStamp(_startInData);
            var (status_to, _, _) = ECGModule.DStore.GetTimeStamp(_startInData + selectedSpan);
            autoButton.IsEnabled = (status_from.Found && status_to.Found);
        }

        private void ClearSelectionRegion()
        {
            // Only the polygons this list tracks are removed; the rows stay.
            foreach (Polygon polygon in _selectedRegion)
            {
                disclosureWave.Children.Remove(polygon);
            }
            _selectedRegion.Clear();
            autoButton.IsEnabled = false;
        }

        private void GetPointsFrom(out PointCollection points, WaveRange range, double offset, double dataWidth)
        {
            // The row comes from the range's midpoint, so each range must lie in one row. For
            // example, 10,000 to 13,499 in 5000-sample rows gives row 2, x at the margin offset,
            // width 3500 samples, and y two rows of five grid units down.
            long row = ((range.Start + range.End) / 2 / _dataCountInRow);
            double x = ((range.Start % _dataCountInRow) * dataWidth) + offset;
            double w = (range.End - range.Start + 1) * dataWidth;
            double y = row * _unitGrid.Height * 5;
            double h = _unitGrid.Height * 5;
            points = new PointCollection()
            {
                new Point(x, y),
                new Point(x + w, y),
                new Point(x + w, y + h),
                new Point(x, y + h)
            };
        }

        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            // The column is resized only once the animation finishes. The row width is then
            // recomputed from ActualWidth, and the rows are rebuilt.
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget, GridUnitType.Pixel);
            _viewWidth = ActualWidth - 20 - sidePanelColumn.Width.Value;
            ArrangeWaveControls();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
        }

        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked collapses the panel to 0; unchecked restores it to 336. Both directions end
            // in CloseAnimation_Completed.
            _sidePanelWidthTarget = 0;
            sidePanel_Animation(from: 336, to: _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(from: 0, to: _sidePanelWidthTarget);
        }

        private void sidePanel_Animation(double from, double to)
        {
            // A new animation is built on each call, with Completed attached to that instance
            // only.
            DoubleAnimation anim = new DoubleAnimation();
            anim.Duration = new Duration(TimeSpan.FromSeconds(0.3));
            anim.From = from;
            anim.To = to;
            anim.Completed += CloseAnimation_Completed;
            sidePanel.BeginAnimation(WidthProperty, anim);
        }

        private async void autoButton_Click(object sender, RoutedEventArgs e)
        {
            // A pet without a PetId must be filled in first. Cancelling also clears the pending
            // quick key, so no follow-up remains booked.
            if (!(Pet?.PetId?.Length > 0))
            {
                // 患者情報画面ウィンドウに渡すのはクラスだから、結局同じオブジェクトを直接操作することになる(static?)
                PetWindow window = new PetWindow { Pet = Pet };
                window.ShowDialog();
                if (window.Result != MessageBoxResult.OK)
                {
                    autoButton.IsChecked = false;
                    _quickKey = QuickKeyEnum.NONE;
                    return;
                }
                petControl.UpdatePetTitle(window.Pet);
                Pet = window.Pet;
            }

            // Recording starts at the time stamp of the selection's first sample.
            var (_, startTime, _) = ECGModule.DStore.GetTimeStamp(_startInData);

            // Recorder.RecordCompleted, subscribed in Page_Loaded, brings the result to
            // OnRecordCompleted, which acts on _quickKey.
            ECGModule.Recorder.Booking(Pet, startTime, _region, WorkOrder);
            await ECGModule.Recorder.DoJob(null, true);
        }

        /// <summary>
        /// 1周期の記録が終了した
        /// 選択範囲の波形データはストアに残っている
        /// これらのデータをDCMとスキャットで出力する
        /// DataPreviewにパスを渡して、ダイアログとして表示させ、キャンセルする
        /// </summary>
        /// <param name="study"></param>
        private void OnRecordCompleted(Database.Study study)
        {
            SecureSQLite3Interface si = SecureSQLite3Interface.GetInstance();
            // List item is built from the pet stored for the study, with the birthday formatted by
            // the configured date format.
            var petInfo = si.ReadPetInfo(study.PatientKey);
            var item = new Database.FileListItem()
            {
                ID = petInfo.PetId,
                Key = petInfo.Key,
                FirstName = petInfo.Name,
                LastName = petInfo.Client,
                BirthDate = petInfo.Birthday.ToString(Utils.GetDateFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat)),
                Sex = Utils.GenderLabelFrom(petInfo.Gender),
                FileName = study.RecordFile,
                CreationTime = study.RecordTime,
                AccessNumber = study.AccessNum,
                Period = study.Period
            };

            Dispatcher.Invoke(DispatcherPriority.Normal,
            new Action(
            delegate
            {
                // F12 prints the study, then deletes only its database record and keeps the file.
                if (_quickKey == QuickKeyEnum.F12)
                {
                    PrintService printService = new PrintService(true);
                    printService.Print(item, true);
                    DeleteCurrentRecord(item, false);
                    _quickKey = QuickKeyEnum.NONE;
                }
                else if (_quickKey == QuickKeyEnum.F11)
                {
                    // F11 exports. _quickKey stays F11 so OnExportStatus can delete after a USB
                    // export and reset the key. A list that cannot be exported only resets the
                    // key.
                    FileCollection list = new FileCollection { item };
                    if (FileUtils.IsExportable(list))
                    {
                        FileExporter exporter = new FileExporter { FileList = list, RetryQueueControl = retryQueue };
                        exporter.SendStatusHandler += OnExportStatus;
                        exporter.Start(StudySendTriggerEnum.AUTO_DIRECTLY, true);
                    }
                    else
                    {
                        _quickKey = QuickKeyEnum.NONE;
                    }
                }
                else if (_quickKey == QuickKeyEnum.F10)
                {
                    // F10 keeps the recording and shows nothing.
                    _quickKey = QuickKeyEnum.NONE;
                    return;
                }
                else
                {
                    // Without a quick key, the finished study goes to the preview handler.
                    PreviewHandler?.Invoke(petInfo, item, study.Id, VetECGPreviewPage.RunMode.Batch);
                }
            }));
        }

        private void OnExportStatus(Database.FileListItem item, StudyStatusEnum status)
        {
            // Any status ordered after SENDED counts as a failure and shows a non-modal error
            // window.
            if (status > StudyStatusEnum.SENDED)
            {
                Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    MessageWindow window = new MessageWindow
                    {
                        Topmost = true,
                        Title = Properties.Resources.NETWORKERROR,
                        Image = MessageBoxImage.Asterisk,
                        Button = MessageWindowButton.OK,
                        Message = Properties.Resources.EXPORTFAIL
                    };
                    if (item == null)
                    {
                        // A null item gets a different message.
                        window.Message = Properties.Resources.CHECKEXPORT;
                    }
                    window.Show();
                }));
            }
            else
            {
                // After a USB export, a record is deleted only when the export came from F11.
                // After a server export, it is deleted when the delete-after-export setting is on.
                if (Properties.Settings.Default.fileExport == (int)DataTransferType.Export_USB)
                {
                    if (_quickKey == QuickKeyEnum.F11)
                    {
                        DeleteCurrentRecord(item);
                    }
                }
                else if (Properties.Settings.Default.fileDeleteAfterExportServer)
                {
                    DeleteCurrentRecord(item);
                }
            }

            // Reset on every status callback, whether it reports failure or success.
            _quickKey = QuickKeyEnum.NONE;
        }

        private void DeleteCurrentRecord(Database.FileListItem item, bool isFileDelete = true)
        {
            List<Study> list = new List<Study>();
            // Record is identified by the page's current Pet.Key together with the item's time,
            // file name and access number.
            list.Add(new Study() { PatientKey = Pet.Key, RecordTime = item.CreationTime, RecordFile = item.FileName, AccessNum = item.AccessNumber });
            SecureSQLite3Interface.GetInstance().DeleteRecord(list);
            // F12 passes false, keeping the file after its database record is gone.
            if (isFileDelete)
            {
                // BMIに記録した記録はスキャットファイルがないため消去する場合はエラーを無視する
                try
                {
                    FileInfo fileInfo = new FileInfo(item.FileName);
                    fileInfo.Delete();
                }
                catch
                {
                    // do nothing
                }
            }
        }

        private void updateButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateDisclosureView();
        }

        /// <summary>
        /// Dispatcher's NotifyUserEvent handler. The rebuild is run through a synchronous Invoke on
        /// the UI thread.
        /// </summary>
        private void UpdateDisclosureViewUserEvent()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    UpdateDisclosureView();
                }));
        }

        /// <summary>
        /// Full rebuild: rows, both grids, newest row in view, and the date label.
        /// </summary>
        private void UpdateDisclosureView()
        {
            ArrangeWaveControls();
            UpdateArrhythmiaEventGrid();
            UpdateUserEventGrid();
            disclosureView.ScrollToBottom();
            (var status, var dtime) = ECGModule.DStore.GetFirstTimeStamp();
            dateTimeLabel.Text = (status.Found) ? dtime.ToString() : null;
        }

        private void liveButton_Checked(object sender, RoutedEventArgs e)
        {
            // Live mode shows the 120-pixel strip, disables update, and lets each TurnOver append
            // the newest stored row.
            liveButton.Content = Properties.Resources.TOSTILL;
            updateButton.IsEnabled = false;
            channel0Row.Height = new GridLength(120);
            channel0.TurnOver += AddLatestWaveControl;
            channel0.Clear();
            disclosureView.ScrollToBottom();
            ArrangeWaveControls();
        }

        private void liveButton_Unchecked(object sender, RoutedEventArgs e)
        {
            channel0.Clear();
            // TurnOver is detached before the rebuild, so still mode stops appending rows.
            channel0.TurnOver -= AddLatestWaveControl;
            updateButton.IsEnabled = true;
            channel0Row.Height = new GridLength(0);
            liveButton.Content = Properties.Resources.TOLIVE;
            ArrangeWaveControls();
        }

        #region ComboBox
        private void rangeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Changes raised before the page has loaded are ignored.
            if (IsLoaded)
            {
                // Combo index maps directly onto the enum, so the item order must match it. The
                // old selection was sized for the old period, so it is dropped.
                _region = (RecordPeriodEnum)rangeComboBox.SelectedIndex;
                ClearSelectionRegion();
                Properties.Settings.Default.Save();
            }
        }

        private void leadComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // OnWaveData is detached while the lead and live strip are reset, then reattached.
                ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
                channel0.Clear();
                _channelNo = leadComboBox.SelectedIndex;
                channel0.Label = Utils.LeadLabel(_channelNo);
                channelLabel.Text = channel0.Label;
                channel0.AutoGainDenominator = (_channelNo > 5) ? 2 : 1;
                ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
                // Rows are rebuilt from the store with the new lead.
                ArrangeWaveControls();
                Properties.Settings.Default.Save();
            }
        }

        private void speedComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                // Speed changes the samples per row, so every row is rebuilt.
                _speed = (PaperSpeedEnum)speedComboBox.SelectedIndex;
                ArrangeWaveControls();
                channel0.Speed = _speed;
            }
        }

        private void gainComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                _gain = (SignalGainEnum)gainComboBox.SelectedIndex;
                ArrangeWaveControls();
                // Gain also resets the auto-gain denominator by the same lead rule.
                channel0.Gain = _gain;
                channel0.AutoGainDenominator = (_channelNo > 5) ? 2 : 1;
            }
        }

        /// <summary>
        /// Rereads speed, gain and lead from settings and rebuilds rows; Page_Loaded calls it.
        /// OnWaveData is detached while channel0 is reset and reattached after.
        /// </summary>
        private void ApplySettings()
        {
            _speed = (PaperSpeedEnum)Properties.Settings.Default.disclosureSpeed;
            _gain = (SignalGainEnum)Properties.Settings.Default.disclosureGain;
            ArrangeWaveControls();
            ECGModule.Dispatcher.DispatchWaveData -= OnWaveData;
            channel0.Speed = _speed;
            channel0.Gain = _gain;
            _channelNo = Properties.Settings.Default.disclosureLead;
            channel0.Label = Utils.LeadLabel(_channelNo);
            channelLabel.Text = channel0.Label;
            channel0.AutoGainDenominator = (_channelNo > 5) ? 2 : 1;
            channel0.Clear();
            ECGModule.Dispatcher.DispatchWaveData += OnWaveData;
        }
        #endregion ComboBox

        private void Page_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape drops the selection; Home, End, PageUp and PageDown move through the rows.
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
            }
        }
        #endregion Event

        #region Arrythmia Event Grid
        private void UpdateArrhythmiaEventGrid()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    // Window runs from the store's first time stamp to _lastTimeStamp. Codes below
                    // USR are arrhythmia events.
                    var dtime = ECGModule.DStore.GetFirstTimeStamp().Item2;
                    ECGModule.EStore.GetEvents(x => x < (int)ArrhythmiaEnum.USR, dtime, _lastTimeStamp, out List<ECGEventLabel> labels);
                    arrhythmiaEventGrid.ItemsSource = labels;

                    // Column widths are set again on each refresh: 72 pixels fixed, then a star
                    // column of at least 100.
                    arrhythmiaEventGrid.Columns[0].Width = new System.Windows.Controls.DataGridLength(72);
                    arrhythmiaEventGrid.Columns[1].Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star);
                    arrhythmiaEventGrid.Columns[0].MinWidth = 72;
                    arrhythmiaEventGrid.Columns[1].MinWidth = 100;

                    if (labels.Count > 0)
                    {
                        // Newest event is brought into view.
                        arrhythmiaEventGrid.ScrollIntoView(labels[labels.Count - 1]);
                    }
                }));
        }
        #endregion Arrythmia Event Grid

        #region User Event Grid
        private void UpdateUserEventGrid()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(
                delegate
                {
                    var dtime = ECGModule.DStore.GetFirstTimeStamp().Item2;
                    // Only events with the USR code, in the same time window.
                    ECGModule.EStore.GetEvents(x => x == (int)ArrhythmiaEnum.USR, dtime, _lastTimeStamp, out List<ECGEventLabel> labels);
                    userEventGrid.ItemsSource = labels;

                    userEventGrid.Columns[0].Width = new System.Windows.Controls.DataGridLength(72);
                    userEventGrid.Columns[1].Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star);
                    userEventGrid.Columns[0].MinWidth = 72;
                    userEventGrid.Columns[1].MinWidth = 100;

                    if (labels.Count > 0)
                    {
                        userEventGrid.ScrollIntoView(labels[labels.Count - 1]);
                    }
                }));
        }

        private void arrhythmiaEventGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ScrollToFocusedWave(arrhythmiaEventGrid.SelectedItem as ECGEventLabel);
        }

        private void userEventGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ScrollToFocusedWave(userEventGrid.SelectedItem as ECGEventLabel);
            // Focus returns to the grid so the Delete key in userEventGrid_KeyDown acts on the
            // selected event.
            Keyboard.Focus(userEventGrid);
        }

        private void userEventGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // This handler is wired to PreviewKeyDown, so Delete also arrives here while a cell's
            // TextBox has focus; there it deletes a character, not the event.
            if (e.Key == Key.Delete && e.OriginalSource is not System.Windows.Controls.TextBox && userEventGrid.SelectedItem is ECGEventLabel label)
            {
                // Event is removed from EStore by key, and the whole view is rebuilt.
                ECGModule.EStore.DeleteEvent(label.Key);
                UpdateDisclosureView();
            }
        }

        private void userEventGrid_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return saves the cell text to the selected event and rebuilds the view. Escape only
            // returns focus, without saving.
            if (e.Key == Key.Return)
            {
                var box = sender as System.Windows.Controls.TextBox;
                if (userEventGrid.SelectedItem is ECGEventLabel label)
                {
                    ECGModule.EStore.UpdateEvent(label.Key, box.Text);
                    UpdateDisclosureView();
                }
                Keyboard.Focus(userEventGrid);
            }
            else if (e.Key == Key.Escape)
            {
                Keyboard.Focus(userEventGrid);
            }
        }
        #endregion User Event Grid

        #region Wave Control Scroll
        /// <summary>
        /// Finds the row whose time window holds the event, highlights that event, and scrolls to
        /// the row.
        /// </summary>
        private void ScrollToFocusedWave(ECGEventLabel eventLabel)
        {
            if (eventLabel == null)
            {
                return;
            }
            // Must run before the loop: foreach casts every child to WaveControl, and a selection
            // polygon would fail the cast.
            ClearSelectionRegion();

            foreach (WaveControl wave in disclosureWave.Children)
            {
                // Each row loses its focus first, so only the matching row keeps a highlight.
                wave.ClearFocusEvent();

                var from = wave.StartTime;
                // Row window is its start plus whole seconds; for example, 5000 samples give 10
                // seconds.
                var to = wave.StartTime.AddSeconds(_dataCountInRow / 500);
                if (from <= eventLabel.Stamp && eventLabel.Stamp <= to)
                {
                    foreach (var evt in wave.Events)
                    {
                        // Row is chosen only on an exact time stamp match.
                        if (evt.TimeStamp == eventLabel.Stamp)
                        {
                            wave.FocusEvent(eventLabel.Stamp);
                            ScrollTo(wave.ZeroPoint.Y);
                            break;
                        }
                    }
                }
            }
        }

        private void ScrollTo(double y)
        {
            // Target is three grid units above the row's zero point, converted to pixels. For
            // example, zero point 9 with unit height 10 gives 60.
            double yy = Math.Max(0, y - 3) * _unitGrid.Height;
            double v0 = disclosureView.VerticalOffset;
            double v1 = v0 + disclosureView.ViewportHeight;
            // Already in the viewport: no scroll.
            if (v0 < yy && yy < v1)
            {
                return;
            }
            // Snaps to the page holding the target. For example, target 1500 in a 600-pixel
            // viewport scrolls to 1200.
            long page = (long)(yy / disclosureView.ViewportHeight);
            disclosureView.ScrollToVerticalOffset(page * disclosureView.ViewportHeight);
        }
        #endregion Wave Control Scroll

        #region IPrintMenu
        public event IPrintMenu.Enabler SetEnable;
        public void PrintMenuSelected()
        {
        }
        #endregion IPrintMenu

        #region Theme
        /// <summary>
        /// Selects how AddResource turns its content string into a resource.
        /// </summary>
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

        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    // BrushConverter parses the hex colour string into a brush.
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    // Pack URI into the White or Black image folder of the ECG assembly.
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
                default:
                    break;
            }
        }

        private void SetWhiteTheme()
        {
            // original color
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
            // Colors from XAML spec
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

            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            // original color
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
            // Colors from XAML spec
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

            AddIconImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Adds the same icon keys from the chosen folder, so light and dark themes differ only in
        /// image set.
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
        #endregion Theme

        /// <summary>
        /// Storage warning: non-modal, topmost, and closes after 3000 ms.
        /// </summary>
        private void OnStorageMightbeFull()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
            new Action(
            delegate
            {
                MessageWindow window = new MessageWindow
                {
                    Topmost = true,
                    TimeOutMs = 3000,
                    Title = Properties.Resources.SYSTEM,
                    Image = MessageBoxImage.Asterisk,
                    Button = MessageWindowButton.OK,
                    Message = Properties.Resources.STORAGEFULL
                };
                window.Show();
            }));
        }

        /// <summary>
        /// Notice that old files were deleted, with the same timeout.
        /// </summary>
        private void OnDeleteOldFiles()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal,
            new Action(
            delegate
            {
                MessageWindow window = new MessageWindow
                {
                    Topmost = true,
                    TimeOutMs = 3000,
                    Title = Properties.Resources.SYSTEM,
                    Image = MessageBoxImage.Exclamation,
                    Button = MessageWindowButton.OK,
                    Message = Properties.Resources.DELETEOLDFILES
                };
                window.Show();
            }));
        }

        #region ShortCut

        public void ProcessF8Key()
        {
            // Forwards F8 to the pet control as a mouse-down with null arguments.
            petControl.EventMouseDown(this, null);
        }

        public void ProcessF9Key()
        {
            // F9 runs the auto action without setting _quickKey, so a completed recording goes to
            // the preview handler.
            if (autoButton.IsEnabled == true)
            {
                autoButton_Click(this, null);
            }
        }

        public void ProcessF10Key()
        {
            if (autoButton.IsEnabled == true)
            {
                // Key is set before the call so OnRecordCompleted sees it. autoButton_Click is
                // async void and is not awaited; control returns at its first incomplete await.
                _quickKey = QuickKeyEnum.F10;
                autoButton_Click(this, null);
            }
        }

        public void ProcessF11Key()
        {
            if (autoButton.IsEnabled == true)
            {
                _quickKey = QuickKeyEnum.F11;
                autoButton_Click(this, null);
            }
        }

        public void ProcessF12Key()
        {
            if (autoButton.IsEnabled == true)
            {
                _quickKey = QuickKeyEnum.F12;
                autoButton_Click(this, null);
            }
        }

        public void RefreshRetryQueueControl()
        {
            // retryQueue is the same control handed to FileExporter on the F11 path.
            retryQueue.UpdateStatus();
        }
        #endregion
    }
}
