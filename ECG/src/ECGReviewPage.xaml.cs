/*
 * Shows one or two ECG studies in stacked views: file1ComboBox picks view 1 from all of
 * Collection, file2ComboBox picks view 2 from its resting studies only, and each choice parses the
 * study file into a slot of _studyFiles, rebuilds that view's wave controls for the current
 * ViewMode and fills its side panel. Lead, speed, gain, size and time-range changes all rebuild
 * the controls from those slots, using UnitGrid and the visible unit count to turn pixels into
 * seconds and samples. The mouse handlers on waveGrid1 serve view 1 only: a caliper for time or
 * amplitude, a magnifier lens, and RR markers spaced by the caliper length. The combo handlers do
 * nothing until the page is loaded, and Page_Loaded sets UnitGrid before anything reads it.
 */
using CommonLibs;
using Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace ECG
{
    /// <summary>
    /// The human twin of VetECGReviewPage: a patient's resting and long-term studies with the
    /// human analysis results (12 leads, rhythm and morphology parameters, diagnosis statements,
    /// arrhythmia and user events, HRV). MainWindow opens it in ListMode, which shows Collection
    /// for choosing the studies of the two views.
    /// </summary>
    public partial class ECGReviewPage : Page, INotifyPropertyChanged, Print.IPrintMenu
    {
        /// <summary>
        /// Chooses the slice of a resting record that GetWaveFrom copies and the pacemaker window
        /// drawn with it: the whole record, its first or second half, a 4-second slice starting at
        /// 0 or at 40% of the record, or one channel's representative beat.
        /// </summary>
        enum DataMode { Full, FirstHalf, SecondHalf, FirstQuard, SecondQuard, Beat };
        /// <summary>
        /// Tells AddResource how to convert its text: a colour, a brush, or a PNG name resolved
        /// under the White or Black resource folder.
        /// </summary>
        enum ResourceEnum { Color, ColorBrush, PngImageWhite, PngImageBlack };
        /// <summary>
        /// Caliper states: Ready once measureButton is checked, Measuring while a drag draws the
        /// line, Measured after release, Moving while the readout popup is dragged, None when the
        /// button is off.
        /// </summary>
        enum MeasureMode { None, Ready, Measuring, Measured, Moving }

        /// <summary>
        /// Page_Loaded subscribes ViewMode_SelectionChanged to its ECGReviewSelected event and
        /// Page_Unloaded removes it; UpdateAnnuciatorMode tells it whether view 1 holds a long-term
        /// study.
        /// </summary>
        public ECGReviewAnnuciator Annuciator { get; set; }
        /// <summary>
        /// Selects which AddWaveControls builder runs and which panels UpdateUIElementsStatus
        /// shows.
        /// </summary>
        public ECGReviewMode ViewMode { get; set; }
        /// <summary>
        /// Must be set before the page loads: Page_Loaded reads its Pacemaker flag, and export
        /// copies its key, ID and names.
        /// </summary>
        public PatientInfo Patient { get; set; }
        /// <summary>
        /// file1ComboBox and studyListBox list these studies in this order and map a choice back by
        /// position, so the collection must not be reordered while the page shows it.
        /// </summary>
        public StudyCollection Collection { get; set; }
        /// <summary>
        /// Rebuilt by BuildStudyListCombobox with the Q10Sec studies of Collection in the same
        /// order; file2ComboBox indices point into this list, not into Collection.
        /// </summary>
        public StudyCollection CollectionResting { get; private set; } = new StudyCollection();
        /// <summary>
        /// Its first element is required, since BuildStudyListCombobox reads it unconditionally; a
        /// second element is used for view 2 only when it is a Q10Sec study.
        /// </summary>
        public List<StudyListItem> SelectedFileList { get; set; }
        /// <summary>
        /// One row per view, each holding the four column grids at indices 0 to 3 and the
        /// full-width overlay grid at index 4.
        /// </summary>
        private Grid[][] _viewGrids;
        private Label[][] _paramLabels;
        private ListBox[] _diagnosisBoxes;
        private TextBox[] _commentBoxes;
        /// <summary>
        /// Indices 0 and 1 are the two views' morphology grids, 2 and 3 their HRV grids, so a
        /// view's HRV grid is at viewNo + 2.
        /// </summary>
        private DataGrid[] _measureGrids;
        private STMapControl[] _stMaps;
        private TimeRangeSelector[] _timeSelectors;
        /// <summary>
        /// The parsed study of each view: a RestingFile, a LongtermFile, or null when nothing was
        /// read or reading failed; every user checks the type before use.
        /// </summary>
        private object[] _studyFiles = new object[2];
        /// <summary>
        /// Lead drawn alone across the overlay grid in the six-channel view of a resting study;
        /// leadComboBox saves it back to the settings.
        /// </summary>
        private int _lead = Properties.Settings.Default.fullLead;
        /// <summary>
        /// Size of one grid unit in device-independent pixels, the base of every pixel-to-time and
        /// pixel-to-amplitude conversion on this page.
        /// </summary>
        private Rect _unitGrid;
        /// <summary>
        /// Whole grid units across the view minus the two held back; dividing it by the speed's
        /// units per second gives _timeSpanOnView.
        /// </summary>
        private int _horizontalUnitCount;
        /// <summary>
        /// Last unit count that made view1Grid_SizeChanged rebuild; it starts at 0, so the first
        /// size change after load always rebuilds.
        /// </summary>
        private int _horizontalUnitCountBackup;
        private PaperSpeedEnum _speed = (PaperSpeedEnum)Properties.Settings.Default.ecgSpeed;
        /// <summary>
        /// Seconds shown across a view. For example, if GridCountPerSecFrom returned 5 units per
        /// second, 50 units would show 10 s, and the twelve-lead long-term view would read 5000
        /// samples.
        /// </summary>
        private double _timeSpanOnView;
        private SignalGainEnum _gain = (SignalGainEnum)Properties.Settings.Default.ecgGain;
        /// <summary>
        /// Start of each view's long-term window in whole seconds, set by its time selector and
        /// multiplied by 500 to get a sample offset.
        /// </summary>
        private int[] _startTime = new int[2];
        /// <summary>
        /// Whether pacemaker marks are drawn; taken from the patient on load.
        /// </summary>
        private bool _pacemakerDisplay = true;
        private MeasureMode _measuring;
        /// <summary>
        /// Caliper ends in waveGrid1 coordinates; both are reset to the origin when the caliper is
        /// switched on or off.
        /// </summary>
        private Point _measureStartPoint;
        private Point _measureEndPoint;
        private Line _measureLine;
        /// <summary>
        /// Set by the hit test to 1, or to 2 for an auto-gain chest lead; the amplitude readout
        /// passes it to ScaleFrom together with the gain.
        /// </summary>
        private int _autoGainDenomiator;
        /// <summary>
        /// ZeroPoint.X, in grid units, of the control last hit at the caliper start; 0 for controls
        /// drawn without a guide.
        /// </summary>
        private double _hittedPaddingX;
        /// <summary>
        /// Grid column of that control's parent grid, used as the left offset when its padding is
        /// 0.
        /// </summary>
        private int _hittedColumn;
        /// <summary>
        /// Last mouse position while the readout popup is dragged, so each move shifts the line by
        /// the difference only.
        /// </summary>
        private Point _ptPrev = new Point(0, 0);
        private double _magnifierDiameter;
        /// <summary>
        /// Side panel width the running animation ends at: 0 when closing, 336 when opening;
        /// CloseAnimation_Completed turns it into column widths.
        /// </summary>
        private double _sidePanelWidthTarget;
        /// <summary>
        /// Event chosen in one of the event grids; its tag and sample index decide which mark the
        /// view-1 wave controls highlight after each scroll.
        /// </summary>
        private ReviewEventLabel _focusEventLabel;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with true on load so the host can enable its print menu.
        /// </summary>
        public event Print.IPrintMenu.Enabler SetEnable;

        private void OnPropertyChanged(string v) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v)); }
        /// <summary>
        /// Raises PropertyChanged because DataContext is this page, so markup bound to UnitGrid
        /// updates when the DPI-based size is set.
        /// </summary>
        public Rect UnitGrid { set { _unitGrid = value; OnPropertyChanged("UnitGrid"); } get { return _unitGrid; } }

        /// <summary>
        /// The per-view arrays built here let every later method work by view number 0 or 1 instead
        /// of naming the controls.
        /// </summary>
        public ECGReviewPage()
        {
            DataContext = this;
            InitializeComponent();
            InitializeTheme();

            _viewGrids = new Grid[][] {
                new Grid[] { view1Wave1Grid, view1Wave2Grid, view1Wave3Grid, view1Wave4Grid, view1Wave0Grid },
                new Grid[] { view2Wave1Grid, view2Wave2Grid, view2Wave3Grid, view2Wave4Grid, view2Wave0Grid }
            };
            // Slots 0 to 5 are resting values; slots 6 and 7 are long-term values.
            _paramLabels = new Label[][] {
                new Label[] { labelHearRate1, labelPR1, labelQRS1, labelQTQTC1, labelPRT1, labelSV1, labelLongtermHearRate1, labelVE1 },
                new Label[] { labelHearRate2, labelPR2, labelQRS2, labelQTQTC2, labelPRT2, labelSV2, labelLongtermHearRate2, labelVE2 }
            };
            _diagnosisBoxes = new ListBox[] { interpretationBox1, interpretationBox2 };
            _commentBoxes = new TextBox[] { commentBox1, commentBox2 };
            _measureGrids = new DataGrid[] { measurementGrid1, measurementGrid2, hrvParameterGrid1, hrvParameterGrid2 };
            _stMaps = new STMapControl[] { stMap1, stMap2 };
            _timeSelectors = new TimeRangeSelector[] { timeSelector1, timeSelector2 };

            // The combo item orders follow the setting values; their handlers return while the
            // page is not loaded.
            leadComboBox.SelectedIndex = _lead;
            speedComboBox.SelectedIndex = (int)_speed;
            gainComboBox.SelectedIndex = (int)_gain;

            // Only waveGrid1 gets mouse handlers, so the caliper, magnifier and RR markers work on
            // view 1 alone; the magnifier's brush paints that same grid.
            waveGrid1.MouseDown += WaveGrid1_MouseDown;
            waveGrid1.MouseMove += WaveGrid1_MouseMove;
            waveGrid1.MouseUp += WaveGrid1_MouseUp;
            ((VisualBrush)magnifier.Fill).Visual = waveGrid1;
        }

        /// <summary>
        /// A DPI change rebuilds the wave controls and resizes the lens while loaded; before
        /// loading, Page_Loaded computes them.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);

            if (IsLoaded)
            {
                UpdateViewGrid();
                UpdateMagnifierSize();
            }
        }

        /// <summary>
        /// Every size change after loading rebuilds both views through UpdateViewGrid.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            if (IsLoaded)
            {
                UpdateViewGrid();
            }
        }

        private void UpdateViewGrid()
        {
            // Two units are held back, matching the 2-unit ZeroPoint padding of guided wave
            // controls.
            _horizontalUnitCount = (int)(view1Grid.ActualWidth / UnitGrid.Width) - 2;
            // Long-term controls size their sample windows from this span.
            _timeSpanOnView = (double)_horizontalUnitCount / Utils.GridCountPerSecFrom(_speed);
            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            AddWaveControls();
            // Rebuilt controls lose their RR spacing, so the RR button is reset and stays off
            // until a new horizontal caliper.
            UpdateRRButton(false);
        }

        /// <summary>
        /// Collection, SelectedFileList, Patient and Annuciator must all be set before this runs.
        /// UnitGrid is set before the unit count that divides by it and before
        /// BuildStudyListCombobox, whose selections draw the first waves.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetEnable?.Invoke(true);

            patientControl.Patient = Patient;
            _pacemakerDisplay = Patient.Pacemaker;

            UnitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            _horizontalUnitCount = (int)(view1Grid.ActualWidth / UnitGrid.Width) - 2;
            _timeSpanOnView = (double)_horizontalUnitCount / Utils.GridCountPerSecFrom(_speed);

            // Setting 0 gives the magenta paper grid with dark strokes, any other value a black
            // screen with green strokes. The shared brushes are changed in place, so controls
            // already holding them change colour too.
            if (Properties.Settings.Default.displayBackground == 0)
            {
                contentGrid.Background = Resources["magentaGrid"] as DrawingBrush;
                (Resources["guideBrush"] as SolidColorBrush).Color = Colors.DimGray;
                (Resources["labelBrush"] as SolidColorBrush).Color = Colors.Black;
                (Resources["waveBrush"] as SolidColorBrush).Color = Colors.Black;
            }
            else
            {
                contentGrid.Background = Brushes.Black;
                (Resources["guideBrush"] as SolidColorBrush).Color = Colors.YellowGreen;
                (Resources["labelBrush"] as SolidColorBrush).Color = Colors.LimeGreen;
                (Resources["waveBrush"] as SolidColorBrush).Color = Colors.SpringGreen;
            }

            // The study list shows Collection in its order; a choice there maps back by index.
            studyListBox.ItemsSource = Collection.Select(study => new ImageTextItem() { Name = study.RecordTime, Picture = GetDurationImage(study.Period), Period = study.Period }).ToList();
            // IsLoaded is already true here, so the indices it selects raise
            // fileComboBox_SelectionChanged, which reads the chosen studies and draws them.
            BuildStudyListCombobox();
            // Runs after the combos so its disabling of the compare button for a one-study
            // collection is not undone by UpdateAnnuciatorMode, which enables the button for a
            // resting view 1.
            InitCompareButtons();
            // Runs once the files are read, because the panel visibility it sets depends on the
            // types in _studyFiles.
            UpdateUIElementsStatus();
            UpdateMagnifierSize();

            // Page_Unloaded removes a new delegate for the same method; delegates with the same
            // target and method are equal, so this subscription is the one removed.
            Annuciator.ECGReviewSelected += new ECGReviewAnnuciator.ViewSelectionHandler(ViewMode_SelectionChanged);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            Annuciator.ECGReviewSelected -= new ECGReviewAnnuciator.ViewSelectionHandler(ViewMode_SelectionChanged);
        }

        /// <summary>
        /// Theme colours and icons are added to this page's resources once per page instance,
        /// before any view is built.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode()) SetDarkTheme();
            else SetWhiteTheme();
        }

        /// <summary>
        /// PNG names become pack URIs into the ECG assembly's Resources/White or Resources/Black
        /// folder.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.Color: Resources.Add(name, (Color)ColorConverter.ConvertFromString(content)); break;
                case ResourceEnum.ColorBrush: Resources.Add(name, new BrushConverter().ConvertFrom(content)); break;
                case ResourceEnum.PngImageWhite: Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content)); break;
                case ResourceEnum.PngImageBlack: Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content)); break;
            }
        }

        /// <summary>
        /// Both themes add the resource keys the page's markup looks up; they differ in colour
        /// values and in the icon folder.
        /// </summary>
        private void SetWhiteTheme()
        {
            // color brushes
            AddResource(ResourceEnum.ColorBrush, "BoardBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "SectionTitleBkBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SectionTitleFrBrush", "#d3e0ec");
            AddResource(ResourceEnum.ColorBrush, "ParamBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ParamFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "ParamTitleBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
            AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#f0f4f6");
            AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "TableHeaderTxtBrush", "#80a8d0");
            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#f5f8fa");
            AddResource(ResourceEnum.ColorBrush, "EventBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "EventTxtBrush", "#758fa9");

            // img resources
            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            // color brushes
            AddResource(ResourceEnum.ColorBrush, "BoardBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "SidePanelBkBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "SectionTitleBkBrush", "#4f5563");
            AddResource(ResourceEnum.ColorBrush, "SectionTitleFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "ParamBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "ParamFrBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "ParamTitleBkBrush", "#1c202a");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#d6dbe9");
            AddResource(ResourceEnum.Color, "TableHeaderBkStart", "#585e6e");
            AddResource(ResourceEnum.Color, "TableHeaderBkEnd", "#383e4b");
            AddResource(ResourceEnum.ColorBrush, "ARowBkBrush", "#585e6e");
            AddResource(ResourceEnum.ColorBrush, "BRowBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "EventBkBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "EventTxtBrush", "#b1b8cc");

            // img resources
            AddIconImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Each tool icon comes in four states, keyed by the suffixes EU, EC, O and D for the
        /// default, select, over and disable pictures.
        /// </summary>
        private void AddIconImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");
            AddResource(blackOrWhite, "SidePanelOpen", "close-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInUncheck", "close-button-over.png");
            AddResource(blackOrWhite, "SidePanelClose", "open-button-default.png");
            AddResource(blackOrWhite, "SidePanelOverInCheck", "open-button-over.png");
            AddResource(blackOrWhite, "ZoomIconEU", "zoom-button-default.png");
            AddResource(blackOrWhite, "ZoomIconEC", "zoom-button-select.png");
            AddResource(blackOrWhite, "ZoomIconO", "zoom-button-over.png");
            AddResource(blackOrWhite, "ZoomIconD", "zoom-button-disable.png");
            AddResource(blackOrWhite, "MeasureIconEU", "measure-button-default.png");
            AddResource(blackOrWhite, "MeasureIconEC", "measure-button-select.png");
            AddResource(blackOrWhite, "MeasureIconO", "measure-button-over.png");
            AddResource(blackOrWhite, "MeasureIconD", "measure-button-disable.png");
            AddResource(blackOrWhite, "RRIconEU", "rr-button-default.png");
            AddResource(blackOrWhite, "RRIconEC", "rr-button-select.png");
            AddResource(blackOrWhite, "RRIconO", "rr-button-over.png");
            AddResource(blackOrWhite, "RRIconD", "rr-button-disable.png");
            AddResource(blackOrWhite, "CompareIconEU", "compare-icon-button-default.png");
            AddResource(blackOrWhite, "CompareIconEC", "compare-icon-button-select.png");
            AddResource(blackOrWhite, "CompareIconO", "compare-icon-button-over.png");
            AddResource(blackOrWhite, "CompareIconD", "compare-icon-button-disable.png");
            AddResource(blackOrWhite, "SectionOpenIcon", "close-button-bottom.png");
            AddResource(blackOrWhite, "SectionCloseIcon", "close-button-top.png");
        }

        /// <summary>
        /// Fills both study combos from Collection and selects the studies of SelectedFileList.
        /// Example: Collection A (10 s), B (1 min), C (10 s) with SelectedFileList B, C gives file1
        /// A, B, C at index 1 and file2 A, C at index 1. An Id that is not found leaves that combo
        /// at -1, so its view stays empty.
        /// </summary>
        private void BuildStudyListCombobox()
        {
            int id1 = SelectedFileList.ElementAt(0).Id;
            int id2 = -1;
            int index1 = -1;
            int index2 = -1;

            // View 2 offers only resting studies, so a long-term second choice is ignored.
            if (SelectedFileList.Count > 1 && SelectedFileList.ElementAt(1).Period == RecordPeriodEnum.Q10Sec)
                id2 = SelectedFileList.ElementAt(1).Id;

            // Clearing the items drops the selection to -1, whose SelectionChanged returns at the
            // index check; the indices set at the end then raise the reads.
            file1ComboBox.Items.Clear();
            file2ComboBox.Items.Clear();
            CollectionResting.Clear();

            foreach (var study in Collection)
            {
                int i1 = file1ComboBox.Items.Add(new ImageTextItem() { Name = study.RecordTime, Picture = GetDurationImage(study.Period), Period = study.Period });
                if (id1 == study.Id) index1 = i1;
                if (study.Period == RecordPeriodEnum.Q10Sec)
                {
                    CollectionResting.Add(study);
                    int i2 = file2ComboBox.Items.Add(new ImageTextItem() { Name = study.RecordTime, Picture = GetDurationImage(study.Period), Period = study.Period });
                    if (id2 == study.Id) index2 = i2;
                }
            }

            file1ComboBox.SelectedIndex = index1;
            file2ComboBox.SelectedIndex = index2;
        }

        /// <summary>
        /// Loads a new bitmap from the current theme's folder on each call.
        /// </summary>
        private ImageSource GetImage(string name)
        {
            var darkness = Utils.IsDarkMode() ? "Black/" : "White/";
            return new BitmapImage(new Uri("pack://application:,,,/ECG;component/Resources/" + darkness + name));
        }

        /// <summary>
        /// Picks the period icon; Q10Sec and any period not listed get the 10-second picture.
        /// </summary>
        private ImageSource GetDurationImage(RecordPeriodEnum period)
        {
            switch (period)
            {
                case RecordPeriodEnum.Q1Min: return GetImage("1-min.png");
                case RecordPeriodEnum.Q3Min: return GetImage("3-min.png");
                case RecordPeriodEnum.Q5Min: return GetImage("5-min.png");
                case RecordPeriodEnum.Q10Min: return GetImage("10-min.png");
                case RecordPeriodEnum.Q20Min: return GetImage("20-min.png");
                case RecordPeriodEnum.Q30Min: return GetImage("30-min.png");
                default: return GetImage("10-sec.png");
            }
        }

        private void InitCompareButtons()
        {
            // A single study leaves nothing to compare.
            if (Collection.Count == 1) compareButton.IsEnabled = false;

            // Comparison starts on only when a second study was selected (file2ComboBox holds it)
            // and both are resting studies, since a long-term study in view 1 turns it off.
            compareButton.IsChecked = SelectedFileList.Count > 1 && SelectedFileList.Take(2).All(study => study.Period == RecordPeriodEnum.Q10Sec);
            // The layout handler is called directly so the rows and side panels match IsChecked
            // even when the value did not change.
            compareButton_Pressed(compareButton, null);
        }

        private void studyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || studyListBox.SelectedItems.Count == 0) return;

            // The first two chosen studies go to the two views, as a caller's selection does.
            SelectedFileList = studyListBox.SelectedItems.Cast<object>().Take(2).Select(item => Collection.ElementAt(studyListBox.Items.IndexOf(item))).ToList();
            // Both slots are reset so a study no longer chosen is not kept. View 2's grid is
            // cleared here because its combo may stay at -1, and then nothing redraws it; view 1
            // is redrawn by its combo selection.
            _studyFiles = new object[2];
            ClearGrid(_viewGrids[1]);
            BuildStudyListCombobox();
            InitCompareButtons();
        }

        /// <summary>
        /// View 2 is drawn only while file2ComboBox has a selection, even if its slot still holds a
        /// file.
        /// </summary>
        private void AddWaveControls()
        {
            AddWaveControls(0);
            if (file2ComboBox.SelectedIndex != -1) AddWaveControls(1);
        }

        private void AddWaveControls(int viewNo)
        {
            // ListMode and Measurement draw no waves.
            switch (ViewMode)
            {
                case ECGReviewMode.SixChannel: AddWaveControl6Ch1(viewNo); break;
                case ECGReviewMode.TwelveChannel: AddWaveControl12Ch(viewNo); break;
                case ECGReviewMode.STMap: AddWaveControlSTMap(viewNo); break;
                case ECGReviewMode.Beat: AddWaveControlRepresentativeBeat(viewNo); break;
            }
        }

        /// <summary>
        /// Called by the annunciator when another view mode is picked; both views are rebuilt from
        /// the slots already read, so no file is read again.
        /// </summary>
        private void ViewMode_SelectionChanged(ECGReviewMode viewMode)
        {
            ViewMode = viewMode;

            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            rrButton.IsChecked = false;
            AddWaveControls();
            UpdateUIElementsStatus();
        }

        private void ClearGrid(Grid[] grids)
        {
            // Null entries are skipped.
            foreach (var grid in grids) grid?.Children.Clear();
        }

        /// <summary>
        /// Returns false, with the slot set to null, on any exception or when ReadStream rejects
        /// the stream; the caller then shows a warning. The parser is chosen by period alone:
        /// Q10Sec is resting, every other period long-term.
        /// </summary>
        private bool ReadStudyFile(int viewNo, StudyListItem study)
        {
            try
            {
                if (study.Period == RecordPeriodEnum.Q10Sec) _studyFiles[viewNo] = new FileFormat.RestingFile();
                else _studyFiles[viewNo] = new FileFormat.LongtermFile();

                // The stream is disposed before the method returns, whether parsing succeeded or
                // not.
                using (var fs = System.IO.File.OpenRead(study.FileName))
                {
                    if (((FileFormat.FileCommons)_studyFiles[viewNo]).ReadStream(fs)) return true;
                }
                _studyFiles[viewNo] = null;
                return false;
            }
            catch (Exception)
            {
                _studyFiles[viewNo] = null;
                return false;
            }
        }

        /// <summary>
        /// Six-channel layout. Lead i lands in column grid i / 6 * 2, so 0 or 2, at row ((i % 6) +
        /// 1) * 4 - 1: lead 8, the third chest lead, goes to grid 2 at row 11. With auto gain the
        /// limb leads get only the average line as guide.
        /// </summary>
        private void AddWaveControl6Ch1(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.FileCommons file) return;

            // Limb leads take the first column grid and chest leads the third, so each group has
            // half the width. Only the limb leads carry the guide.
            if (file is FileFormat.RestingFile restingFile)
            {
                // Limb leads show the first 5 s and chest leads the last 5 s; the lead chosen in
                // leadComboBox runs the whole record below them in the overlay grid.
                for (int i = 0; i < 12; i++)
                    _viewGrids[viewNo][i / 6 * 2].Children.Add(NewWaveControl(index: i, zeroPointOffsetY: ((i % 6) + 1) * 4 - 1, rrHeight: 4, file: restingFile, dataMode: i > 5 ? DataMode.SecondHalf : DataMode.FirstHalf, guideMode: i > 5 ? GuideSettings.None : _gain == SignalGainEnum.GainAuto ? GuideSettings.AverageLineOnly : GuideSettings.Single));
                // Row 29 puts the rhythm lead below the last group row, 23.
                _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: _lead, zeroPointOffsetY: 29, rrHeight: 5, file: restingFile, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
            }
            else
            {
                // Both groups show the same window of half the visible span.
                var longtermFile = file as FileFormat.LongtermFile;
                // Long-term rows are 5 units apart (4 to 29). Length is half the visible samples:
                // with a 10-second span, 500 * 10 / 2 = 2500 samples, 5 s from _startTime.
                for (int i = 0; i < 12; i++) _viewGrids[viewNo][i / 6 * 2].Children.Add(
                    NewWaveControl(index: i, zeroPointOffsetY: ((i % 6) + 1) * 5 - 1, rrHeight: 5, file: longtermFile, guideMode: i > 5 ? GuideSettings.None : _gain == SignalGainEnum.GainAuto ? GuideSettings.AverageLineOnly : GuideSettings.Single, startTime: _startTime[viewNo], length: (int)(500 * _timeSpanOnView) / 2));
                // The selector's range is the half span too, so paging moves by what each group
                // shows.
                _timeSelectors[viewNo].SetCurrentValue(TimeRangeSelector.RangeValueProperty, _timeSpanOnView / 2);
            }
        }

        private void AddWaveControl12Ch(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.FileCommons file) return;

            // All twelve leads go into the full-width overlay grid, 3.5 units apart (2.5 to 41).
            if (file is FileFormat.RestingFile restingFile)
            {
                for (int i = 0; i < 12; i++)
                    _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: i, zeroPointOffsetY: (i + 1) * 3.5 - 1, rrHeight: 4, file: restingFile, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
            }
            else
            {
                // Long-term leads read as many samples as the visible time span holds.
                var longtermFile = file as FileFormat.LongtermFile;
                // Reads 500 samples per visible second: a 10.4-second span reads 5200 samples.
                for (int i = 0; i < 12; i++) _viewGrids[viewNo][4].Children.Add(
                    NewWaveControl(index: i, zeroPointOffsetY: (i + 1) * 3.5 - 1, rrHeight: 4, file: longtermFile, guideMode: GuideSettings.Single, startTime: _startTime[viewNo], length: (int)(500 * _timeSpanOnView)));
                // The selector's range is the full span.
                _timeSelectors[viewNo].SetCurrentValue(TimeRangeSelector.RangeValueProperty, _timeSpanOnView);
            }
        }

        /// <summary>
        /// ST map mode draws resting studies only; a long-term slot leaves the view empty. Lead i
        /// goes to grid i / 6, so grid 0 or 1.
        /// </summary>
        private void AddWaveControlSTMap(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.RestingFile file) return;

            // Limb leads show the first 4 s in the first column and chest leads the next 4 s in
            // the second, leaving the right half to the ST map.
            for (int i = 0; i < 12; i++)
                _viewGrids[viewNo][i / 6].Children.Add(NewWaveControl(index: i, zeroPointOffsetY: ((i % 6) + 1) * 4 - 1, rrHeight: 4, file: file, dataMode: i > 5 ? DataMode.SecondQuard : DataMode.FirstQuard, guideMode: i > 5 ? GuideSettings.None : _gain == SignalGainEnum.GainAuto ? GuideSettings.AverageLineOnly : GuideSettings.Single));
        }

        /// <summary>
        /// Beat mode needs a resting study's morphology, so a long-term slot draws nothing.
        /// </summary>
        private void AddWaveControlRepresentativeBeat(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.RestingFile file) return;

            // Three leads per column grid: I-III, aVR-aVF, V1-V3, V4-V6, on rows 4, 10 and 16.
            for (int ch = 0; ch < 12; ch++)
                _viewGrids[viewNo][ch / 3].Children.Add(NewWaveControlBeat(ch, file, x: 2, y: (ch % 3) * 6 + 4));
        }

        /// <summary>
        /// Builds one resting-lead control. A control without a guide starts at x 0 and shows its
        /// start line in the guide colour; any other guide gets 2 units of padding and a
        /// transparent start line. The second constructor argument separates chest leads (index
        /// above 5) from limb leads, the same split the hit test uses for auto gain.
        /// </summary>
        private WaveControl NewWaveControl(int index, double zeroPointOffsetY, int rrHeight, FileFormat.RestingFile file, DataMode dataMode, GuideSettings guideMode)
        {
            var guideBrush = guideMode == GuideSettings.None ? (Resources["guideBrush"] as SolidColorBrush) : Brushes.Transparent;
            // The unit size is recomputed from the current DPI instead of read from UnitGrid.
            var unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            var padding = guideMode == GuideSettings.None ? 0 : 2;
            var result = new WaveControl(unitGrid, index > 5 ? 2 : 1)
            {
                Label = Utils.LeadLabel(index),
                LabelBrush = (Resources["labelBrush"] as SolidColorBrush),
                Guide = guideMode,
                GuideBrush = (Resources["guideBrush"] as SolidColorBrush),
                ZeroPoint = new Point(padding, zeroPointOffsetY),
                Speed = _speed,
                Gain = _gain,
                WaveBrush = (Resources["waveBrush"] as SolidColorBrush),
                StartLine = true,
                StartLineBrush = guideBrush,
                RRHeight = rrHeight,
            };

            result.DrawData(GetWaveFrom(file, index, dataMode), false);
            if (_pacemakerDisplay)
            {
                // The pacemaker window is the segment's length in seconds and its segment index,
                // both taken from the DataMode.
                var marks = file.GetPaceMakers(file.GetWaveData().PaceMakerSampling, GetPacemakerDuration(dataMode), GetPacemakerPosition(dataMode));
                result.DrawPaceMaker(marks);
            }

            return result;
        }

        /// <summary>
        /// Builds one representative-beat control, its zero point one unit right of x and its label
        /// half a unit right of x and 0.8 units above the zero point.
        /// </summary>
        private WaveControl NewWaveControlBeat(int ch, FileFormat.RestingFile file, double x, double y)
        {
            var unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            var result = new WaveControl(unitGrid, ch > 5 ? 2 : 1)
            {
                Label = Utils.LeadLabel(ch),
                LabelBrush = (Resources["labelBrush"] as SolidColorBrush),
                Guide = GuideSettings.Single,
                GuideBrush = (Resources["guideBrush"] as SolidColorBrush),
                ZeroPoint = new Point(x + 1, y),
                LabelPoint = new Point(x + 0.5, y - 0.8),
                Speed = _speed,
                Gain = _gain,
                WaveBrush = (Resources["waveBrush"] as SolidColorBrush),
                StartLine = true,
                StartLineBrush = Brushes.Transparent,
            };

            // The guide line is made before the data is drawn.
            result.MakeGuideLine();
            result.DrawData(GetWaveFrom(file, ch, DataMode.Beat));
            // The beat carries a 375-sample lead-in from GetWaveFrom, which the PQRST positions
            // are shifted by.
            result.DrawPQRST(GetPQRSTPosition(file, ch), 375);
            return result;
        }

        /// <summary>
        /// Seconds of record the pacemaker query covers: 10 for Full, 5 for a half, 4 for a
        /// quarter, 0 for Beat and anything else.
        /// </summary>
        private double GetPacemakerDuration(DataMode dataMode)
        {
            switch (dataMode)
            {
                case DataMode.Full: return 10;
                case DataMode.FirstHalf:
                case DataMode.SecondHalf: return 5;
                case DataMode.FirstQuard:
                case DataMode.SecondQuard: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Segment index of the pacemaker query: 1 for the second half or quarter, otherwise 0, so
        /// SecondHalf asks for (5, 1).
        /// </summary>
        private int GetPacemakerPosition(DataMode dataMode)
        {
            switch (dataMode)
            {
                case DataMode.SecondHalf: return 1;
                case DataMode.SecondQuard: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Copies one channel's slice out of the resting wave buffer. Example for a 10-second
        /// record: length is 5000; SecondHalf of channel 3 gives roi 2500 and srcPos 3 * 5000 +
        /// 2500 = 17500, copying 10000 bytes from byte 70000. SecondQuard starts at roi, 40% in, so
        /// it covers 4 to 8 s, not the last 4 s.
        /// </summary>
        private int[] GetWaveFrom(FileFormat.RestingFile file, int chNo, DataMode dataMode)
        {
            var param = file.GetMorphologyParameter();
            // The per-channel length comes from the study's period, so Wave must hold 12 channels
            // of that length or the copy throws.
            var length = Utils.SecondsFrom(file.GetStudyInfo().Period) * 500;
            // Half modes take length/2, quarter modes 40% of the record (4 s of 10 s), Beat the
            // span M_End minus M_Start of that channel.
            var roi = dataMode == DataMode.FirstHalf || dataMode == DataMode.SecondHalf ? length / 2
                        : dataMode == DataMode.FirstQuard || dataMode == DataMode.SecondQuard ? length * 4 / 10
                        : dataMode == DataMode.Beat ? param.M_End[chNo] - param.M_Start[chNo]
                        : length;
            var waveData = new int[roi];
            // The wave buffer is channel-major, with length samples per channel, and BlockCopy
            // counts bytes, hence the factor 4 for int.
            int srcPos = chNo * length;
            srcPos += dataMode == DataMode.SecondHalf || dataMode == DataMode.SecondQuard ? roi : dataMode == DataMode.Beat ? param.M_Start[chNo] : 0;
            Buffer.BlockCopy(file.Wave, srcPos * 4, waveData, 0, roi * 4);
            if (dataMode == DataMode.Beat)
            {
                // 375 int samples of zero (1500 bytes) lead and trail the beat; DrawPQRST is
                // shifted by the same 375.
                const int offset = 1500;
                var tmp = new int[roi + 750];
                Buffer.BlockCopy(waveData, 0, tmp, offset, roi * 4);
                waveData = tmp;
            }
            return waveData;
        }

        /// <summary>
        /// Returns the channel's five marks in this order: P on, P off, QRS on, QRS off, T off.
        /// </summary>
        private int[] GetPQRSTPosition(FileFormat.RestingFile file, int chNo)
        {
            var param = file.GetMorphologyParameter();
            return new int[] { param.M_Pon[chNo], param.M_Poff[chNo], param.M_QRSon[chNo], param.M_QRSoff[chNo], param.M_Toff[chNo] };
        }

        /// <summary>
        /// Builds one long-term lead control for the window starting at startTime seconds and
        /// lasting length samples, adding pacemaker, arrhythmia and user-event marks for the same
        /// seconds.
        /// </summary>
        private WaveControl NewWaveControl(int index, double zeroPointOffsetY, int rrHeight, FileFormat.LongtermFile file, GuideSettings guideMode, int startTime, int length)
        {
            var guideBrush = guideMode == GuideSettings.None ? (Resources["guideBrush"] as SolidColorBrush) : Brushes.Transparent;
            var padding = guideMode == GuideSettings.None ? 0 : 2;
            var unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            var result = new WaveControl(unitGrid, index > 5 ? 2 : 1)
            {
                Label = Utils.LeadLabel(index),
                LabelBrush = (Resources["labelBrush"] as SolidColorBrush),
                Guide = guideMode,
                GuideBrush = (Resources["guideBrush"] as SolidColorBrush),
                ZeroPoint = new Point(padding, zeroPointOffsetY),
                Speed = _speed,
                Gain = _gain,
                WaveBrush = (Resources["waveBrush"] as SolidColorBrush),
                StartLine = true,
                StartLineBrush = guideBrush,
                RRHeight = rrHeight,
            };

            // startTime is in seconds, so the sample offset is startTime * 500.
            result.DrawData(file.GetFilteredWaveData(index, startTime * 500, length), false);

            // Rounds up so the partial last second is also queried.
            int secondsOfLength = (int)Math.Ceiling(length / 500d);
            // For example, 2500 samples query 5 seconds and 2600 query 6; event marks are drawn
            // whether or not pacemaker display is on.
            if (_pacemakerDisplay)
            {
                var marks = file.GetPaceMakers(file.GetWaveData().PaceMakerSampling, startTime, secondsOfLength);
                result.DrawPaceMaker(marks);
            }
            result.DrawArrythmiaEvent(file.GetArrythmiaEvent(startTime, secondsOfLength));
            result.DrawUserEvent(file.GetUserEvent(startTime, secondsOfLength));

            return result;
        }

        /// <summary>
        /// Fills a view's side panel from the parsed file; the comment box is filled last, from the
        /// patient info, for either kind.
        /// </summary>
        private void ShowSidePanelData(int viewNo, FileFormat.FileCommons file)
        {
            if (file is FileFormat.RestingFile restingFile)
            {
                var morphology = restingFile.GetMorphologyParameter();
                ShowParameter(restingFile.GetRhythmParameter(), morphology, viewNo);
                ShowInterpretation(restingFile.GetDiagnosisStatements(), viewNo);
                ShowMeasurement(morphology, viewNo);
            }
            else // Long-term
            {
                var longtermFile = file as FileFormat.LongtermFile;
                var diagnosis = longtermFile.GetECGDiagnosis();
                ShowParameter(diagnosis, viewNo);
                // Long-term diagnoses are arrhythmia codes of the human analysis.
                ShowInterpretation(diagnosis.NameCode.Select(code => Utils.DiagnosisLabelFrom((ArrhythmiaEnum)code)), viewNo);
                ShowMeasurement(longtermFile.GetHRVParameter(), viewNo);
                // The event grids are not per view; only view 1 can hold a long-term study, so
                // they always show view 1's events.
                ShowEvents(longtermFile);
            }

            _commentBoxes[viewNo].Text = file.GetPatientInfo().Comment;
        }

        /// <summary>
        /// Shows a view's resting or long-term parameter panel and hides the other.
        /// </summary>
        private void ShowParameterPanels(int viewNo, bool resting)
        {
            var restingPanels = viewNo == 0 ? new UIElement[] { restingParamLabel1, restingParam1 } : new UIElement[] { restingParamLabel2, restingParam2 };
            var longtermPanels = viewNo == 0 ? new UIElement[] { longtermParamLabel1, longtermParam1 } : new UIElement[] { longtermParamLabel2, longtermParam2 };
            foreach (var panel in restingPanels) panel.Visibility = resting ? Visibility.Visible : Visibility.Collapsed;
            foreach (var panel in longtermPanels) panel.Visibility = resting ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Long-term panel: heart rate and VE count only; the resting slots keep their old content
        /// but are hidden.
        /// </summary>
        private void ShowParameter(FileFormat.ECGDiagnosis diagnosis, int viewNo)
        {
            ShowParameterPanels(viewNo, false);

            // Long-term values go in slots 6 and 7 of _paramLabels.
            _paramLabels[viewNo][6].Content = $"{diagnosis.HeartRate} bpm";
            _paramLabels[viewNo][7].Content = $"{diagnosis.VECount}";
        }

        /// <summary>
        /// Resting panel: rhythm values in slots 0 to 4, the S and R amplitudes in slot 5, and the
        /// ST values handed to the view's ST map.
        /// </summary>
        private void ShowParameter(FileFormat.RhythmParameter rParam, FileFormat.MorphologyParameter mParam, int viewNo)
        {
            ShowParameterPanels(viewNo, true);

            _paramLabels[viewNo][0].Content = $"{rParam.HeartRate} bpm";
            _paramLabels[viewNo][1].Content = $"{rParam.R_PRint} ms";
            _paramLabels[viewNo][2].Content = $"{rParam.R_QRSdur} ms";
            _paramLabels[viewNo][3].Content = $"{rParam.R_QTint}/{rParam.R_QTCint} ms";
            // Axes in the order P, QRS, T.
            _paramLabels[viewNo][4].Content = $"{rParam.R_Paxis}-{rParam.R_QRSaxis}-{rParam.R_Taxis}";

            // S in V1 and R in V5, in uV, shown in mV as the resting report prints them.
            var s = Math.Abs(mParam.M_Samp[6]) / 1000.0;
            var r = Math.Abs(mParam.M_Ramp[10]) / 1000.0;
            // Example: M_Samp[6] = -1200 and M_Ramp[10] = 2500 show 1.20/2.50/3.70 mV.
            _paramLabels[viewNo][5].Content = $"{s:F2}/{r:F2}/{s + r:F2} mV";

            // Setting 0 chooses by heart rate: STj above 120 bpm, otherwise ST60. Settings 1 and 2
            // fix ST60 or ST80.
            switch (Properties.Settings.Default.analysisSTAnalysis)
            {
                // Example: at 130 bpm setting 0 shows STj from M_STamp, at 80 bpm ST60A from
                // M_ST60amp. Setting values other than 0, 1 and 2 leave the map as it was.
                case 0:
                    _stMaps[viewNo].Parameter = rParam.HeartRate > 120 ? "STj" : "ST60A";
                    _stMaps[viewNo].STamp = rParam.HeartRate > 120 ? mParam.M_STamp : mParam.M_ST60amp;
                    break;
                case 1:
                    _stMaps[viewNo].Parameter = "ST60A";
                    _stMaps[viewNo].STamp = mParam.M_ST60amp;
                    break;
                case 2:
                    _stMaps[viewNo].Parameter = "ST80A";
                    _stMaps[viewNo].STamp = mParam.M_ST80amp;
                    break;
            }
        }

        /// <summary>
        /// The row headers come from measurementGrid_LoadingRow, which labels each row by its index
        /// as a lead.
        /// </summary>
        private void ShowMeasurement(FileFormat.MorphologyParameter param, int viewNo)
        {
            // One row per lead for the twelve leads.
            var items = new MorphologyParamCollection();
            for (int i = 0; i < 12; i++)
            {
                items.Add(new MorphologyParamItem()
                {
                    Ch = param.Ch[i],
                    PRint = param.M_PRint[i],
                    Pamp = param.M_Pamp[i],
                    Pdur = param.M_Pdur[i],
                    Qamp = param.M_Qamp[i],
                    Qdur = param.M_Qdur[i],
                    Ramp = param.M_Ramp[i],
                    Rdur = param.M_Rdur[i],
                    Samp = param.M_Samp[i],
                    Sdur = param.M_Sdur[i],
                    QRSdur = param.M_QRSdur[i],
                    QRSamp = param.M_QRSamp[i],
                    Tamp = param.M_Tamp[i],
                    STamp = param.M_STamp[i],
                    ST60amp = param.M_ST60amp[i],
                    ST80amp = param.M_ST80amp[i],
                    QTCint = param.M_QTCint[i]
                });
            }

            _measureGrids[viewNo].ItemsSource = items;
        }

        /// <summary>
        /// The HRV grid shows one row for the whole record.
        /// </summary>
        private void ShowMeasurement(FileFormat.HRVParameter param, int viewNo)
        {
            var items = new HRVParamCollection();
            items.Add(new HRVParamItem()
            {
                HeartRate = param.HeartRate,
                SDNN = param.SDNN,
                TP = param.TP,
                VLF = param.VLF,
                LF = param.LF,
                HF = param.HF,
                Level = param.Level,
                LogTP = param.logTP,
                LogVLF = param.logVLF,
                LogLF = param.logLF,
                LogHF = param.logHF,
                NormLF = param.normLF,
                NormHF = param.normHF,
                RatioLFHF = param.ratioLF_HF,
                RRInterval = param.RRinterval,
                RMSSD = param.RMS_SD,
            });

            _measureGrids[viewNo + 2].ItemsSource = items;
        }

        /// <summary>
        /// Replaces the view's diagnosis list; null or empty names are left out.
        /// </summary>
        private void ShowInterpretation(IEnumerable<string> names, int viewNo)
        {
            _diagnosisBoxes[viewNo].Items.Clear();
            foreach (var name in names.Where(name => !string.IsNullOrEmpty(name)))
                _diagnosisBoxes[viewNo].Items.Add(new ImageTextItem() { Name = name, Picture = GetImage("bullet-6-px.png") });
        }

        /// <summary>
        /// Converts every arrhythmia and user event into a label tagged 0 or 1; the tag later
        /// decides which mark UpdateFocusEventLabel highlights.
        /// </summary>
        private void ShowEvents(FileFormat.LongtermFile file)
        {
            var arrEvents = file.GetArrythmiaEvent();
            var arrLabels = new List<ReviewEventLabel>();
            for (int i = 0; i < arrEvents.Count; i++)
                arrLabels.Add(NewEventLabel(0, arrEvents.Index[i], Utils.DiagnosisLabelFrom((ArrhythmiaEnum)arrEvents.Code[i])));
            SetEventsToDataGrid(arrhythmiaEventGrid, arrLabels);

            var usrEvents = file.GetUserEvent();
            var usrLabels = new List<ReviewEventLabel>();
            for (int i = 0; i < usrEvents.Count; i++)
                usrLabels.Add(NewEventLabel(1, usrEvents.Index[i], usrEvents.Comment[i]));
            SetEventsToDataGrid(userEventGrid, usrLabels);
        }

        /// <summary>
        /// Tag 0 is an arrhythmia event and 1 a user event. Index is in samples, so dividing by
        /// 500 gives seconds; minutes are not wrapped at 60, so 3725 s shows as "62:05".
        /// </summary>
        private ReviewEventLabel NewEventLabel(int tag, int index, string name)
        {
            var time = index / 500;
            return new ReviewEventLabel() { Tag = tag, Index = index, Time = string.Format("{0:D02}:{1:D02}", time / 60, time % 60), Event = name };
        }

        /// <summary>
        /// Widths are set after the items: the time column fixed at 72, the event column filling
        /// the rest but at least 100 wide.
        /// </summary>
        private void SetEventsToDataGrid(DataGrid grid, IEnumerable<ReviewEventLabel> source)
        {
            grid.ItemsSource = source;
            grid.Columns[0].Width = new DataGridLength(72);
            grid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            grid.Columns[0].MinWidth = 72;
            grid.Columns[1].MinWidth = 100;
        }

        /// <summary>
        /// The sender's name picks the view: view 1 indexes Collection, view 2 CollectionResting.
        /// After a good read the steps go in order: draw, side panel, annunciator and compare
        /// state, panel visibility, then the time selector maximum.
        /// </summary>
        private void fileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            int viewNo = (sender as ComboBox).Name == "file2ComboBox" ? 1 : 0;
            int index = viewNo == 0 ? file1ComboBox.SelectedIndex : file2ComboBox.SelectedIndex;
            if (index < 0) return;
            var study = viewNo == 0 ? Collection.ElementAt(index) : CollectionResting.ElementAt(index);

            // A study that cannot be read leaves its view empty, not showing the previous study.
            if (!ReadStudyFile(viewNo, study))
            {
                ClearGrid(_viewGrids[viewNo]);
                FileFormat.FileUtils.ShowFileWarning(Properties.Resources.WRONGFILE);
                return;
            }

            ClearGrid(_viewGrids[viewNo]);
            AddWaveControls(viewNo);

            ShowSidePanelData(viewNo, _studyFiles[viewNo] as FileFormat.FileCommons);

            // UpdateAnnuciatorMode indexes Collection by file1ComboBox, which needs a view-1
            // selection.
            UpdateAnnuciatorMode();
            UpdateUIElementsStatus();
            UpdateTimeSelector(viewNo, _studyFiles[viewNo]);
            // The event panel shows only for a long-term study in view 1, the only view that can
            // hold one.
            sidePanel0.Visibility = _studyFiles[0] is FileFormat.LongtermFile ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the lead at once, then redraws only the rhythm-lead control of each view.
        /// </summary>
        private void leadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            _lead = leadComboBox.SelectedIndex;
            Properties.Settings.Default.fullLead = _lead;
            Properties.Settings.Default.Save();

            // Only the six-channel view of a resting study has the rhythm lead alone in the
            // overlay grid.
            for (int viewNo = 0; viewNo < 2; viewNo++)
            {
                if (_studyFiles[viewNo] is FileFormat.RestingFile file && ViewMode == ECGReviewMode.SixChannel)
                {
                    _viewGrids[viewNo][4].Children.Clear();
                    // Same placement as in AddWaveControl6Ch1: the full record at row 29.
                    _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: _lead, zeroPointOffsetY: 29, rrHeight: 5, file: file, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
                }
            }

            UpdateRRButton(false);
        }

        /// <summary>
        /// A new speed changes the visible seconds, so both views are rebuilt and long-term windows
        /// change their sample length.
        /// </summary>
        private void speedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            _speed = (PaperSpeedEnum)speedComboBox.SelectedIndex;
            _timeSpanOnView = (double)_horizontalUnitCount / Utils.GridCountPerSecFrom(_speed);
            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            AddWaveControls();
            UpdateRRButton(false);
        }

        private void gainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            // The index is cast straight to SignalGainEnum, so the item order must match.
            _gain = (SignalGainEnum)gainComboBox.SelectedIndex;
            // The limb leads' guide style depends on auto gain, so every control is rebuilt rather
            // than given a new gain.
            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            AddWaveControls();
            UpdateRRButton(false);
        }

        /// <summary>
        /// The button names map to the panels they toggle; an unknown name does nothing.
        /// </summary>
        private void ShowHideButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;
            var content = button.Name switch
            {
                "paramButton1" => paramGrid1 as UIElement,
                "interpreButton1" => interpretationBox1,
                "doctorButton1" => commentBox1,
                "paramButton2" => paramGrid2,
                "interpreButton2" => interpretationBox2,
                "doctorButton2" => commentBox2,
                _ => null,
            };
            if (content == null) return;
            content.Visibility = button.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Hides every mode-dependent element and clears the event focus first, then shows what the
        /// current ViewMode needs, so elements of the previous mode never stay visible.
        /// </summary>
        private void UpdateUIElementsStatus()
        {
            studyListBox.Visibility = ViewMode == ECGReviewMode.ListMode ? Visibility.Visible : Visibility.Collapsed;
            leadComboBox.Visibility = Visibility.Collapsed;
            speedComboBox.Visibility = Visibility.Collapsed;
            gainComboBox.Visibility = Visibility.Collapsed;
            measurementGrid1.Visibility = Visibility.Collapsed;
            measurementGrid2.Visibility = Visibility.Collapsed;
            hrvParameterGrid1.Visibility = Visibility.Collapsed;
            hrvParameterGrid2.Visibility = Visibility.Collapsed;
            stMap1.Visibility = Visibility.Collapsed;
            stMap2.Visibility = Visibility.Collapsed;
            timeSelector1.Visibility = Visibility.Collapsed;
            timeSelector2.Visibility = Visibility.Collapsed;
            zoomButton.IsEnabled = true;
            measureButton.IsEnabled = true;
            arrhythmiaEventGrid.SelectedItem = null;
            userEventGrid.SelectedItem = null;
            _focusEventLabel = null;

            UpdateRRButton(false);

            switch (ViewMode)
            {
                case ECGReviewMode.SixChannel:
                case ECGReviewMode.TwelveChannel:
                    UpdateTimeSelectorViewStatus();
                    UpdateFileComboBoxitems(isEnabled: true);
                    if (ViewMode == ECGReviewMode.SixChannel) UpdateFullLeadComboboxStatus();
                    speedComboBox.Visibility = Visibility.Visible;
                    gainComboBox.Visibility = Visibility.Visible;
                    break;
                case ECGReviewMode.STMap:
                    UpdateFileComboBoxitems(isEnabled: false);
                    UpdateSTMapsViewStatus();
                    speedComboBox.Visibility = Visibility.Visible;
                    gainComboBox.Visibility = Visibility.Visible;
                    break;
                case ECGReviewMode.Beat:
                    UpdateFileComboBoxitems(isEnabled: false);
                    zoomButton.IsEnabled = false;
                    zoomButton.IsChecked = false;
                    measureButton.IsEnabled = false;
                    speedComboBox.Visibility = Visibility.Visible;
                    gainComboBox.Visibility = Visibility.Visible;
                    break;
                case ECGReviewMode.Measurement:
                    zoomButton.IsEnabled = false;
                    zoomButton.IsChecked = false;
                    measureButton.IsEnabled = false;
                    UpdateFileComboBoxitemsOnMeasurement();
                    UpdateMeasurementViewStatus();
                    break;
                case ECGReviewMode.ListMode:
                    // The study list covers the waves.
                    zoomButton.IsEnabled = false;
                    zoomButton.IsChecked = false;
                    measureButton.IsEnabled = false;
                    UpdateFileComboBoxitems(isEnabled: true);
                    break;
            }
        }

        /// <summary>
        /// Time selectors show only for long-term slots.
        /// </summary>
        private void UpdateTimeSelectorViewStatus()
        {
            for (int i = 0; i < 2; i++)
                _timeSelectors[i].Visibility = _studyFiles[i] is FileFormat.LongtermFile ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateSTMapsViewStatus()
        {
            for (int i = 0; i < 2; i++)
                _stMaps[i].Visibility = _studyFiles[i] is FileFormat.RestingFile ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only turns the combo on; UpdateUIElementsStatus has already hidden it.
        /// </summary>
        private void UpdateFullLeadComboboxStatus()
        {
            // The rhythm lead exists only for a resting study.
            if (_studyFiles.Any(file => file is FileFormat.RestingFile)) leadComboBox.Visibility = Visibility.Visible;
        }

        private void UpdateMeasurementViewStatus()
        {
            for (int i = 0; i < 2; i++)
            {
                // A long-term study shows the HRV grid; a resting or empty slot the morphology grid.
                var isLongterm = _studyFiles[i] is FileFormat.LongtermFile;
                _measureGrids[i].Visibility = isLongterm ? Visibility.Collapsed : Visibility.Visible;
                _measureGrids[i + 2].Visibility = isLongterm ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resets the annunciator to resting first, then switches it to long-term with the period
        /// when view 1 holds a long-term study; comparison is then turned off and locked until a
        /// resting study is chosen again.
        /// </summary>
        private void UpdateAnnuciatorMode()
        {
            Annuciator.SetLontermFileMode(false, RecordPeriodEnum.Q10Sec);

            var study = Collection.ElementAt(file1ComboBox.SelectedIndex);
            if (study.Period != RecordPeriodEnum.Q10Sec)
            {
                Annuciator.SetLontermFileMode(true, study.Period);
                compareButton.IsChecked = false;
                compareButton.IsEnabled = false;
            }
            else
            {
                compareButton.IsEnabled = true;
            }
        }

        private void UpdateFileComboBoxitems(bool isEnabled)
        {
            foreach (var comboBox in new ComboBox[] { file1ComboBox, file2ComboBox })
            {
                // Long-term studies are selectable only when isEnabled is set.
                foreach (ImageTextItem item in comboBox.Items)
                    item.IsSelectable = item.Period == RecordPeriodEnum.Q10Sec || isEnabled;
            }
        }

        /// <summary>
        /// In measurement mode every period except Q1Min can be chosen, resting included.
        /// </summary>
        private void UpdateFileComboBoxitemsOnMeasurement()
        {
            foreach (var comboBox in new ComboBox[] { file1ComboBox, file2ComboBox })
            {
                foreach (ImageTextItem item in comboBox.Items)
                    item.IsSelectable = item.Period != RecordPeriodEnum.Q1Min;
            }
        }

        /// <summary>
        /// Row i is labelled as lead i, matching ShowMeasurement's row order.
        /// </summary>
        private void measurementGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = Utils.LeadLabel(e.Row.GetIndex());
        }

        /// <summary>
        /// The start is stored even before loading so the first draw uses it; only view 1 moves the
        /// event focus, as only it can show events.
        /// </summary>
        private void timeSelector1_TimeRangeChanged(int position)
        {
            _startTime[0] = position;
            if (IsLoaded)
            {
                ClearGrid(_viewGrids[0]);
                ClearGrid(_viewGrids[1]);
                AddWaveControls();

                UpdateFocusEventLabel(position);
            }
        }

        private void timeSelector2_TimeRangeChanged(int position)
        {
            _startTime[1] = position;
            if (IsLoaded)
            {
                ClearGrid(_viewGrids[0]);
                ClearGrid(_viewGrids[1]);
                AddWaveControls();
            }
        }

        /// <summary>
        /// Sets the selector's maximum to the record length in seconds for a long-term study; a
        /// resting study leaves it unchanged.
        /// </summary>
        private void UpdateTimeSelector(int viewNo, object studyFile)
        {
            var study = (studyFile as FileFormat.FileCommons).GetStudyInfo();
            if (study.Type == StudyEnum.LongTerm)
            {
                _timeSelectors[viewNo].SetCurrentValue(TimeRangeSelector.MaximumValueProperty, Utils.SecondsFrom(study.Period));
            }
        }

        private void UpdateFocusEventLabel(int position)
        {
            if (_focusEventLabel == null) return;

            // The caliper line shares the overlay grid, so only the wave controls are taken.
            foreach (var ctrl in _viewGrids[0].SelectMany(grid => grid.Children.OfType<WaveControl>()))
            {
                // Converts the event's absolute sample index to one relative to the visible
                // window; only the matching event kind gets the focus index, the other -1.
                var index = _focusEventLabel.Index - position * 500;
                // Example: an event at sample 150000 with the window at 295 s gives 150000 -
                // 147500 = 2500, 5 s into the window.
                ctrl.SetArrythmiaEventFocus(_focusEventLabel.Tag == 0 ? index : -1);
                ctrl.SetUserEventFocus(_focusEventLabel.Tag == 1 ? index : -1);
            }
        }

        /// <summary>
        /// Measuring and zooming exclude each other: each button unchecks the other.
        /// </summary>
        private void measureButton_Checked(object sender, RoutedEventArgs e)
        {
            _measuring = MeasureMode.Ready;
            _measureStartPoint = _measureEndPoint = new Point();
            zoomButton.IsChecked = false;
        }

        /// <summary>
        /// Removes the line, resets both ends and closes the readout.
        /// </summary>
        private void measureButton_Unchecked(object sender, RoutedEventArgs e)
        {
            view1Wave0Grid.Children.Remove(_measureLine);
            _measureStartPoint = _measureEndPoint = new Point();
            _measuring = MeasureMode.None;
            MeasurePopup.Visibility = Visibility.Collapsed;
            MeasurePopup.IsOpen = false;
        }

        /// <summary>
        /// A press in Ready or Measured starts a new caliper; Beat mode never measures.
        /// </summary>
        private void WaveGrid1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewMode != ECGReviewMode.Beat)
            {
                if (_measuring == MeasureMode.Ready || _measuring == MeasureMode.Measured) _measuring = MeasureMode.Measuring;
                if (_measuring == MeasureMode.Measuring)
                    MesurementStart(e);
            }
        }

        /// <summary>
        /// Keeps the walk going; the filter does the work.
        /// </summary>
        private HitTestResultBehavior HitTestWaveControlResult(HitTestResult r) { return HitTestResultBehavior.Continue; }
        /// <summary>
        /// This filter is used for its side effects. Every WaveControl under the point overwrites
        /// the hit fields, so the last one visited wins. The exception is an auto-gain control for
        /// a chest lead: it stops the walk and leaves the denominator at 2.
        /// </summary>
        private HitTestFilterBehavior HitTestWaveControlFilter(DependencyObject o)
        {
            if (o is WaveControl wv)
            {
                _autoGainDenomiator = 1;
                _hittedPaddingX = wv.ZeroPoint.X;
                // The parent is cast to Grid, as every wave control is added to one of the view
                // grids.
                _hittedColumn = Grid.GetColumn(wv.Parent as Grid);

                if (gainComboBox.SelectedIndex == (int)SignalGainEnum.GainAuto && Utils.LeadIndex(wv.Label) > 5)
                {
                    _autoGainDenomiator = 2;
                    return HitTestFilterBehavior.Stop;
                }
            }

            return HitTestFilterBehavior.Continue;
        }

        /// <summary>
        /// While measuring, the end follows the mouse, clamped to the overlay grid's width; while
        /// moving with the left button down, the line follows it; otherwise, with zoom on, the lens
        /// follows it.
        /// </summary>
        private void WaveGrid1_MouseMove(object sender, MouseEventArgs e)
        {
            if (_measuring == MeasureMode.Measuring)
            {
                _measureEndPoint = e.GetPosition(view1Wave0Grid);
                _measureEndPoint.X = Math.Min(view1Wave0Grid.ActualWidth, _measureEndPoint.X);
                MakeMeasureLine();
            }
            else if (_measuring == MeasureMode.Moving && e.MouseDevice.LeftButton == MouseButtonState.Pressed)
            {
                MeasureLineMoveTo(e.MouseDevice.GetPosition(waveGrid1));
            }
            else if (zoomButton.IsChecked == true)
            {
                // Centres both the brush viewbox and the lens on the cursor. Example: with an
                // 80-pixel lens and a 40-pixel viewbox, a cursor at (200, 100) gives viewbox
                // origin (180, 80) and lens corner (160, 60).
                var mag = (VisualBrush)magnifier.Fill;
                var coor = e.MouseDevice.GetPosition(waveGrid1);
                var viewbox = mag.Viewbox;
                viewbox.X = coor.X - viewbox.Width / 2;
                viewbox.Y = coor.Y - viewbox.Height / 2;
                mag.Viewbox = viewbox;
                Canvas.SetLeft(magnifierCanvas, coor.X - magnifier.Width / 2);
                Canvas.SetTop(magnifierCanvas, coor.Y - magnifier.Height / 2);
            }
        }

        /// <summary>
        /// Ends a drag. A vertical caliper has X1 equal to X2 after MakeMeasureLine, so only a time
        /// measurement outside Beat and Measurement modes enables the RR button.
        /// </summary>
        private void WaveGrid1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_measuring == MeasureMode.Measuring)
            {
                _measuring = MeasureMode.Measured;
                MeasurementEnd(e);

                UpdateRRButton(_measureLine.X1 != _measureLine.X2 && ViewMode != ECGReviewMode.Beat && ViewMode != ECGReviewMode.Measurement);
            }
            else if (_measuring == MeasureMode.Moving)
            {
                _measuring = MeasureMode.Measured;
            }
        }

        /// <summary>
        /// Starts a zero-length line at the press point in the overlay grid and places the readout
        /// 20 pixels below it.
        /// </summary>
        private void MesurementStart(MouseButtonEventArgs e)
        {
            _measureStartPoint = e.GetPosition(waveGrid1);
            _measureEndPoint = new Point();
            view1Wave0Grid.Children.Remove(_measureLine);
            _measureLine = new Line() { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, X1 = _measureStartPoint.X, Y1 = _measureStartPoint.Y, X2 = _measureStartPoint.X, Y2 = _measureStartPoint.Y };
            view1Wave0Grid.Children.Add(_measureLine);

            MeasurePopup.PlacementTarget = view1Wave0Grid;
            MeasurePopup.HorizontalOffset = _measureStartPoint.X;
            MeasurePopup.VerticalOffset = _measureStartPoint.Y + 20;

            // Records which control lies under the start point: its padding, its column and its
            // gain divisor. Both the amplitude readout and the RR markers use these.
            VisualTreeHelper.HitTest(waveGrid1, new HitTestFilterCallback(HitTestWaveControlFilter), new HitTestResultCallback(HitTestWaveControlResult),
                new PointHitTestParameters(_measureStartPoint));
        }

        /// <summary>
        /// Takes the release point, clamped to waveGrid1's width, as the final end.
        /// </summary>
        private void MeasurementEnd(MouseButtonEventArgs e)
        {
            _measureEndPoint = e.GetPosition(waveGrid1);
            _measureEndPoint.X = Math.Min(waveGrid1.ActualWidth, _measureEndPoint.X);
            MakeMeasureLine();
        }

        /// <summary>
        /// Turns the drag into one measurement by its larger extent. Time example: 50 pixels with
        /// 10-pixel units at speed scale 1 is 5 units, 1000 ms, 60 bpm. Amplitude example: 20
        /// pixels with 10-pixel units and a scale of 1 is 1.0 mV, 1000 uV. A zero result hides both
        /// line and readout.
        /// </summary>
        private void MakeMeasureLine()
        {
            if (_measureLine == null) return;

            _measureLine.X2 = _measureEndPoint.X;
            _measureLine.Y2 = _measureEndPoint.Y;
            var diff = _measureStartPoint - _measureEndPoint;

            String valueString = null;
            if (Math.Abs(diff.X) > Math.Abs(diff.Y))
            {
                // A mostly horizontal drag is flattened to a level line so that only time is
                // measured. One grid unit is 200 ms at a speed scale of 1.
                _measureLine.Y2 = _measureStartPoint.Y;
                var msec = (int)(Math.Abs(diff.X) / UnitGrid.Width * 200 / Utils.ScaleFrom(_speed));
                var bpm = (int)(60 / ((double)msec / 1000));
                valueString = msec == 0 && bpm == 0 ? null : $"{msec}msec({bpm}bpm)";
            }
            else
            {
                // A mostly vertical drag is made plumb so that only amplitude is measured. One
                // grid unit is 0.5 mV, divided by the scale for the current gain and the
                // auto-gain denominator taken from the hit test.
                _measureLine.X2 = _measureStartPoint.X;
                var mV = Math.Abs(diff.Y) / UnitGrid.Height * 0.5 / Utils.ScaleFrom(_gain, _autoGainDenomiator);
                var uV = (int)(mV * 1000);
                valueString = mV == 0 && uV == 0 ? null : $"{mV:N1}mV({uV}uV)";
            }

            var visibility = string.IsNullOrEmpty(valueString) ? Visibility.Collapsed : Visibility.Visible;
            _measureLine.Visibility = visibility;
            MeasurePopup.Visibility = visibility;
            MeasurePopup.IsOpen = visibility == Visibility.Visible;
            if (MeasurePopup.IsOpen)
            {
                MeasureLabel.Text = valueString;
                // The readout moves right of the start by its own width plus 20 pixels.
                MeasurePopup.HorizontalOffset = _measureStartPoint.X + MeasureLabel.ActualWidth + 20;
            }
        }

        /// <summary>
        /// Shifts the line and readout by the mouse travel since _ptPrev; with no line there is no
        /// move and no update of _ptPrev.
        /// </summary>
        private void MeasureLineMoveTo(Point pos)
        {
            var vecMove = pos - _ptPrev;
            if (_measureLine != null)
            {
                _measureLine.X1 += vecMove.X;
                _measureLine.X2 += vecMove.X;
                _measureLine.Y1 += vecMove.Y;
                _measureLine.Y2 += vecMove.Y;
                MeasurePopup.HorizontalOffset += vecMove.X;
                MeasurePopup.VerticalOffset += vecMove.Y;
                _ptPrev = pos;
            }
        }

        /// <summary>
        /// Grabbing the readout switches to Moving and seeds _ptPrev so the first move does not
        /// jump.
        /// </summary>
        private void MeasurePopup_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _measuring = MeasureMode.Moving;
            _ptPrev = e.MouseDevice.GetPosition(waveGrid1);
        }

        private void MeasurePopup_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the readout ends the move and restores the arrow cursor.
            Mouse.OverrideCursor = Cursors.Arrow;
            _measuring = MeasureMode.Measured;
        }

        private void MeasurePopup_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Hand;
        }

        private void MeasurePopup_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        /// <summary>
        /// A scroll removes the caliper line from the grid, as its fixed pixel position would no
        /// longer lie over the same waves.
        /// </summary>
        private void waveView1_ScrollChanged(object sender, ScrollChangedEventArgs e) { view1Wave0Grid.Children.Remove(_measureLine); }

        /// <summary>
        /// The synthetic MouseMove places the lens under the pointer at once instead of waiting for
        /// the next move.
        /// </summary>
        private void zoomButton_Checked(object sender, RoutedEventArgs e)
        {
            measureButton.IsChecked = false;
            waveGrid1.Cursor = Cursors.None;
            magnifierCanvas.Visibility = Visibility.Visible;

            var moveEvent = new MouseEventArgs(Mouse.PrimaryDevice, 0);
            moveEvent.RoutedEvent = Mouse.MouseMoveEvent;
            waveGrid1.RaiseEvent(moveEvent);
        }

        private void zoomButton_Unchecked(object sender, RoutedEventArgs e)
        {
            magnifierCanvas.Visibility = Visibility.Collapsed;
            waveGrid1.Cursor = Cursors.Arrow;
        }

        private void UpdateMagnifierSize()
        {
            // The lens is 8 grid units across, and the brush viewbox is half that, giving 2x
            // magnification.
            _magnifierDiameter = UnitGrid.Width * 8;
            magnifierBackground.Width = magnifierBackground.Height = _magnifierDiameter;
            magnifierEllipse.Width = magnifierEllipse.Height = _magnifierDiameter;
            magnifier.Width = magnifier.Height = _magnifierDiameter;
            ((VisualBrush)magnifier.Fill).Viewbox = new Rect(new Size(_magnifierDiameter / 2, _magnifierDiameter / 2));
        }

        private void UpdateRRButton(bool isEnabled)
        {
            rrButton.IsChecked = false;
            rrButton.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Spaces RR markers by the caliper length on every view-1 wave control. Example: a
        /// 60-pixel line with 10-pixel units at scale 1 gives 600 samples; starting at 150 pixels
        /// on a control with 2 units of padding gives (150 - 20) / 10 * 100 = 1300, reduced to 100.
        /// Unchecked, both values are 0.
        /// </summary>
        private void rrButton_Pressed(object sender, RoutedEventArgs e)
        {
            var rrOffset = 0;
            var rrLength = 0;
            if (rrButton.IsChecked == true)
            {
                // 100 samples per grid unit at a speed scale of 1 (500 samples per second).
                rrLength = (int)(Math.Abs(_measureLine.X1 - _measureLine.X2) / UnitGrid.Width * 100 / Utils.ScaleFrom(_speed));

                var start = Math.Min(_measureStartPoint.X, _measureEndPoint.X);
                // ZeroPoint.X is in grid units. A control without padding starts at its column's
                // left edge; the column grids are equally wide.
                var padding = UnitGrid.Width * _hittedPaddingX;
                if (padding == 0) padding = _hittedColumn * view1Wave1Grid.ActualWidth;
                rrOffset = (int)((start - padding) / UnitGrid.Width * 100 / Utils.ScaleFrom(_speed));
                // Only the phase within one interval is kept, so markers repeat from the control's
                // origin.
                rrOffset %= rrLength;
            }

            // Only view 1's controls receive the markers, as only it has the caliper.
            foreach (var ctrl in _viewGrids[0].SelectMany(grid => grid.Children.OfType<WaveControl>()))
            {
                ctrl.RROffset = rrOffset;
                ctrl.RRLength = rrLength;
                ctrl.InvalidateVisual();
            }
        }

        /// <summary>
        /// Comparison shows view 2's row at equal height with its splitter and side panel;
        /// otherwise view 2's row gets zero height.
        /// </summary>
        private void compareButton_Pressed(object sender, RoutedEventArgs e)
        {
            var compare = compareButton.IsChecked == true;
            splitter.Visibility = compare ? Visibility.Visible : Visibility.Collapsed;
            view2Row.Height = new GridLength(compare ? 1 : 0, GridUnitType.Star);
            view1Row.Height = new GridLength(1, GridUnitType.Star);
            sidePanel1.Visibility = Visibility.Visible;
            sidePanel2.Visibility = compare ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Prints the study chosen in view 1, with a progress window open during the call.
        /// </summary>
        public void PrintMenuSelected()
        {
            var ppw = new ProgressWindow() { Title = Properties.Resources.PRINT, Message = Properties.Resources.PLEASEWAIT };
            ppw.Show();
            var printService = new Print.PrintService(false);
            printService.Print(Collection.ElementAt(file1ComboBox.SelectedIndex));
            ppw.Close();
        }

        /// <summary>
        /// The export button acts as a push button: its checked state is cleared at once.
        /// </summary>
        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            exportButton.IsChecked = false;

            // The first view's study goes out with its patient, as the file lists send it.
            var study = Collection.ElementAt(file1ComboBox.SelectedIndex);
            var fileList = new FileCollection
            {
                new FileListItem()
                {
                    Key = Patient.Key,
                    ID = Patient.PatientId,
                    FirstName = Patient.FirstName,
                    LastName = Patient.LastName,
                    RecordTime = study.RecordTime,
                    CreationTime = study.CreationTime,
                    Period = study.Period,
                    FileName = study.FileName,
                }
            };

            // IsExportable decides whether the list can be sent; sending runs in the exporter,
            // which reports failures through OnExportStatus.
            if (FileFormat.FileUtils.IsExportable(fileList, false))
            {
                var exporter = new FileExporter() { FileList = fileList, RetryQueueControl = retryQueue };
                exporter.SendStatusHandler += OnExportStatus;
                exporter.Start(StudySendTriggerEnum.SendByManual, false);
            }
        }

        /// <summary>
        /// Every status but COMPLETED opens its own failure window.
        /// </summary>
        private void OnExportStatus(FileListItem item, StudyStatusEnum status)
        {
            if (status == StudyStatusEnum.COMPLETED) return;

            // The status comes from the exporter's worker thread.
            Dispatcher.Invoke(() =>
            {
                var wnd = new MessageWindow()
                {
                    Topmost = true,
                    Title = Properties.Resources.NETWORKERROR,
                    Image = MessageBoxImage.Information,
                    Button = MessageWindowButton.OK,
                    Message = Properties.Resources.EXPORTFAIL
                };
                wnd.Show();
            });
        }

        /// <summary>
        /// Applies the target width as star sizes out of 1836: open gives 336 to 1500, closed 0 to
        /// 1836. The size handler never reads its event arguments, so passing null is harmless.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget, GridUnitType.Star);
            contentPanelColumn.Width = new GridLength(1836 - _sidePanelWidthTarget, GridUnitType.Star);
            contentGrid.InvalidateMeasure();
            contentGrid.UpdateLayout();
            // Recomputes the horizontal unit count after the new layout.
            view1Grid_SizeChanged(this, null);
        }

        /// <summary>
        /// Closes the panel; in Measurement mode the widths are applied at once as well as after
        /// the animation.
        /// </summary>
        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 0;
            if (ViewMode == ECGReviewMode.Measurement) CloseAnimation_Completed(sender, e);
            sidePanel_Animation(336, _sidePanelWidthTarget);
        }

        /// <summary>
        /// Opens the panel back to 336.
        /// </summary>
        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, 336);
        }

        /// <summary>
        /// Each call attaches its own Completed handler, so every animation applies
        /// _sidePanelWidthTarget as it stands when that animation ends.
        /// </summary>
        private void sidePanel_Animation(double from, double to)
        {
            var animation = new DoubleAnimation() { Duration = TimeSpan.FromSeconds(0.2d), From = from, To = to };
            // The column widths are applied only when the animation ends.
            animation.Completed += new EventHandler(CloseAnimation_Completed);
            sidePanel.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        /// <summary>
        /// Counts units from the content column's width and rebuilds only when the whole-unit count
        /// changes.
        /// </summary>
        private void view1Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsLoaded)
            {
                _horizontalUnitCount = (int)(contentPanelColumn.ActualWidth / UnitGrid.Width) - 2;
                // Controls are rebuilt only when the whole-unit count changes.
                if (_horizontalUnitCountBackup != _horizontalUnitCount)
                {
                    _horizontalUnitCountBackup = _horizontalUnitCount;
                    _timeSpanOnView = (double)_horizontalUnitCount / Utils.GridCountPerSecFrom(_speed);
                    ClearGrid(_viewGrids[0]);
                    ClearGrid(_viewGrids[1]);
                    AddWaveControls();
                }
            }
        }

        /// <summary>
        /// Saves the comment both into the parsed file and into the study file on disk; a failed
        /// write only warns. View 2's study is looked up in CollectionResting.
        /// </summary>
        private void commentBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var viewNo = (sender as TextBox).Name == "commentBox1" ? 0 : 1;
            if (_studyFiles[viewNo] is not FileFormat.FileCommons file) return;

            file.UpdateDoctorComment(_commentBoxes[viewNo].Text);

            var study = viewNo == 0 ? Collection.ElementAt(file1ComboBox.SelectedIndex) : CollectionResting.ElementAt(file2ComboBox.SelectedIndex);
            if (!FileFormat.FileUtils.UpdateDoctorComment(study.FileName, _commentBoxes[viewNo].Text)) FileFormat.FileUtils.ShowFileWarning(Properties.Resources.SAVEFAIL);
        }

        /// <summary>
        /// Selecting in one event grid clears the other, whose own handler then returns at its null
        /// check, so only one event is focused at a time.
        /// </summary>
        private void arrhythmiaEventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (arrhythmiaEventGrid.SelectedItem != null)
            {
                userEventGrid.SelectedItem = null;
                ScrollToFocusedWave(arrhythmiaEventGrid.SelectedItem as ReviewEventLabel);
            }
        }

        private void userEventGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (userEventGrid.SelectedItem != null)
            {
                arrhythmiaEventGrid.SelectedItem = null;
                ScrollToFocusedWave(userEventGrid.SelectedItem as ReviewEventLabel);
            }
        }

        /// <summary>
        /// Example with a 10-second page and a 600-second record: an event at sample 150000 (300 s)
        /// starts the window at 295; one at 2 s gives -3, raised to 0; one at 598 s gives 593,
        /// lowered to 599 - 10 = 589.
        /// </summary>
        private void ScrollToFocusedWave(ReviewEventLabel eventLabel)
        {
            _focusEventLabel = eventLabel;

            // Centres the event in the window, kept between 0 and one second short of the
            // selector maximum.
            var pageSize = (int)TimeRangeSelector.GetRangeValue(timeSelector1);
            var maximum = TimeRangeSelector.GetMaximumValue(timeSelector1) - 1;
            var position = eventLabel.Index / 500 - pageSize / 2;
            if (position < 0) position = 0;
            if (position + pageSize > maximum) position = maximum - pageSize;

            // A window that does not move raises no TimeRangeChanged, so the focus is set here too.
            timeSelector1.Position = position;
            UpdateFocusEventLabel(timeSelector1.Position);
        }
    }
}
