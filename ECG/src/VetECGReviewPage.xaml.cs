/*
 * Shows one or two ECG studies for review, stacked one above the other. The study picked in
 * file1ComboBox fills view 0 and a resting study picked in file2ComboBox fills view 1. Each is
 * read into _studyFiles, drawn as WaveControl instances in that view's _viewGrids row according to
 * ViewMode, and summarised in the side panel with parameters, interpretation, measurements and
 * events. Speed, gain, visible width, time position and view mode are fields that every builder
 * reads, and changing them clears both views and rebuilds them through AddWaveControls. Pet,
 * Collection, SelectedFileList and Annuciator must be set before the page loads, because
 * Page_Loaded reads them. Over waveGrid1, a state machine in _measuring drives a caliper line
 * whose popup shows time or voltage and can feed an RR overlay, and a magnifier can follow the
 * mouse instead.
 */
using CommonLibs;
using Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace ECG
{
    public partial class VetECGReviewPage : Page, INotifyPropertyChanged, Print.IPrintMenu
    {
        /// <summary>
        /// Which slice of a resting recording GetWaveFrom copies: all of it, a half, a window of
        /// 4/10 of the length, or the single beat segment between the morphology start and end
        /// marks.
        /// </summary>
        enum DataMode { Full, FirstHalf, SecondHalf, FirstQuard, SecondQuard, Beat };
        /// <summary>
        /// Tells AddResource how to turn its content string into a resource: a Color value, a
        /// brush, or a PNG image from the White or Black icon folder.
        /// </summary>
        enum ResourceEnum { Color, ColorBrush, PngImageWhite, PngImageBlack };
        /// <summary>
        /// States of the caliper: None when measuring is off, Ready once the button is checked,
        /// Measuring while the mouse drags, Measured when a line is finished, and Moving while the
        /// popup is dragged to shift the line.
        /// </summary>
        enum MeasureMode { None, Ready, Measuring, Measured, Moving }

        /// <summary>
        /// Raises ECGReviewSelected when the user picks a view mode; Page_Loaded subscribes to it
        /// and Page_Unloaded unsubscribes, and UpdateAnnuciatorMode tells it whether view 0 holds a
        /// long-term study.
        /// </summary>
        public VetECGReviewAnnuciator Annuciator { get; set; }
        /// <summary>
        /// Chooses which wave builder AddWaveControls and fileComboBox_SelectionChanged use, and
        /// which controls UpdateUIElementsStatus shows.
        /// </summary>
        public VetECGReviewMode ViewMode { get; set; }
        /// <summary>
        /// Must be non-null when the page loads, since Page_Loaded reads its Pacemaker flag to
        /// decide whether pacemaker marks are drawn.
        /// </summary>
        public PetInfo Pet { get; set; }
        /// <summary>
        /// All studies, in the same order as the items of file1ComboBox, so a combobox index can be
        /// used directly with ElementAt.
        /// </summary>
        public StudyCollection Collection { get; set; }
        /// <summary>
        /// Only the 10-second resting studies from Collection, rebuilt by BuildStudyListCombobox in
        /// the same order as the items of file2ComboBox.
        /// </summary>
        public StudyCollection CollectionResting { get; private set; } = new StudyCollection();
        /// <summary>
        /// Must hold at least one study: the first is preselected in view 0, and a second one is
        /// preselected in view 1 only when its period is Q10Sec.
        /// </summary>
        public List<StudyListItem> SelectedFileList { get; set; }
        /// <summary>
        /// Indexed as [view][slot]; slots 0 to 3 are the Wave1 to Wave4 grids and slot 4 is the
        /// Wave0 grid, which is why full-width strips always go into index 4.
        /// </summary>
        private Grid[][] _viewGrids;
        /// <summary>
        /// Per view, entries 0 to 5 show resting rhythm and morphology values and entries 6 to 9
        /// show long-term heart rate, min/max, beat count and VE count.
        /// </summary>
        private Label[][] _paramLabels;
        private ListBox[] _diagnosisBoxes;
        private ListBox[] _severityBoxes;
        private ListBox[] _furtherStudyBoxes;
        private TextBox[] _commentBoxes;
        /// <summary>
        /// Entries 0 and 1 are the morphology grids of views 0 and 1, and entries 2 and 3 the HRV
        /// grids, so an HRV grid is found at viewNo + 2.
        /// </summary>
        private DataGrid[] _measureGrids;
        private STMapControl[] _stMaps;
        private TimeRangeSelector[] _timeSelectors;
        /// <summary>
        /// One parsed study per view, either a RestingFile or a LongtermFile; it is null until a
        /// read succeeds and is set back to null when a read fails, and the builders skip a null
        /// slot.
        /// </summary>
        private object[] _studyFiles = new object[2];
        /// <summary>
        /// Lead drawn as the single full-length strip; it starts from, and is written back to, the
        /// saved settings.
        /// </summary>
        private int _lead = Properties.Settings.Default.fullLead;
        private Rect _unitGrid;
        /// <summary>
        /// Whole grid units that fit across the wave area, minus two; the visible time span is
        /// derived from it.
        /// </summary>
        private int _horizontalUnitCount;
        /// <summary>
        /// Last unit count seen by view1Grid_SizeChanged, so that waves are rebuilt only when the
        /// count actually changes.
        /// </summary>
        private int _horizontalUnitCountBackup;
        /// <summary>
        /// The combobox index is cast straight to this enum, so combobox item order must match the
        /// enum order.
        /// </summary>
        private PaperSpeedEnum _speed = (PaperSpeedEnum)Properties.Settings.Default.ecgSpeed;
        /// <summary>
        /// Seconds of signal that fit on screen, i.e. _horizontalUnitCount divided by the grid
        /// units per second at the current speed.
        /// </summary>
        private double _timeSpanOnView;
        private SignalGainEnum _gain = (SignalGainEnum)Properties.Settings.Default.ecgGain;
        /// <summary>
        /// Start second of the long-term window shown in each view, set by that view's time
        /// selector.
        /// </summary>
        private int[] _startTime = new int[2];
        /// <summary>
        /// Replaced by Pet.Pacemaker in Page_Loaded; when false, no pacemaker marks are drawn.
        /// </summary>
        private bool _pacemakerDisplay = true;
        private MeasureMode _measuring;
        private Point _measureStartPoint;
        private Point _measureEndPoint;
        private Line _measureLine;
        /// <summary>
        /// Set by the hit test at the start of a measurement: 2 when auto gain is active and the
        /// line starts on a lead above index 5, otherwise 1; MakeMeasureLine passes it to the gain
        /// scale.
        /// </summary>
        private int _autoGainDenomiator;
        /// <summary>
        /// ZeroPoint.X, in grid units, of the wave control under the measurement start;
        /// rrButton_Pressed subtracts it to find where the wave begins.
        /// </summary>
        private double _hittedPaddingX;
        /// <summary>
        /// Name of the grid that holds the hit wave control; rrButton_Pressed needs it to correct
        /// the offset for the second column.
        /// </summary>
        private string _hittedGridName;
        /// <summary>
        /// Mouse position at the previous drag step, so each move shifts the line by the difference
        /// only.
        /// </summary>
        private Point _ptPrev = new Point(0, 0);
        private double _magnifierDiameter;
        /// <summary>
        /// Side panel width, 0 or 336, that CloseAnimation_Completed applies to the column layout
        /// once the slide animation ends.
        /// </summary>
        private double _sidePanelWidthTarget;
        /// <summary>
        /// Event row last picked in an event grid; UpdateFocusEventLabel highlights it again after
        /// the time window moves.
        /// </summary>
        private ReviewEventLabel _focusEventLabel;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Print.IPrintMenu.Enabler SetEnable;

        private void OnPropertyChanged(string v) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v)); }
        /// <summary>
        /// Pixel size of one paper grid unit for the current DPI; raising PropertyChanged lets
        /// bindings through DataContext = this follow it.
        /// </summary>
        public Rect UnitGrid { set { _unitGrid = value; OnPropertyChanged("UnitGrid"); } get { return _unitGrid; } }

        /// <summary>
        /// The control arrays are filled after InitializeComponent, because the named elements do
        /// not exist before it runs, and the magnifier's VisualBrush is pointed at waveGrid1 so it
        /// renders the live waves.
        /// </summary>
        public VetECGReviewPage()
        {
            DataContext = this;
            InitializeComponent();
            // Theme resources are added once here; ResourceDictionary.Add rejects a key that
            // already exists, so a second call would fail.
            InitializeTheme();

            _viewGrids = new Grid[][] {
                new Grid[] { view1Wave1Grid, view1Wave2Grid, view1Wave3Grid, view1Wave4Grid, view1Wave0Grid },
                new Grid[] { view2Wave1Grid, view2Wave2Grid, view2Wave3Grid, view2Wave4Grid, view2Wave0Grid }
            };
            _paramLabels = new Label[][] {
                new Label[] { labelHearRate1, labelPR1, labelQRS1, labelQTQTC1, labelPRT1, labelSV1,
                              labelLongtermHearRate1, labelLongtermMinMaxHR1, labelBeatCount1, labelVE1 },
                new Label[] { labelHearRate2, labelPR2, labelQRS2, labelQTQTC2, labelPRT2, labelSV2,
                              labelLongtermHearRate2, labelLongtermMinMaxHR2, labelBeatCount2, labelVE2 }
            };
            _diagnosisBoxes = new ListBox[] { interpretationBox1, interpretationBox2 };
            _severityBoxes = new ListBox[] { severityBox1, severityBox2 };
            _furtherStudyBoxes = new ListBox[] { furtherBox1, furtherBox2 };
            _commentBoxes = new TextBox[] { commentBox1, commentBox2 };
            _measureGrids = new DataGrid[] { measurementGrid1, measurementGrid2, hrvParameterGrid1, hrvParameterGrid2 };
            _stMaps = new STMapControl[] { stMap1, stMap2 };
            _timeSelectors = new TimeRangeSelector[] { timeSelector1, timeSelector2 };

            waveGrid1.MouseDown += WaveGrid1_MouseDown;
            waveGrid1.MouseMove += WaveGrid1_MouseMove;
            waveGrid1.MouseUp += WaveGrid1_MouseUp;
            ((VisualBrush)magnifier.Fill).Visual = waveGrid1;
        }

        /// <summary>
        /// Wave controls are laid out in DPI-dependent grid units, so a DPI change rebuilds the
        /// waves and resizes the magnifier, but only after load, when the named grids have sizes.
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
        /// Any render size change before load is ignored, because Page_Loaded computes the initial
        /// layout itself.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            if (IsLoaded)
            {
                UpdateViewGrid();
            }
        }

        /// <summary>
        /// Recomputes how much signal fits and redraws both views. Example: a 1000-pixel view1Grid
        /// with 20-pixel units gives 50 - 2 = 48 units, and if GridCountPerSecFrom returns 5 the
        /// view spans 9.6 seconds.
        /// </summary>
        private void UpdateViewGrid()
        {
            _horizontalUnitCount = (int)(view1Grid.ActualWidth / UnitGrid.Width) - 2;
            _timeSpanOnView = (double)_horizontalUnitCount / Utils.GridCountPerSecFrom(_speed);
            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            AddWaveControls();
            // The RR overlay depends on the old line and controls, so it is switched off and
            // disabled after every rebuild.
            UpdateRRButton(false);
        }

        /// <summary>
        /// Sets up the page in order: enables printing, reads the pet, sizes the grid units, picks
        /// paper colors, fills the study comboboxes, sets compare mode and control visibility,
        /// opens all side panel sections, and finally listens for view mode changes.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetEnable?.Invoke(true);

            petControl.Pet = Pet;
            _pacemakerDisplay = Pet.Pacemaker;

            // Computes the grid unit from the page's current DPI; all later width and span
            // calculations depend on this value.
            UnitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            _horizontalUnitCount = (int)(view1Grid.ActualWidth / UnitGrid.Width) - 2;
            _timeSpanOnView = (double)_horizontalUnitCount / Utils.GridCountPerSecFrom(_speed);

            // Setting 0 selects a magenta paper background with dark traces; any other value
            // selects a black background with green traces. The Color of the shared resource
            // brushes is changed in place, and the same brush objects are handed to every
            // WaveControl created later.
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

            BuildStudyListCombobox();
            InitCompareButtons();
            UpdateUIElementsStatus();
            UpdateMagnifierSize();

            // All ten section toggles start checked; in ShowHideButton_Click a checked toggle
            // means its section is visible.
            paramButton1.IsChecked = true;
            interpreButton1.IsChecked = true;
            severityButton1.IsChecked = true;
            furtherButton1.IsChecked = true;
            doctorButton1.IsChecked = true;
            paramButton2.IsChecked = true;
            interpreButton2.IsChecked = true;
            severityButton2.IsChecked = true;
            furtherButton2.IsChecked = true;
            doctorButton2.IsChecked = true;

            // Page_Unloaded removes the handler with a new delegate of the same target and method,
            // which delegate equality treats as the same handler.
            Annuciator.ECGReviewSelected += new VetECGReviewAnnuciator.ViewSelectionHandler(ViewMode_SelectionChanged);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            Annuciator.ECGReviewSelected -= new VetECGReviewAnnuciator.ViewSelectionHandler(ViewMode_SelectionChanged);
        }

        /// <summary>
        /// Picks the dark or light palette from the system setting at construction time; later
        /// theme changes do not re-run this.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode()) SetDarkTheme();
            else SetWhiteTheme();
        }

        /// <summary>
        /// Adds one resource to the page dictionary under name. Color and brush strings go through
        /// the WPF converters, and image names are resolved as pack URIs inside the ECG assembly
        /// under Resources/White or Resources/Black.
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
        /// Registers the light palette brushes, the table header colors as plain Color values, and
        /// then the icons from the White folder.
        /// </summary>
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
            AddResource(ResourceEnum.ColorBrush, "SectionTitleBkBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SectionTitleFrBrush", "#d3e0ec");
            AddResource(ResourceEnum.ColorBrush, "ParamBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ParamFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "ParamTitleBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableBkBrush", "#f0f4f6");
            AddResource(ResourceEnum.ColorBrush, "TableTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TableHighTxtBrush", "#758fa9");
            // These two are stored as Color values rather than brushes, so a lookup of these keys
            // gets a Color.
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

        /// <summary>
        /// Registers the dark palette and then the icons from the Black folder, using the same key
        /// naming as the light theme.
        /// </summary>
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
        /// Registers the page's button and bar images under fixed keys; the key and file names are
        /// the same for both themes and only the folder chosen by blackOrWhite differs.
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
        /// Fills both study comboboxes from Collection and preselects the studies from
        /// SelectedFileList. Every study goes into file1ComboBox, and only Q10Sec studies also go
        /// into file2ComboBox and CollectionResting, so their indices line up. Example: Collection
        /// [A rest, B 5 min, C rest] with selection [B, C] gives file1 items A, B, C selected at 1,
        /// and file2 items A, C selected at 1.
        /// </summary>
        private void BuildStudyListCombobox()
        {
            int id1 = SelectedFileList.ElementAt(0).Id;
            int id2 = -1;
            int index1 = -1;
            int index2 = -1;

            // A second selected study that is not resting leaves id2 at -1, so nothing is
            // preselected in view 1.
            if (SelectedFileList.Count > 1 && SelectedFileList.ElementAt(1).Period == RecordPeriodEnum.Q10Sec)
                id2 = SelectedFileList.ElementAt(1).Id;

            file1ComboBox.Items.Clear();
            file2ComboBox.Items.Clear();
            // Cleared together with the comboboxes so the index alignment between file2ComboBox
            // and CollectionResting starts from empty.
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

            // An index still at -1 leaves the combobox with no selection.
            file1ComboBox.SelectedIndex = index1;
            file2ComboBox.SelectedIndex = index2;
        }

        /// <summary>
        /// Returns the small duration icon for a study period from the theme's icon folder; any
        /// period not listed, Q10Sec included, gets the 10-second icon.
        /// </summary>
        private ImageSource GetDurationImage(RecordPeriodEnum period)
        {
            var darkness = Utils.IsDarkMode() ? "Resources/Black/" : "Resources/White/";
            Uri uri;

            switch (period)
            {
                case RecordPeriodEnum.Q1Min: uri = new Uri(darkness + "1-min.png", UriKind.Relative); break;
                case RecordPeriodEnum.Q3Min: uri = new Uri(darkness + "3-min.png", UriKind.Relative); break;
                case RecordPeriodEnum.Q5Min: uri = new Uri(darkness + "5-min.png", UriKind.Relative); break;
                case RecordPeriodEnum.Q10Min: uri = new Uri(darkness + "10-min.png", UriKind.Relative); break;
                case RecordPeriodEnum.Q20Min: uri = new Uri(darkness + "20-min.png", UriKind.Relative); break;
                case RecordPeriodEnum.Q30Min: uri = new Uri(darkness + "30-min.png", UriKind.Relative); break;
                default: uri = new Uri(darkness + "10-sec.png", UriKind.Relative); break;
            }

            return new BitmapImage(uri);
        }

        /// <summary>
        /// Compare is disabled when there is only one study. When compare starts unchecked, the
        /// second view row and its side panel are collapsed; when it starts checked, the layout is
        /// left as the markup defines it.
        /// </summary>
        private void InitCompareButtons()
        {
            if (Collection.Count == 1) compareButton.IsEnabled = false;

            // Comparison starts on only when the second selected study, which file2ComboBox holds,
            // and the first are both resting ones.
            if (SelectedFileList.Count == 1) compareButton.IsChecked = false;
            else
            {
                var secondStudy = SelectedFileList.ElementAt(1);
                compareButton.IsChecked = secondStudy.Period == RecordPeriodEnum.Q10Sec && SelectedFileList.ElementAt(0).Period == RecordPeriodEnum.Q10Sec;
            }

            if (compareButton.IsChecked == false)
            {
                splitter.Visibility = Visibility.Collapsed;
                view2Row.Height = new GridLength(0);

                sidePanel1.Visibility = Visibility.Visible;
                sidePanel2.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Draws view 0 with the builder for the current mode and draws view 1 only when
        /// file2ComboBox has a selection. Each builder returns without drawing when its view has no
        /// suitable file, and Measurement mode has no case here, so it draws no waves.
        /// </summary>
        private void AddWaveControls()
        {
            switch (ViewMode)
            {
                case VetECGReviewMode.SevenChannel:
                {
                    AddWaveControl7Ch(0);
                    if (file2ComboBox.SelectedIndex != -1) AddWaveControl7Ch(1);
                    break;
                }
                case VetECGReviewMode.STMap:
                {
                    AddWaveControlSTMap(0);
                    if (file2ComboBox.SelectedIndex != -1) AddWaveControlSTMap(1);
                    break;
                }
                case VetECGReviewMode.Beat:
                {
                    AddWaveControlRepresentativeBeat(0);
                    if (file2ComboBox.SelectedIndex != -1) AddWaveControlRepresentativeBeat(1);
                    break;
                }
            }
        }

        /// <summary>
        /// Called by the annunciator when the user picks a mode; both views are cleared and rebuilt
        /// for the new mode, and the RR overlay is switched off because it belongs to the controls
        /// being replaced.
        /// </summary>
        private void ViewMode_SelectionChanged(VetECGReviewMode viewMode)
        {
            ViewMode = viewMode;

            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            rrButton.IsChecked = false;
            AddWaveControls();
            UpdateUIElementsStatus();
        }

        /// <summary>
        /// Removes every child of each grid; null grid entries are skipped.
        /// </summary>
        private void ClearGrid(Grid[] grids)
        {
            foreach (var grid in grids) grid?.Children.Clear();
        }

        /// <summary>
        /// Reads one study into its view slot and reports success. The parser is chosen by period
        /// alone: Q10Sec uses RestingFile and every other period uses LongtermFile. A false result
        /// from ReadStream or any exception, such as a missing file, leaves the slot null.
        /// </summary>
        private bool ReadStudyFile(int viewNo, StudyListItem study)
        {
            try
            {
                if (study.Period == RecordPeriodEnum.Q10Sec) _studyFiles[viewNo] = new FileFormat.RestingFile();
                else _studyFiles[viewNo] = new FileFormat.LongtermFile();

                using (var fs = System.IO.File.OpenRead(study.FileName))
                {
                    // The using block closes the stream before either return path.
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
        /// Lays out 12 leads in two columns of six: leads 0 to 5 go to slot 0 and 6 to 11 to slot
        /// 1, with resting rows at 3, 7, 11, 15, 19 and 23 units. Only the first column gets
        /// guides. The resting form adds the chosen lead as a full strip at 29, and the long-term
        /// form draws half the visible span per column. Example: a 9.6-second span gives (int)(500
        /// × 9.6) / 2 = 2400 samples.
        /// </summary>
        private void AddWaveControl6Ch1(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.FileCommons file) return;

            if (file.GetStudyInfo().Type == StudyEnum.Resting)
            {
                var restingFile = file as FileFormat.RestingFile;
                // Resting leads above 5 show the second half of the recording and the others the
                // first half, so the two columns together cover the whole recording.
                for (int i = 0; i < 12; i++)
                    _viewGrids[viewNo][i / 6].Children.Add(NewWaveControl(index: i, zeroPointOffsetY: ((i % 6) + 1) * 4 - 1, rrHeight: 4, file: restingFile, dataMode: i > 5 ? DataMode.SecondHalf : DataMode.FirstHalf, guideMode: i > 5 ? GuideSettings.None : _gain == SignalGainEnum.GainAuto ? GuideSettings.AverageLineOnly : GuideSettings.Single));
                _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: _lead, zeroPointOffsetY: 29, rrHeight: 5, file: restingFile, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
            }
            else // Long-term
            {
                var lontermFile = file as FileFormat.LongtermFile;
                for (int i = 0; i < 12; i++) _viewGrids[viewNo][i / 6].Children.Add(
                    NewWaveControl(index: i, zeroPointOffsetY: ((i % 6) + 1) * 5 - 1, rrHeight: 5, file: lontermFile, guideMode: i > 5 ? GuideSettings.None : _gain == SignalGainEnum.GainAuto ? GuideSettings.AverageLineOnly : GuideSettings.Single, startTime: _startTime[viewNo], length: (int)(500 * _timeSpanOnView) / 2));
                // The selector's range is set to half the visible span, matching the half-length
                // traces drawn in each column.
                _timeSelectors[viewNo].SetCurrentValue(TimeRangeSelector.RangeValueProperty, _timeSpanOnView / 2);
            }
        }

        /// <summary>
        /// Stacks seven leads in slot 4. Resting leads sit at (i + 1) × 4.5 - 1 units (3.5, 8, …
        /// 30.5) and show the full recording. Long-term leads sit at (i + 1) × 3.5 - 1 units (2.5,
        /// 6, … 23.5) and show 500 × _timeSpanOnView samples from _startTime.
        /// </summary>
        private void AddWaveControl7Ch(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.FileCommons file) return;

            if (file.GetStudyInfo().Type == StudyEnum.Resting)
            {
                var restingFile = _studyFiles[viewNo] as FileFormat.RestingFile;
                for (int i = 0; i < 7; i++)
                    _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: i, zeroPointOffsetY: (i + 1) * 4.5 - 1, rrHeight: 5, file: restingFile, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
                // For a resting study the scroll viewer is sized to the content column, for either
                // view.
                waveView1.Width = contentPanelColumn.ActualWidth;
            }
            else
            {
                var lontermFile = _studyFiles[viewNo] as FileFormat.LongtermFile;
                for (int i = 0; i < 7; i++) _viewGrids[viewNo][4].Children.Add(
                    NewWaveControl(index: i, zeroPointOffsetY: (i + 1) * 3.5 - 1, rrHeight: 5, file: lontermFile, guideMode: GuideSettings.Single, startTime: _startTime[viewNo], length: (int)(500 * _timeSpanOnView)));
                // The selector's range equals the visible span in seconds, so its thumb covers
                // exactly the shown window.
                _timeSelectors[viewNo].SetCurrentValue(TimeRangeSelector.RangeValueProperty, _timeSpanOnView);
            }
        }

        /// <summary>
        /// Resting studies only; a long-term file returns without drawing. Six leads sit at
        /// 4.5-unit spacing with guides that follow the gain mode, and lead 6 is drawn at 30.5 with
        /// a single guide.
        /// </summary>
        private void AddWaveControlSTMap(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.RestingFile file) return;

            for (int i = 0; i < 6; i++)
                _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: i, zeroPointOffsetY: (i % 6 + 1) * 4.5 - 1, rrHeight: 4, file: file, dataMode: DataMode.Full, guideMode: _gain == SignalGainEnum.GainAuto ? GuideSettings.AverageLineOnly : GuideSettings.Single));
            _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: 6, zeroPointOffsetY: 30.5, rrHeight: 5, file: file, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
        }

        /// <summary>
        /// Draws the representative beat grid: 16 cells in four columns (slots 0 to 3) of four rows
        /// at y 4, 10, 16 and 22. A channel of -1 leaves the cell empty, and channel 7 draws a
        /// transparent wave with a line-only guide. Column 0 holds leads 0 to 2 under an empty top
        /// cell, and column 2 holds leads 6, 3, 4 and 5.
        /// </summary>
        private void AddWaveControlRepresentativeBeat(int viewNo)
        {
            if (_studyFiles[viewNo] is not FileFormat.RestingFile file) return;

            int[] channels = { -1, 0, 1, 2, -1, 7, 7, 7, 6, 3, 4, 5, 7, 7, 7, 7 };
            int[] zeroPointsY = { 4, 10, 16, 22, 4, 10, 16, 22, 4, 10, 16, 22, 4, 10, 16, 22 };

            for (int i = 0; i < 16; i++)
            {
                int ch = channels[i];
                if (ch >= 0)
                {
                    var beat = GetWaveFrom(file, ch, DataMode.Beat);
                    var pqrst = GetPQRSTPosition(file, ch);
                    var guideMode = ch > 6 ? GuideSettings.LineOnly : GuideSettings.Single;
                    var waveBrush = ch > 6 ? Brushes.Transparent : Brushes.Black;
                    _viewGrids[viewNo][i / 4].Children.Add(NewWaveControlBeat(ch: ch, beat: beat, pqrst: pqrst, x: 2, y: zeroPointsY[i], g: guideMode, renderData: true, waveBrush: waveBrush));
                }
            }
        }

        /// <summary>
        /// Builds one wave control for a resting file. The zero point is moved in by 2 units when a
        /// guide is drawn and sits at 0 without one. The start line uses the guide color only when
        /// there is no guide and is transparent otherwise. Beat data gets P/QRS/T markers, and the
        /// other modes get pacemaker marks when _pacemakerDisplay is on.
        /// </summary>
        private WaveControl NewWaveControl(int index, double zeroPointOffsetY, int rrHeight, FileFormat.RestingFile file, DataMode dataMode, GuideSettings guideMode)
        {
            var guideBrush = guideMode == GuideSettings.None ? (Resources["guideBrush"] as SolidColorBrush) : Brushes.Transparent;
            var unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            var padding = guideMode == GuideSettings.None ? 0 : 2;
            var result = new WaveControl(unitGrid, index > 5 ? 2 : 1)
            {
                Label = Utils.VetLeadLabel(index),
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
            if (dataMode == DataMode.Beat)
            {
                result.DrawPQRST(GetPQRSTPosition(file, index), 375);
            }
            else
            {
                if (_pacemakerDisplay)
                {
                    // The pacemaker query gets the duration and offset for the data mode, so the
                    // marks match the slice that was drawn.
                    var waveData = file.GetWaveData();
                    var duration = GetPacemakerDuration(dataMode);
                    var offset = GetPacemakerPosition(dataMode);
                    var marks = file.GetPaceMakers(waveData.PaceMakerSampling, duration, offset);
                    result.DrawPaceMaker(marks);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one cell of the representative beat grid. The zero point is one unit right of x,
        /// and the label sits half a unit right of x and 0.8 units above the zero point. The guide
        /// line is drawn before any data, and with renderData false the control shows only its
        /// guide and label.
        /// </summary>
        private WaveControl NewWaveControlBeat(int ch, int[] beat, int[] pqrst, double x, double y, GuideSettings g, bool renderData, SolidColorBrush waveBrush)
        {
            var guideBrush = Brushes.Black;
            var unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            var result = new WaveControl(unitGrid, ch > 5 ? 2 : 1)
            {
                Label = Utils.VetLeadLabel(ch),
                LabelBrush = waveBrush,
                Guide = g,
                GuideBrush = guideBrush,
                ZeroPoint = new Point(x + 1, y),
                LabelPoint = new Point(x + 0.5, y - 0.8),
                Speed = _speed,
                Gain = _gain,
                WaveBrush = waveBrush,
                StartLine = true,
                StartLineBrush = Brushes.Transparent,
            };

            result.MakeGuideLine();

            if (renderData)
            {
                result.DrawData(beat);
                result.DrawPQRST(pqrst, 375);
            }
            return result;
        }

        /// <summary>
        /// Seconds of pacemaker marks to request for a resting slice: 10 for Full, 5 for a half, 4
        /// for a window of 4/10 of the length, and 0 for Beat and any other mode.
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
        /// Offset passed with the pacemaker query: 1 for the second half or second window and 0
        /// otherwise.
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
        /// Copies one channel slice from the channel-major Wave array, where channel chNo starts at
        /// chNo × length and length is seconds × 500. Example for 10 s: length 5000; FirstHalf
        /// copies 0..2499, SecondHalf 2500..4999, FirstQuard 0..1999, and SecondQuard 2000..3999.
        /// Beat copies M_Start to M_End of that channel.
        /// </summary>
        private int[] GetWaveFrom(FileFormat.RestingFile file, int chNo, DataMode dataMode)
        {
            var param = file.GetMorphologyParameter();
            var length = Utils.SecondsFrom(file.GetStudyInfo().Period) * 500;
            var roi = dataMode == DataMode.FirstHalf || dataMode == DataMode.SecondHalf ? length / 2
                        : dataMode == DataMode.FirstQuard || dataMode == DataMode.SecondQuard ? length * 4 / 10
                        : dataMode == DataMode.Beat ? param.M_End[chNo] - param.M_Start[chNo]
                        : length;
            var waveData = new int[roi];
            int srcPos = chNo * length;
            srcPos += dataMode == DataMode.SecondHalf || dataMode == DataMode.SecondQuard ? roi : dataMode == DataMode.Beat ? param.M_Start[chNo] : 0;
            // BlockCopy works in bytes, so sample positions and counts are multiplied by 4, the
            // size of an int.
            Buffer.BlockCopy(file.Wave, srcPos * 4, waveData, 0, roi * 4);
            // The beat is padded with zeros on both sides. The destination offset of 1500 is in
            // bytes, i.e. 375 samples, and the buffer is 750 samples longer, so 375 zeros come
            // before and after. That 375 is the value passed to DrawPQRST. Example: start 100, end
            // 400 gives a 1050-sample buffer with data at 375..674.
            if (dataMode == DataMode.Beat)
            {
                const int offset = 1500;
                var tmp = new int[roi + 750];
                Buffer.BlockCopy(waveData, 0, tmp, offset, roi * 4);
                waveData = tmp;
            }
            return waveData;
        }

        /// <summary>
        /// Returns the P onset, P offset, QRS onset, QRS offset and T offset of one channel, in the
        /// order DrawPQRST receives them.
        /// </summary>
        private int[] GetPQRSTPosition(FileFormat.RestingFile file, int chNo)
        {
            var param = file.GetMorphologyParameter();
            return new int[] { param.M_Pon[chNo], param.M_Poff[chNo], param.M_QRSon[chNo], param.M_QRSoff[chNo], param.M_Toff[chNo] };
        }

        /// <summary>
        /// Builds one wave control for a long-term window of length samples starting at startTime
        /// seconds (startTime × 500 samples). Pacemaker marks, arrhythmia events and user events
        /// are fetched for the same window in whole seconds.
        /// </summary>
        private WaveControl NewWaveControl(int index, double zeroPointOffsetY, int rrHeight, FileFormat.LongtermFile file, GuideSettings guideMode, int startTime, int length)
        {
            var guideBrush = guideMode == GuideSettings.None ? (Resources["guideBrush"] as SolidColorBrush) : Brushes.Transparent;
            var padding = guideMode == GuideSettings.None ? 0 : 2;
            var unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
            var result = new WaveControl(unitGrid, index > 5 ? 2 : 1)
            {
                Label = Utils.VetLeadLabel(index),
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

            result.DrawData(file.GetFilteredWaveData(index, startTime * 500, length), false);

            // Rounds the window up to whole seconds so events in a partial last second are
            // included. Example: 4800 samples is 9.6 s, which becomes 10.
            int secondsOfLength = (int)Math.Ceiling(length / 500d);
            if (_pacemakerDisplay)
            {
                var waveData = file.GetWaveData();
                var marks = file.GetPaceMakers(waveData.PaceMakerSampling, startTime, secondsOfLength);
                result.DrawPaceMaker(marks);
            }

            var arrEvent = file.GetArrythmiaEvent(startTime, secondsOfLength);
            result.DrawArrythmiaEvent(arrEvent);

            var usrEvent = file.GetUserEvent(startTime, secondsOfLength);
            result.DrawUserEvent(usrEvent);

            return result;
        }

        /// <summary>
        /// Copies length samples of one filtered long-term channel starting at pos. When the
        /// channel ends early, only the available part is copied and the rest stays zero. Example:
        /// 1000 samples, pos 900, length 300 copies 100 and leaves 200 zeros; a pos past the end
        /// copies nothing.
        /// </summary>
        private int[] GetWaveFrom(FileFormat.LongtermFile file, int chNo, int pos, int length)
        {
            var longTermWaveData = file.GetFilteredWaveData(chNo);
            int[] result = new int[length];

            int actualLength = length;
            if (longTermWaveData.Length < pos + actualLength)
            {
                actualLength = Math.Max(0, longTermWaveData.Length - pos);
            }
            Buffer.BlockCopy(longTermWaveData, pos * 4, result, 0, actualLength * 4);
            return result;
        }

        /// <summary>
        /// Fills one view's side panel from its parsed file; studyFile must be non-null, which
        /// holds after a successful read. Resting files fill the rhythm and morphology parameters,
        /// interpretation and morphology grid. Long-term files fill their own parameters,
        /// interpretation, severity, further study, beat table, HRV grid and event lists. Both
        /// kinds fill the doctor comment.
        /// </summary>
        private void ShowSidePanelData(int viewNo, object studyFile)
        {
            var file = studyFile as FileFormat.FileCommons;

            if (file.GetStudyInfo().Type == StudyEnum.Resting)
            {
                var restingFile = (studyFile as FileFormat.RestingFile);
                ShowParameter(restingFile.GetRhythmParameter(), restingFile.GetMorphologyParameter(), viewNo);
                ShowInterpretation(restingFile.GetDiagnosisName().NameCode, viewNo);
                ShowMeasurement(restingFile.GetMorphologyParameter(), viewNo);
            }
            else // Long-term
            {
                var lontermFile = (studyFile as FileFormat.LongtermFile);
                ShowParameter(lontermFile.GetBEVResult1Ch(), viewNo, lontermFile.GetECGDiagnosis().HeartRate);
                ShowInterpretation(lontermFile.GetBEVResult1Ch(), viewNo);
                ShowSeverity(lontermFile.GetBEVResult1Ch(), viewNo);
                ShowFurtherStudy(lontermFile.GetBEVResult1Ch(), viewNo);
                // The beat table and the event lists are single grids, so they show whichever
                // long-term study was loaded last, whatever its view.
                ShowBEVResult(lontermFile.GetBEVResult1Ch());
                ShowMeasurement(lontermFile.GetHRVParameter(), viewNo);
                ShowEvents(lontermFile);
            }

            ShowDoctorComment(file.GetPatientInfo(), viewNo);
        }

        /// <summary>
        /// Switches the view's parameter section to the long-term layout and fills entries 6 to 9.
        /// The VE count is the length of the VE array.
        /// </summary>
        private void ShowParameter(FileFormat.BEVResult1ch param, int viewNo, int hr)
        {
            switch (viewNo)
            {
                case 0:
                    restingParamLabel1.Visibility = Visibility.Collapsed;
                    restingParam1.Visibility = Visibility.Collapsed;
                    longtermParamLabel1.Visibility = Visibility.Visible;
                    longtermParam1.Visibility = Visibility.Visible;
                    break;
                case 1:
                    restingParamLabel2.Visibility = Visibility.Collapsed;
                    restingParam2.Visibility = Visibility.Collapsed;
                    longtermParamLabel2.Visibility = Visibility.Visible;
                    longtermParam2.Visibility = Visibility.Visible;
                    break;
            }

            _paramLabels[viewNo][6].Content = $"{hr} bpm";
            _paramLabels[viewNo][7].Content = $"{param.minHR}/{param.maxHR} bpm";
            _paramLabels[viewNo][8].Content = $"{param.cntBeat}";
            _paramLabels[viewNo][9].Content = $"{param.VE.Length}";
        }

        /// <summary>
        /// Switches the view's parameter section to the resting layout and fills entries 0 to 5,
        /// then feeds the ST map.
        /// </summary>
        private void ShowParameter(FileFormat.RhythmParameter rParam, FileFormat.MorphologyParameter mParam, int viewNo)
        {
            switch (viewNo)
            {
                case 0:
                    restingParamLabel1.Visibility = Visibility.Visible;
                    restingParam1.Visibility = Visibility.Visible;
                    longtermParamLabel1.Visibility = Visibility.Collapsed;
                    longtermParam1.Visibility = Visibility.Collapsed;
                    break;
                case 1:
                    restingParamLabel2.Visibility = Visibility.Visible;
                    restingParam2.Visibility = Visibility.Visible;
                    longtermParamLabel2.Visibility = Visibility.Collapsed;
                    longtermParam2.Visibility = Visibility.Collapsed;
                    break;
            }

            _paramLabels[viewNo][0].Content = $"{rParam.HeartRate} bpm";
            _paramLabels[viewNo][1].Content = $"{rParam.R_PRint} ms";
            _paramLabels[viewNo][2].Content = $"{rParam.R_QRSdur} ms";
            _paramLabels[viewNo][3].Content = $"{rParam.R_QTint}/{rParam.R_QTCint} ms";
            _paramLabels[viewNo][4].Content = $"{rParam.R_Paxis}-{rParam.R_QRSaxis}-{rParam.R_Taxis}";

            // The S/R line shows |S amplitude of channel 6|, |R amplitude of channel 10| and their
            // sum. Example: -5 and 12 give "5/12/17 mm".
            var j = Math.Abs(mParam.M_Samp[6]);
            var s = Math.Abs(mParam.M_Ramp[10]);
            _paramLabels[viewNo][5].Content = $"{j}/{s}/{j + s} mm";

            // ST setting 0 chooses by heart rate: above 120 bpm it uses the STj amplitudes,
            // otherwise ST60. Setting 1 always uses ST60 and 2 always uses ST80. Any other value
            // leaves the map unchanged.
            switch (Properties.Settings.Default.analysisSTAnalysis)
            {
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
        /// Builds one row for each of seven channels from the morphology arrays; the (int) casts
        /// drop any fractional part. The grid's row headers come from measurementGrid_LoadingRow.
        /// </summary>
        private void ShowMeasurement(FileFormat.MorphologyParameter param, int viewNo)
        {
            var items = new MorphologyParamCollection();
            for (int i = 0; i < 7; i++)
            {
                items.Add(new MorphologyParamItem()
                {
                    Ch = param.VetCh[i],
                    PRint = (int)param.M_PRint[i],
                    Pamp = (int)param.M_Pamp[i],
                    Pdur = (int)param.M_Pdur[i],
                    Qamp = (int)param.M_Qamp[i],
                    Qdur = (int)param.M_Qdur[i],
                    Ramp = (int)param.M_Ramp[i],
                    Rdur = (int)param.M_Rdur[i],
                    Samp = (int)param.M_Samp[i],
                    Sdur = (int)param.M_Sdur[i],
                    QRSdur = (int)param.M_QRSdur[i],
                    QRSamp = (int)param.M_QRSamp[i],
                    Tamp = (int)param.M_Tamp[i],
                    STamp = (int)param.M_STamp[i],
                    ST60amp = (int)param.M_ST60amp[i],
                    ST80amp = (int)param.M_ST80amp[i],
                    QTCint = (int)param.M_QTCint[i]
                });
            }

            _measureGrids[viewNo].ItemsSource = items;
            _measureGrids[viewNo].InvalidateVisual();
        }

        /// <summary>
        /// Puts the HRV values into a single-row collection shown in the view's HRV grid, which is
        /// at viewNo + 2.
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
            _measureGrids[viewNo + 2].InvalidateVisual();
        }

        /// <summary>
        /// Lists diagnosis names with a bullet icon. Each code is looked up as a "G"-prefixed
        /// string resource, or as an ArrhythmiaEnumVet label when isLongterm is set. A null array
        /// gives no rows, because comparing with a null length is false, and names that resolve to
        /// null or empty are skipped.
        /// </summary>
        private void ShowInterpretation<T>(T[] nameCode, int viewNo, bool isLongterm = false)
        {
            _diagnosisBoxes[viewNo].Items.Clear();
            var darkness = Utils.IsDarkMode() ? "Resources/Black/" : "Resources/White/";
            var iconFile = darkness + "bullet-6-px.png";

            for (int i = 0; i < nameCode?.Length; i++)
            {
                var name = DiagnosisLabelFrom(nameCode[i].ToString());
                if (isLongterm) name = Utils.DiagnosisLabelFrom((ArrhythmiaEnumVet)int.Parse(nameCode[i].ToString()));
                if (!string.IsNullOrEmpty(name))
                    _diagnosisBoxes[viewNo].Items.Add(new ImageTextItem() { Name = name, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
            }
        }

        /// <summary>
        /// Lists ready-made diagnosis names with a bullet icon, skipping null and empty entries.
        /// </summary>
        private void ShowInterpretation(string[] names, int viewNo, bool isLongterm = false)
        {
            _diagnosisBoxes[viewNo].Items.Clear();
            var darkness = Utils.IsDarkMode() ? "Resources/Black/" : "Resources/White/";
            var iconFile = darkness + "bullet-6-px.png";

            for (int i = 0; i < names.Length; i++)
            {
                var name = names[i];
                if (!string.IsNullOrEmpty(name))
                    _diagnosisBoxes[viewNo].Items.Add(new ImageTextItem() { Name = name, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
            }
        }

        /// <summary>
        /// Always adds two rows, the diagnosis names joined by commas and the analysis text joined
        /// by spaces, even when either is empty.
        /// </summary>
        private void ShowInterpretation(FileFormat.BEVResult1ch result, int viewNo)
        {
            _diagnosisBoxes[viewNo].Items.Clear();
            var darkness = Utils.IsDarkMode() ? "Resources/Black/" : "Resources/White/";
            var iconFile = darkness + "bullet-6-px.png";

            var name1 = string.Join(", ", result.DiagName);
            var name2 = string.Join(" ", result.DiagAnalysis);

            _diagnosisBoxes[viewNo].Items.Add(new ImageTextItem() { Name = name1, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
            _diagnosisBoxes[viewNo].Items.Add(new ImageTextItem() { Name = name2, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
        }

        /// <summary>
        /// Always adds two rows, the severity statement and the severity comment.
        /// </summary>
        private void ShowSeverity(FileFormat.BEVResult1ch result, int viewNo)
        {
            _severityBoxes[viewNo].Items.Clear();
            var darkness = Utils.IsDarkMode() ? "Resources/Black/" : "Resources/White/";
            var iconFile = darkness + "bullet-6-px.png";

            _severityBoxes[viewNo].Items.Add(new ImageTextItem() { Name = result.SeverityStatement, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
            _severityBoxes[viewNo].Items.Add(new ImageTextItem() { Name = result.SeverityComment, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
        }

        /// <summary>
        /// Lists each non-empty suggested further study with a bullet icon.
        /// </summary>
        private void ShowFurtherStudy(FileFormat.BEVResult1ch result, int viewNo)
        {
            _furtherStudyBoxes[viewNo].Items.Clear();
            var darkness = Utils.IsDarkMode() ? "Resources/Black/" : "Resources/White/";
            var iconFile = darkness + "bullet-6-px.png";

            for (int i = 0; i < result.DiagAdditionalStudy.Length; i++)
            {
                var name = result.DiagAdditionalStudy[i];
                if (!string.IsNullOrEmpty(name))
                    _furtherStudyBoxes[viewNo].Items.Add(new ImageTextItem() { Name = name, Picture = new BitmapImage(new Uri(iconFile, UriKind.Relative)) });
            }
        }

        /// <summary>
        /// Builds the beat table with one column per beat: "Beat No." plus "1".."n", where n is the
        /// HR array length. Each of the four rows is a dictionary keyed by column header, and each
        /// column binds with an indexer path "[header]". Example: n = 3 gives columns Beat No., 1,
        /// 2, 3, and the RR row holds intRR[0..2].
        /// </summary>
        private void ShowBEVResult(FileFormat.BEVResult1ch result)
        {
            var items = new ObservableCollection<Dictionary<string, object>>();
            var headers = new List<string> { "Beat No." };
            for (int i = 0; i < result.HR.Length; i++) headers.Add((i + 1).ToString());

            var labels1 = new Dictionary<string, object>();
            labels1["Beat No."] = "RR int.";
            for (int i = 0; i < result.HR.Length; i++) labels1[(i + 1).ToString()] = result.intRR[i];
            items.Add(labels1);

            var labels2 = new Dictionary<string, object>();
            labels2["Beat No."] = "QRS dur.";
            for (int i = 0; i < result.HR.Length; i++) labels2[(i + 1).ToString()] = result.durQRS[i];
            items.Add(labels2);

            var labels3 = new Dictionary<string, object>();
            labels3["Beat No."] = "R amp.";
            for (int i = 0; i < result.HR.Length; i++) labels3[(i + 1).ToString()] = result.ampR[i];
            items.Add(labels3);

            var labels4 = new Dictionary<string, object>();
            labels4["Beat No."] = "STj amp.";
            for (int i = 0; i < result.HR.Length; i++) labels4[(i + 1).ToString()] = result.ampSTj[i];
            items.Add(labels4);

            resultGrid1.Columns.Clear();
            foreach (var header in headers) 
                resultGrid1.Columns.Add(new DataGridTextColumn() { Header = header, Binding = new Binding("[" + header + "]") });
            resultGrid1.ItemsSource = items;
        }

        /// <summary>
        /// ResourceManager.GetString returns null for a missing key, which ShowInterpretation then
        /// skips.
        /// </summary>
        private string DiagnosisLabelFrom(string nameCode)
        {
            return Properties.Resources.ResourceManager.GetString("G" + nameCode);
        }

        private void ShowDoctorComment(PatientInfo patient, int viewNo)
        {
            _commentBoxes[viewNo].Text = patient.Comment;
        }

        /// <summary>
        /// Turns the arrhythmia and user events into rows for their grids. Tag 0 marks arrhythmia
        /// and 1 user events, and Index stays in samples so the time selector can jump to it later.
        /// The time is mm:ss from Index / 500: 76500 gives 153 s, shown as "02:33".
        /// </summary>
        private void ShowEvents(FileFormat.LongtermFile file)
        {
            var arrEvents = file.GetArrythmiaEvent();
            var labels = new List<ReviewEventLabel>();
            for (int i = 0; i < arrEvents.Count; i++)
            {
                var time = arrEvents.Index[i] / 500;
                labels.Add(new ReviewEventLabel()
                {
                    Tag = 0, // arrhythmia
                    Index = arrEvents.Index[i],
                    Time = string.Format("{0:D02}:{1:D02}", time / 60, time % 60),
                    Event = Utils.DiagnosisLabelFrom((ArrhythmiaEnumVet)arrEvents.Code[i]),
                });
            }
            SetEventsToDataGrid(arrhythmiaEventGrid, labels);

            var usrEvents = file.GetUserEvent();
            var usrLabels = new List<ReviewEventLabel>();
            for (int i = 0; i < usrEvents.Count; i++)
            {
                var time = usrEvents.Index[i] / 500;
                usrLabels.Add(new ReviewEventLabel() { Tag = 1, Index = usrEvents.Index[i], Time = string.Format("{0:D02}:{1:D02}", time / 60, time % 60), Event = usrEvents.Comment[i] });
            }
            SetEventsToDataGrid(userEventGrid, usrLabels);
        }

        /// <summary>
        /// Assumes the grid already has at least two columns: the time column is fixed at 72 and
        /// the text column takes the remaining width.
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
        /// Loads the study picked in either combobox into its view. View 0 indexes Collection and
        /// view 1 indexes CollectionResting, which share index order with their comboboxes. A
        /// deselection (-1) is ignored. After a successful read, the view is redrawn for the
        /// current mode, the side panel, annunciator mode, visible controls and time selector range
        /// are updated, and the long-term panel is shown only for a long-term study.
        /// </summary>
        private void fileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            int viewNo = (sender as ComboBox).Name switch
            {
                "file1ComboBox" => 0,
                "file2ComboBox" => 1,
                _ => 0
            };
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

            // Clearing after the read means a failed read above also leaves the view empty rather
            // than keeping the earlier study.
            ClearGrid(_viewGrids[viewNo]);
            switch (ViewMode)
            {
                case VetECGReviewMode.SevenChannel: AddWaveControl7Ch(viewNo); break;
                case VetECGReviewMode.STMap: AddWaveControlSTMap(viewNo); break;
                case VetECGReviewMode.Beat: AddWaveControlRepresentativeBeat(viewNo); break;
            }

            ShowSidePanelData(viewNo, _studyFiles[viewNo]);

            UpdateAnnuciatorMode();
            UpdateUIElementsStatus();
            UpdateTimeSelector(viewNo, _studyFiles[viewNo]);
            sidePanel0.Visibility = study.Period == RecordPeriodEnum.Q10Sec ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Saves the chosen lead right away. For each view holding a resting file outside the
        /// seven-channel mode, every control in slot 4 is replaced with one full-length strip of
        /// that lead at 29 units.
        /// </summary>
        private void leadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            _lead = leadComboBox.SelectedIndex;
            Properties.Settings.Default.fullLead = _lead;
            Properties.Settings.Default.Save();

            for (int viewNo = 0; viewNo < 2; viewNo++)
            {
                var file = _studyFiles[viewNo] as FileFormat.RestingFile;
                if (file != null && ViewMode != VetECGReviewMode.SevenChannel)
                {
                    _viewGrids[viewNo][4].Children.Clear();
                    _viewGrids[viewNo][4].Children.Add(NewWaveControl(index: _lead, zeroPointOffsetY: 29, rrHeight: 5, file: file, dataMode: DataMode.Full, guideMode: GuideSettings.Single));
                }
            }

            UpdateRRButton(false);
        }

        /// <summary>
        /// Changing speed changes how many seconds fit on screen, so the span is recomputed before
        /// both views are rebuilt; unlike the lead, the speed is not saved to the settings.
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

        /// <summary>
        /// Gain affects the guide choice and the scale of every trace, so both views are rebuilt.
        /// </summary>
        private void gainComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;

            _gain = (SignalGainEnum)gainComboBox.SelectedIndex;
            ClearGrid(_viewGrids[0]);
            ClearGrid(_viewGrids[1]);
            AddWaveControls();
            UpdateRRButton(false);
        }

        /// <summary>
        /// Maps each side panel toggle to its section by the toggle's name and shows the section
        /// when checked; an unknown name does nothing.
        /// </summary>
        private void ShowHideButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;
            var content = button.Name switch
            {
                "paramButton1" => paramGrid1 as UIElement,
                "interpreButton1" => interpretationBox1,
                "severityButton1" => severityBox1,
                "furtherButton1" => furtherBox1,
                "doctorButton1" => commentBox1,
                "paramButton2" => paramGrid2,
                "interpreButton2" => interpretationBox2,
                "severityButton2" => severityBox2,
                "furtherButton2" => furtherBox2,
                "doctorButton2" => commentBox2,
                _ => null,
            };
            if (content == null) return;
            content.Visibility = button.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the mode-dependent controls to hidden, enabled and unselected, clears the event
        /// focus and RR overlay, and then shows what the current mode needs. Seven-channel mode
        /// allows long-term studies and shows lead, speed and gain. ST map and beat modes limit the
        /// comboboxes to resting studies, and beat mode also disables zoom and measuring.
        /// Measurement mode disables zoom and measuring and switches the measurement grids.
        /// </summary>
        private void UpdateUIElementsStatus()
        {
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
                case VetECGReviewMode.SevenChannel:
                    UpdateTimeSelectorViewStatus();
                    UpdateFileComboBoxitems(isEnabled: true);
                    leadComboBox.Visibility = Visibility.Visible;
                    speedComboBox.Visibility = Visibility.Visible;
                    gainComboBox.Visibility = Visibility.Visible;
                    break;
                case VetECGReviewMode.STMap:
                    UpdateFileComboBoxitems(isEnabled: false);
                    UpdateSTMapsViewStatus();
                    speedComboBox.Visibility = Visibility.Visible;
                    gainComboBox.Visibility = Visibility.Visible;
                    break;
                case VetECGReviewMode.Beat:
                    UpdateFileComboBoxitems(isEnabled: false);
                    zoomButton.IsEnabled = false;
                    zoomButton.IsChecked = false;
                    measureButton.IsEnabled = false;
                    speedComboBox.Visibility = Visibility.Visible;
                    gainComboBox.Visibility = Visibility.Visible;
                    break;
                case VetECGReviewMode.Measurement:
                    zoomButton.IsEnabled = false;
                    zoomButton.IsChecked = false;
                    measureButton.IsEnabled = false;
                    UpdateFileComboBoxitemsOnMeasurement();
                    UpdateMeasurementViewStatus();
                    break;
            }
        }

        /// <summary>
        /// A view's time selector is shown only when that view holds a long-term study.
        /// </summary>
        private void UpdateTimeSelectorViewStatus()
        {
            for (int i = 0; i < 2; i++)
            {
                var study = _studyFiles[i] as FileFormat.FileCommons;
                _timeSelectors[i].Visibility = Visibility.Visible;
                if (study == null || (study != null && study.GetStudyInfo().Type == StudyEnum.Resting)) 
                    _timeSelectors[i].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A view's ST map is shown only when that view holds a resting study.
        /// </summary>
        private void UpdateSTMapsViewStatus()
        {
            for (int i = 0; i < 2; i++)
            {
                var study = _studyFiles[i] as FileFormat.FileCommons;
                _stMaps[i].Visibility = Visibility.Visible;
                if (study == null || (study != null && study.GetStudyInfo().Type == StudyEnum.LongTerm))
                    _stMaps[i].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the lead combobox if either view holds a resting study; it never hides it.
        /// </summary>
        private void UpdateFullLeadComboboxStatus()
        {
            for (int i = 0; i < 2; i++)
            {
                var study = _studyFiles[i] as FileFormat.FileCommons;
                if (study != null && study.GetStudyInfo().Type == StudyEnum.Resting)
                {
                    leadComboBox.Visibility = Visibility.Visible;
                    return;
                }
            }
        }

        /// <summary>
        /// A view holding a long-term study shows its HRV grid; any other view, an empty one
        /// included, shows its morphology grid.
        /// </summary>
        private void UpdateMeasurementViewStatus()
        {
            for (int i = 0; i < 2; i++)
            {
                var study = _studyFiles[i] as FileFormat.FileCommons;
                if (study != null && study.GetStudyInfo().Type == StudyEnum.LongTerm)
                {
                    _measureGrids[i].Visibility = Visibility.Collapsed;
                    _measureGrids[i + 2].Visibility = Visibility.Visible;
                }
                else
                {
                    _measureGrids[i].Visibility = Visibility.Visible;
                    _measureGrids[i + 2].Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Puts the annunciator in resting mode first, then switches it to long-term mode with the
        /// period when view 0's study is not Q10Sec. In that case compare is also unchecked and
        /// disabled, since only resting studies can be compared.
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

        /// <summary>
        /// Makes every item selectable and then, when isEnabled is false, locks each item whose
        /// Period compares greater than Q10Sec.
        /// </summary>
        private void UpdateFileComboBoxitems(bool isEnabled)
        {
            var comboboxes = new ComboBox[] { file1ComboBox, file2ComboBox };
            foreach (var comboBox in comboboxes)
            {
                foreach (ImageTextItem item in comboBox.Items)
                {
                    item.IsSelectable = true;
                    if (item.Period > RecordPeriodEnum.Q10Sec)
                        item.IsSelectable = isEnabled;
                }
            }
        }

        /// <summary>
        /// In measurement mode every item is selectable except Q1Min studies.
        /// </summary>
        private void UpdateFileComboBoxitemsOnMeasurement()
        {
            var comboboxes = new ComboBox[] { file1ComboBox, file2ComboBox };
            foreach (var comboBox in comboboxes)
            {
                foreach (ImageTextItem item in comboBox.Items)
                {
                    item.IsSelectable = true;
                    if (item.Period == RecordPeriodEnum.Q1Min)
                        item.IsSelectable = false;
                }
            }
        }

        private void measurementGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = Utils.LeadLabel(e.Row.GetIndex());
        }

        /// <summary>
        /// Stores view 0's new start second. After load it rebuilds both views and moves the event
        /// highlight to the new window.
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

        /// <summary>
        /// Same as for view 0 but for view 1, without updating the event highlight.
        /// </summary>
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
        /// For a long-term study the selector maximum becomes the study length in seconds; resting
        /// studies leave the selector as it is.
        /// </summary>
        private void UpdateTimeSelector(int viewNo, object studyFile)
        {
            var study = (studyFile as FileFormat.FileCommons).GetStudyInfo();
            if (study.Type == StudyEnum.LongTerm)
            {
                var maximum = Utils.SecondsFrom(study.Period);
                _timeSelectors[viewNo].SetCurrentValue(TimeRangeSelector.MaximumValueProperty, maximum);
            }
        }

        /// <summary>
        /// Re-applies the highlight of the picked event to view 0's Wave1, Wave2 and Wave0
        /// controls. The event's sample index is made relative to the window start: Index 76500
        /// with position 150 gives 76500 - 75000 = 1500. The kind not chosen by Tag gets -1.
        /// </summary>
        private void UpdateFocusEventLabel(int position)
        {
            if (_focusEventLabel != null)
            {
                var arrGrids = new Grid[] { view1Wave1Grid, view1Wave2Grid, view1Wave0Grid };
                foreach (var grid in arrGrids)
                {
                    foreach (var ctrl in grid.Children.OfType<WaveControl>())
                    {
                        var index = _focusEventLabel.Index - position * 500;

                        ctrl.SetArrythmiaEventFocus(_focusEventLabel.Tag == 0 ? index : -1);
                        ctrl.SetUserEventFocus(_focusEventLabel.Tag == 1 ? index : -1);
                    }
                }
            }
        }

        /// <summary>
        /// Measuring and zoom exclude each other, so checking measure unchecks zoom; Ready waits
        /// for the first press.
        /// </summary>
        private void measureButton_Checked(object sender, RoutedEventArgs e)
        {
            _measuring = MeasureMode.Ready;
            _measureStartPoint = _measureEndPoint = new Point();
            zoomButton.IsChecked = false;
        }

        /// <summary>
        /// Removes any line, resets the points and closes the value popup.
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
        /// A press in Ready or Measured starts a new measurement that replaces any previous line;
        /// beat mode ignores presses, and a press during Moving is left to the popup.
        /// </summary>
        private void WaveGrid1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewMode != VetECGReviewMode.Beat)
            {
                if (_measuring == MeasureMode.Ready) _measuring = MeasureMode.Measuring;
                else if (_measuring == MeasureMode.Measured) _measuring = MeasureMode.Measuring;
                if (_measuring == MeasureMode.Measuring)
                    MesurementStart(e);
            }
        }

        /// <summary>
        /// Always continues, so the filter sees every visual under the point.
        /// </summary>
        private HitTestResultBehavior HitTestWaveControlResult(HitTestResult r) { return HitTestResultBehavior.Continue; }
        /// <summary>
        /// Records the wave control under the start point: its zero point X, its parent grid's name
        /// and a gain denominator of 1. Under auto gain a lead above index 5 sets the denominator
        /// to 2 and stops the walk, otherwise the walk continues and the last control visited wins.
        /// </summary>
        private HitTestFilterBehavior HitTestWaveControlFilter(DependencyObject o)
        {
            if (o.GetType() == typeof(WaveControl))
            {
                var wv = o as WaveControl;
                _autoGainDenomiator = 1;
                _hittedPaddingX = wv.ZeroPoint.X;
                _hittedGridName = (wv.Parent as Grid).Name;

                if (gainComboBox.SelectedIndex == (int)SignalGainEnum.GainAuto && Utils.LeadIndex(wv.Label) > 5)
                {
                    _autoGainDenomiator = 2;
                    return HitTestFilterBehavior.Stop;
                }
            }

            return HitTestFilterBehavior.Continue;
        }

        /// <summary>
        /// While dragging, the line end follows the mouse, clamped to the grid width. In Moving
        /// state with the left button down, the line and popup move with the mouse. With zoom on,
        /// the magnifier's viewbox and canvas are centred on the cursor.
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
                Point currentPoint = e.MouseDevice.GetPosition(waveGrid1);
                MeasureLineMoveTo(currentPoint);
            }
            else if (zoomButton.IsChecked == true)
            {
                var mag = (VisualBrush)magnifier.Fill;
                var coor = e.MouseDevice.GetPosition(waveGrid1);
                var viewbox = mag.Viewbox;
                // The viewbox is half the magnifier diameter, so centring it on the cursor shows
                // that area at twice its size.
                var viewW = viewbox.Width / 2;
                var viewH = viewbox.Height / 2;
                viewbox.X = coor.X - viewW;
                viewbox.Y = coor.Y - viewH;
                mag.Viewbox = viewbox;
                Canvas.SetLeft(magnifierCanvas, coor.X - magnifier.Width / 2);
                Canvas.SetTop(magnifierCanvas, coor.Y - magnifier.Height / 2);
            }
        }

        /// <summary>
        /// Ends a drag or a popup move. A finished line enables the RR button only when it has
        /// horizontal length and the mode is neither beat nor measurement.
        /// </summary>
        private void WaveGrid1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_measuring == MeasureMode.Measuring)
            {
                _measuring = MeasureMode.Measured;
                MeasurementEnd(e);

                UpdateRRButton(_measureLine.X1 != _measureLine.X2 && ViewMode != VetECGReviewMode.Beat && !(ViewMode == VetECGReviewMode.Measurement));
            }
            else if (_measuring == MeasureMode.Moving)
            {
                _measuring = MeasureMode.Measured;
            }
        }

        /// <summary>
        /// Replaces the old line with a zero-length line at the press point and places the popup 20
        /// pixels below it. A hit test at the same point records the lead's gain denominator, zero
        /// point and grid, which the value calculation and RR offset use later.
        /// </summary>
        private void MesurementStart(MouseButtonEventArgs e)
        {
            if (_measuring == MeasureMode.Measuring)
            {
                _measureStartPoint = e.GetPosition(waveGrid1);
                _measureEndPoint = new Point();
                view1Wave0Grid.Children.Remove(_measureLine);
                _measureLine = new Line() { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, X1 = _measureStartPoint.X, Y1 = _measureStartPoint.Y, X2 = _measureStartPoint.X, Y2 = _measureStartPoint.Y };
                view1Wave0Grid.Children.Add(_measureLine);

                MeasurePopup.PlacementTarget = view1Wave0Grid;
                MeasurePopup.HorizontalOffset = _measureStartPoint.X;
                MeasurePopup.VerticalOffset = _measureStartPoint.Y + 20;

                VisualTreeHelper.HitTest(waveGrid1, new HitTestFilterCallback(HitTestWaveControlFilter), new HitTestResultCallback(HitTestWaveControlResult),
                    new PointHitTestParameters(_measureStartPoint));
            }
        }

        /// <summary>
        /// Runs only in Measured state, which WaveGrid1_MouseUp sets just before the call, and
        /// fixes the end point, clamped to the grid width.
        /// </summary>
        private void MeasurementEnd(MouseButtonEventArgs e)
        {
            if (_measuring == MeasureMode.Measured)
            {
                _measureEndPoint = e.GetPosition(waveGrid1);
                _measureEndPoint.X = Math.Min(waveGrid1.ActualWidth, _measureEndPoint.X);
                MakeMeasureLine();
            }
        }

        /// <summary>
        /// Snaps the line to its longer axis and shows the value. Horizontally: ms = dx / unit ×
        /// 200 / speed scale, and bpm = 60000 / ms; 100 px at 20 px per unit and scale 1 gives 1000
        /// ms (60 bpm). Vertically: mV = dy / unit × 0.5 / gain scale; 40 px gives 1.0 mV (1000
        /// uV). A zero result hides the line and popup.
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
                _measureLine.Y2 = _measureStartPoint.Y;
                var msec = (int)(Math.Abs(diff.X) / UnitGrid.Width * 200 / Utils.ScaleFrom(_speed));
                var bpm = (int)(60 / ((double)msec / 1000));
                valueString = msec == 0 && bpm == 0 ? null : $"{msec}msec({bpm}bpm)";
            }
            else
            {
                _measureLine.X2 = _measureStartPoint.X;
                var mV = Math.Abs(diff.Y) / UnitGrid.Height * 0.5 / Utils.ScaleFrom(_gain, _autoGainDenomiator);
                var uV = (int)(mV * 1000);
                valueString = mV == 0 && uV == 0 ? null : $"{mV:N1}mV({uV}uV)";
            }

            if (!string.IsNullOrEmpty(valueString))
            {
                _measureLine.Visibility = Visibility.Visible;
                MeasurePopup.Visibility = Visibility.Visible;
                MeasurePopup.IsOpen = true;
                MeasureLabel.Text = valueString;
                // The popup is shifted right by the label's width plus 20 pixels so it does not
                // cover the line's start.
                MeasurePopup.HorizontalOffset = _measureStartPoint.X + MeasureLabel.ActualWidth + 20;
            }
            else
            {
                _measureLine.Visibility = Visibility.Collapsed;
                MeasurePopup.Visibility = Visibility.Collapsed;
                MeasurePopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Moves both line ends and the popup by the mouse movement since the last step, then
        /// stores the new position for the next delta.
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
        /// Pressing on the popup switches to Moving and anchors the drag at the current mouse
        /// position.
        /// </summary>
        private void MeasurePopup_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _measuring = MeasureMode.Moving;
            _ptPrev = e.MouseDevice.GetPosition(waveGrid1);
        }

        private void MeasurePopup_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse.OverrideCursor applies across the application, so it is set back to the arrow
            // when the drag ends.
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
        /// The line is drawn in grid coordinates that scrolling makes stale, so it is removed on
        /// any scroll.
        /// </summary>
        private void waveView1_ScrollChanged(object sender, ScrollChangedEventArgs e){ view1Wave0Grid.Children.Remove(_measureLine); }

        /// <summary>
        /// Zoom and measuring exclude each other. The system cursor is hidden while the magnifier
        /// is shown, and a synthetic MouseMove places the magnifier at once instead of waiting for
        /// the mouse to move.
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

        /// <summary>
        /// Sizes the magnifier to 8 grid units and its viewbox to half that, giving 2×
        /// magnification. Example: 20-pixel units give a 160-pixel lens showing an 80 × 80 area.
        /// </summary>
        private void UpdateMagnifierSize()
        {
            _magnifierDiameter = UnitGrid.Width * 8;
            magnifierBackground.Width = magnifierBackground.Height = _magnifierDiameter;
            magnifierEllipse.Width = magnifierEllipse.Height = _magnifierDiameter;
            magnifier.Width = magnifier.Height = _magnifierDiameter;
            ((VisualBrush)magnifier.Fill).Viewbox = new Rect(new Size(_magnifierDiameter / 2, _magnifierDiameter / 2));
        }

        /// <summary>
        /// Always unchecks the RR button, so the overlay is cleared, and enables it only when
        /// asked.
        /// </summary>
        private void UpdateRRButton(bool isEnabled)
        {
            rrButton.IsChecked = false;
            rrButton.IsEnabled = isEnabled;
        }

        /// <summary>
        /// When checked, it derives the RR length and phase from the measure line and applies them
        /// to every wave control in view 0; when unchecked, both are 0. Length = dx / unit × 100 /
        /// speed scale, half the ms value, i.e. samples at 500 per second: 100 px at 20 px per unit
        /// gives 500.
        /// </summary>
        private void rrButton_Pressed(object sender, RoutedEventArgs e)
        {
            var rrOffset = 0;
            var rrLength = 0;
            if (rrButton.IsChecked == true)
            {
                rrLength = (int)(Math.Abs(_measureLine.X1 - _measureLine.X2) / UnitGrid.Width * 100 / Utils.ScaleFrom(_speed));

                var start = Math.Min(_measureStartPoint.X, _measureEndPoint.X);
                var padding = UnitGrid.Width * _hittedPaddingX;
                // A control with no padding in view1Wave2Grid is in the second column, whose wave
                // starts after the first column, so the first grid's width is used as the padding.
                if (padding == 0 && _hittedGridName == "view1Wave2Grid") padding = view1Wave1Grid.ActualWidth; // for first grid(auto)
                rrOffset = (int)((start - padding) / UnitGrid.Width * 100 / Utils.ScaleFrom(_speed));
                // The modulo keeps the offset within one RR interval, so the overlay lines up with
                // the measured beat wherever the line began.
                rrOffset %= rrLength;
            }

            foreach (var grid in _viewGrids[0])
            {
                foreach (var ctrl in grid?.Children)
                {
                    if (ctrl.GetType() == typeof(WaveControl))
                    {
                        (ctrl as WaveControl).RROffset = rrOffset;
                        (ctrl as WaveControl).RRLength = rrLength;
                        (ctrl as WaveControl).InvalidateVisual();
                    }
                }
            }
        }

        /// <summary>
        /// Checked shows the splitter and both view rows at equal height with both side panels;
        /// unchecked collapses view 1 and its side panel.
        /// </summary>
        private void compareButton_Pressed(object sender, RoutedEventArgs e)
        {
            if (compareButton.IsChecked == true)
            {
                splitter.Visibility = Visibility.Visible;
                view2Row.Height = view1Row.Height = new GridLength(1, GridUnitType.Star);

                sidePanel1.Visibility = Visibility.Visible;
                sidePanel2.Visibility = Visibility.Visible;
            }
            else
            {
                splitter.Visibility = Visibility.Collapsed;
                view2Row.Height = new GridLength(0);

                sidePanel1.Visibility = Visibility.Visible;
                sidePanel2.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Prints the study shown in view 0. The progress window is shown and closed around a print
        /// call on the same thread.
        /// </summary>
        public void PrintMenuSelected()
        {
            var ppw = new ProgressWindow() { Title = Properties.Resources.PRINT, Message = Properties.Resources.PLEASEWAIT };
            ppw.Show();
            var printService = new Print.PrintService(true);
            printService.Print(Collection.ElementAt(file1ComboBox.SelectedIndex));
            ppw.Close();
        }

        /// <summary>
        /// Applies the target side panel width to the column layout as star weights out of 1836:
        /// 336 gives 336* and 1500*. It then forces a layout pass and re-runs the size logic so the
        /// waves fit the new width.
        /// </summary>
        private void CloseAnimation_Completed(object sender, EventArgs e)
        {
            sidePanelColumn.Width = new GridLength(_sidePanelWidthTarget, GridUnitType.Star);
            contentPanelColumn.Width = new GridLength(1836 - _sidePanelWidthTarget, GridUnitType.Star);
            contentGrid.InvalidateMeasure();
            contentGrid.UpdateLayout();
            view1Grid_SizeChanged(this, null);
        }

        private void sidePanelButton_Checked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 0;
            // In measurement mode the columns are updated at once instead of waiting for the
            // animation to finish.
            if (ViewMode == VetECGReviewMode.Measurement) CloseAnimation_Completed(sender, e);
            sidePanel_Animation(336, _sidePanelWidthTarget);
        }

        private void sidePanelButton_Unchecked(object sender, RoutedEventArgs e)
        {
            _sidePanelWidthTarget = 336;
            sidePanel_Animation(0, 336);
        }

        /// <summary>
        /// Slides the side panel width over 0.2 s. By default the animation holds its end value,
        /// and its Completed event updates the columns.
        /// </summary>
        private void sidePanel_Animation(double from, double to)
        {
            var animation = new DoubleAnimation() { Duration = TimeSpan.FromSeconds(0.2d), From = from, To = to };
            animation.Completed += new EventHandler(CloseAnimation_Completed);
            sidePanel.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        /// <summary>
        /// Counts units across the content column and rebuilds both views only when the count
        /// differs from the last one, which avoids redrawing on every small resize. The event args
        /// are not read, so a null argument is accepted.
        /// </summary>
        private void view1Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (IsLoaded)
            {
                _horizontalUnitCount = (int)(contentPanelColumn.ActualWidth / UnitGrid.Width) - 2;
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
        /// Saves a view's doctor comment when its box loses focus: first to the parsed file in
        /// memory, then to the study file on disk, showing a warning if the write fails. View 1's
        /// study comes from CollectionResting to match its combobox.
        /// </summary>
        private void commentBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var commentBox = sender as TextBox;
            var viewNo = commentBox.Name == "commentBox1" ? 0 : 1;
            var file = _studyFiles[viewNo] as FileFormat.FileCommons;
            if (file == null) return;

            file.UpdateDoctorComment(commentBox.Text);

            var index = viewNo == 0 ? file1ComboBox.SelectedIndex : file2ComboBox.SelectedIndex;
            var study = viewNo == 0 ? Collection.ElementAt(index) : CollectionResting.ElementAt(index);
            if (!FileFormat.FileUtils.UpdateDoctorComment(study.FileName, commentBox.Text)) FileFormat.FileUtils.ShowFileWarning(Properties.Resources.SAVEFAIL);
        }

        /// <summary>
        /// Only one event grid keeps a selection at a time. Clearing the other grid raises its
        /// SelectionChanged with no selected item, which returns at once.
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
        /// Remembers the event for highlighting and moves view 0's time selector so the event sits
        /// mid-window, clamped to the recording. Example: sample 76500 is 153 s; a 10-s page gives
        /// 148, and an event at 295 s with maximum 299 gives 290, which is clamped to 289.
        /// </summary>
        private void ScrollToFocusedWave(ReviewEventLabel eventLabel)
        {
            if (eventLabel == null) return;

            _focusEventLabel = eventLabel;

            var pageSize = (int)TimeRangeSelector.GetRangeValue(timeSelector1);
            var maximum = TimeRangeSelector.GetMaximumValue(timeSelector1) - 1;
            var position = eventLabel.Index / 500 - pageSize / 2;
            if (position < 0) position = 0;
            if (position + pageSize > maximum) position = maximum - pageSize;

            timeSelector1.Position = position;
        }

        private void userEventGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void userEventGrid_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
