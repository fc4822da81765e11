using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

using CommonLibs;
using ECG.FileFormat;

namespace ECG
{
    /// <summary>
    /// Draws one ECG lead (500 samples a second, 1000 counts a millivolt) on the page's grid. One grid
    /// unit is 5 mm of paper: 0.2 s at 25 mm/s and 0.5 mV at 10 mm/mV. ZeroPoint, LabelPoint and
    /// RRHeight are in grid units; ZeroPoint is where the trace starts and its zero line, and the two
    /// units left of it hold the calibration guide. DrawData(samples, true) writes a sweep that wraps
    /// at the control's width and raises TurnOver on each wrap; any other DrawData replaces the trace.
    /// </summary>
    public class WaveControl : FrameworkElement
    {
        public delegate void TurnOverHandler();

        /// <summary>
        /// Raised each time the live sweep wraps back to the trace start.
        /// </summary>
        public event TurnOverHandler TurnOver;

        public static readonly DependencyProperty WaveBrushProperty = DependencyProperty.Register(nameof(WaveBrush), typeof(Brush), typeof(WaveControl),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty GuideBrushProperty = DependencyProperty.Register(nameof(GuideBrush), typeof(Brush), typeof(WaveControl),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty LabelBrushProperty = DependencyProperty.Register(nameof(LabelBrush), typeof(Brush), typeof(WaveControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty StartLineBrushProperty = DependencyProperty.Register(nameof(StartLineBrush), typeof(Brush), typeof(WaveControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        private const double UnitMillimetres = 5;
        private const int SampleRate = 500;
        private const int CountsPerMilliVolt = 1000;
        private const int PaceMakerStep = 20;
        private const int SweepGap = 50;

        private Rect _unitGrid;
        private bool _unitFromScreen;
        private double _subUnit = 1;
        private Point? _zeroPoint;
        private Point? _labelPoint;
        private string _label;
        private string _timeStamp = "";
        private GuideSettings _guide = GuideSettings.Single;
        private PaperSpeedEnum _speed = PaperSpeedEnum.Speed_25mm;
        private SignalGainEnum _gain = SignalGainEnum.Gain10mm;
        private bool _startLine;
        private bool _guideLine;
        private int _rrHeight, _rrOffset, _rrLength;

        private int[] _data = new int[0];
        private int _count;
        private int _writePos;
        private bool _live;

        private List<ECGEventData> _events = new List<ECGEventData>();
        private readonly List<(int Index, string Text, bool IsUser)> _marks = new List<(int, string, bool)>();
        private readonly List<(int Index, Brush Brush, string Text)> _ticks = new List<(int, Brush, string)>();
        private int _arrythmiaFocus = -1;
        private int _userFocus = -1;

        /// <summary>
        /// For XAML: the unit is 5 mm of the screen, and the brushes follow the page's waveBrush,
        /// guideBrush and labelBrush resources until set.
        /// </summary>
        public WaveControl()
        {
            _unitFromScreen = true;
            UpdateUnitGrid();
            SetResourceReference(WaveBrushProperty, "waveBrush");
            SetResourceReference(GuideBrushProperty, "guideBrush");
            SetResourceReference(LabelBrushProperty, "labelBrush");
        }

        /// <summary>
        /// subUnit divides the 10 mm/mV of auto gain (2 for the chest leads).
        /// </summary>
        public WaveControl(Rect unitGrid, double subUnit) : this()
        {
            _unitFromScreen = false;
            _unitGrid = unitGrid;
            _subUnit = subUnit;
        }

        public Brush WaveBrush { get => (Brush)GetValue(WaveBrushProperty); set => SetValue(WaveBrushProperty, value); }
        public Brush GuideBrush { get => (Brush)GetValue(GuideBrushProperty); set => SetValue(GuideBrushProperty, value); }
        /// <summary>
        /// Null draws the label with WaveBrush.
        /// </summary>
        public Brush LabelBrush { get => (Brush)GetValue(LabelBrushProperty); set => SetValue(LabelBrushProperty, value); }
        /// <summary>
        /// Null draws the start line with GuideBrush.
        /// </summary>
        public Brush StartLineBrush { get => (Brush)GetValue(StartLineBrushProperty); set => SetValue(StartLineBrushProperty, value); }

        public string Label { get => _label; set { _label = value; InvalidateVisual(); } }
        /// <summary>
        /// Drawn after the label.
        /// </summary>
        public string TimeStamp { get => _timeStamp; set { _timeStamp = value; InvalidateVisual(); } }
        public GuideSettings Guide { get => _guide; set { _guide = value; InvalidateVisual(); } }
        public PaperSpeedEnum Speed { get => _speed; set { _speed = value; Changed(); } }
        public SignalGainEnum Gain { get => _gain; set { _gain = value; InvalidateVisual(); } }
        public bool StartLine { get => _startLine; set { _startLine = value; InvalidateVisual(); } }
        public int AutoGainDenominator { get => (int)_subUnit; set { _subUnit = value; InvalidateVisual(); } }

        /// <summary>
        /// Start and zero line of the trace in grid units; unset, it is 2 units in and half the height down.
        /// </summary>
        public Point ZeroPoint
        {
            get => _zeroPoint ?? new Point(2, ActualHeight / _unitGrid.Height / 2);
            set { _zeroPoint = value; Changed(); }
        }

        /// <summary>
        /// Top left of the label in grid units; unset, it is at the guide's left, 3 units above the zero line.
        /// </summary>
        public Point LabelPoint
        {
            get => _labelPoint ?? new Point(Math.Max(0, ZeroPoint.X - 2), Math.Max(0, ZeroPoint.Y - 3));
            set { _labelPoint = value; InvalidateVisual(); }
        }

        /// <summary>
        /// RR marks: every RRLength samples from RROffset samples after the trace start, RRHeight
        /// units high ending one unit below the zero line. RRLength 0 draws none.
        /// </summary>
        public int RRHeight { get => _rrHeight; set { _rrHeight = value; InvalidateVisual(); } }
        public int RROffset { get => _rrOffset; set { _rrOffset = value; InvalidateVisual(); } }
        public int RRLength { get => _rrLength; set { _rrLength = value; InvalidateVisual(); } }

        /// <summary>
        /// Time of the first sample, as given to DrawECGEvent.
        /// </summary>
        public DateTime StartTime { get; private set; }
        public IEnumerable<ECGEventData> Events => _events;

        private double UnitsPerSample => (_speed == PaperSpeedEnum.Speed_50mm ? 50d : 25d) / UnitMillimetres / SampleRate;

        private double UnitsPerCount
        {
            get
            {
                double millimetres = _gain switch
                {
                    SignalGainEnum.G5mm => 5,
                    SignalGainEnum.G20mm => 20,
                    SignalGainEnum.G40mm => 40,
                    SignalGainEnum.GainAuto => 10 / _subUnit,
                    _ => 10,
                };
                return millimetres / UnitMillimetres / CountsPerMilliVolt;
            }
        }

        /// <summary>
        /// live false replaces the trace. live true appends to the sweep, which holds as many samples
        /// as fit the width and skips a gap ahead of the write position once it has wrapped.
        /// </summary>
        public void DrawData(int[] data, bool live = false)
        {
            if (!live)
            {
                _live = false;
                _data = data;
                _count = data.Length;
                _writePos = 0;
                Changed();
                return;
            }
            UpdateUnitGrid();
            int capacity = (int)((ActualWidth / _unitGrid.Width - ZeroPoint.X) / UnitsPerSample);
            if (capacity <= 0) return;
            if (!_live || _data.Length != capacity)
            {
                _live = true;
                _data = new int[capacity];
                _count = 0;
                _writePos = 0;
            }
            foreach (int value in data)
            {
                _data[_writePos++] = value;
                _count = Math.Max(_count, _writePos);
                if (_writePos == capacity)
                {
                    _writePos = 0;
                    TurnOver?.Invoke();
                }
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Removes the trace and restarts the sweep.
        /// </summary>
        public void ClearWave()
        {
            _live = false;
            _data = new int[0];
            _count = 0;
            _writePos = 0;
            Changed();
        }

        /// <summary>
        /// Removes the trace and every mark.
        /// </summary>
        public void Clear()
        {
            _events = new List<ECGEventData>();
            _marks.Clear();
            _ticks.Clear();
            ClearFocusEvent();
            ClearWave();
        }

        /// <summary>
        /// One flag per 20 samples from the trace start.
        /// </summary>
        public void DrawPaceMaker(bool[] paces)
        {
            for (int i = 0; i < paces.Length; i++)
            {
                if (paces[i]) _ticks.Add((i * PaceMakerStep, null, null));
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Pon, Poff, QRSon, QRSoff and Toff in samples, shifted by offset; 0 is no position.
        /// </summary>
        public void DrawPQRST(int[] pqrst, int offset)
        {
            foreach (int position in pqrst)
            {
                if (position > 0) _ticks.Add((position + offset, null, null));
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Q onsets (blue) and offsets (red, with the amplitude) as absolute samples; start is the
        /// sample of the trace start.
        /// </summary>
        public void DrawDiagFile(int start, int[] qon, int[] qoff, short[] amp)
        {
            foreach (int position in qon)
            {
                _ticks.Add((position - start, Brushes.Blue, null));
            }
            for (int i = 0; i < qoff.Length; i++)
            {
                _ticks.Add((qoff[i] - start, Brushes.Red, i < amp.Length ? amp[i].ToString() : null));
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Replaces the event marks; each sits at its time after startTime.
        /// </summary>
        public void DrawECGEvent(DateTime startTime, List<ECGEventData> events)
        {
            StartTime = startTime;
            _events = events;
            _marks.Clear();
            foreach (var item in events)
            {
                _marks.Add((IndexOf(item.TimeStamp), item.UserEvent, item.ArrythmiaEvent == (int)ArrhythmiaEnum.USR));
            }
            InvalidateVisual();
        }

        public void FocusEvent(DateTime stamp)
        {
            _arrythmiaFocus = _userFocus = IndexOf(stamp);
            InvalidateVisual();
        }

        public void ClearFocusEvent()
        {
            _arrythmiaFocus = _userFocus = -1;
            InvalidateVisual();
        }

        /// <summary>
        /// Indexes are samples from the trace start.
        /// </summary>
        public void DrawArrythmiaEvent(LongtermArrythmiaEvent events)
        {
            for (int i = 0; i < events.Count; i++)
            {
                _marks.Add((events.Index[i], events.Name[i], false));
            }
            InvalidateVisual();
        }

        public void DrawUserEvent(LongtermUserEvent events)
        {
            for (int i = 0; i < events.Count; i++)
            {
                _marks.Add((events.Index[i], events.Comment[i], true));
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Highlights the arrhythmia marks in the same second as the sample index; -1 highlights none.
        /// </summary>
        public void SetArrythmiaEventFocus(int index)
        {
            _arrythmiaFocus = index;
            InvalidateVisual();
        }

        public void SetUserEventFocus(int index)
        {
            _userFocus = index;
            InvalidateVisual();
        }

        /// <summary>
        /// Major, Minor and LineOnly guides also draw the zero line along the whole trace.
        /// </summary>
        public void MakeGuideLine()
        {
            _guideLine = true;
            InvalidateVisual();
        }

        /// <summary>
        /// Shows the start line in the guide's brush.
        /// </summary>
        public void MakeStartLine()
        {
            StartLine = true;
            StartLineBrush = GuideBrush;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            UpdateUnitGrid();
            if (_zeroPoint == null || _live) return new Size();
            return new Size((ZeroPoint.X + _count * UnitsPerSample) * _unitGrid.Width, (ZeroPoint.Y + 1) * _unitGrid.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            UpdateUnitGrid();
            double zx = ZeroPoint.X, zy = ZeroPoint.Y;
            double ups = UnitsPerSample, upc = UnitsPerCount;
            var guidePen = new Pen(GuideBrush, 1);

            // Calibration guide in the pad left of the trace: a 1 mV pulse (Multi: 0.5 mV), or a flat line.
            if (_guide != GuideSettings.None)
            {
                double left = Math.Max(0, zx - 2), step = (zx - left) / 4;
                double height = _guide == GuideSettings.Single || _guide == GuideSettings.Major ? CountsPerMilliVolt * upc
                              : _guide == GuideSettings.Multi ? CountsPerMilliVolt / 2 * upc : 0;
                DrawPolyline(dc, guidePen, new[] { P(left, zy), P(left + step, zy), P(left + step, zy - height),
                    P(left + 3 * step, zy - height), P(left + 3 * step, zy), P(zx, zy) });
                if (_guideLine && (_guide == GuideSettings.Major || _guide == GuideSettings.Minor || _guide == GuideSettings.LineOnly))
                {
                    dc.DrawLine(guidePen, P(zx, zy), P(zx + _count * ups, zy));
                }
            }
            if (_startLine)
            {
                dc.DrawLine(new Pen(StartLineBrush ?? GuideBrush, 1), P(zx, zy - 1), P(zx, zy + 1));
            }
            if (_rrLength > 0)
            {
                var rrPen = new Pen(Brushes.DeepSkyBlue, 1);
                for (int i = _rrOffset; i < _count; i += _rrLength)
                {
                    if (i >= 0) dc.DrawLine(rrPen, P(zx + i * ups, zy + 1 - _rrHeight), P(zx + i * ups, zy + 1));
                }
            }

            // Event marks, with a band behind the focused ones.
            foreach (var mark in _marks)
            {
                double x = zx + mark.Index * ups;
                int focus = mark.IsUser ? _userFocus : _arrythmiaFocus;
                if (focus >= 0 && mark.Index / SampleRate == focus / SampleRate)
                {
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(96, 255, 200, 0)), null, new Rect(P(x - 0.5, zy - 3), P(x + 0.5, zy + 1)));
                }
                Brush brush = mark.IsUser ? Brushes.DodgerBlue : Brushes.OrangeRed;
                dc.DrawLine(new Pen(brush, 1), P(x, zy - 3), P(x, zy + 1));
                DrawText(dc, mark.Text, brush, P(x + 0.1, zy - 3));
            }

            // The trace; a live sweep leaves a gap ahead of the write position.
            var wave = new StreamGeometry();
            using (StreamGeometryContext context = wave.Open())
            {
                bool drawing = false;
                for (int i = 0; i < _count; i++)
                {
                    if (_live && i >= _writePos && i < _writePos + SweepGap)
                    {
                        drawing = false;
                        continue;
                    }
                    Point point = P(zx + i * ups, zy - _data[i] * upc);
                    if (drawing) context.LineTo(point, true, false);
                    else context.BeginFigure(point, false, false);
                    drawing = true;
                }
            }
            wave.Freeze();
            dc.DrawGeometry(null, new Pen(WaveBrush, 1), wave);

            // Pacemaker, PQRST and Q marks.
            foreach (var tick in _ticks)
            {
                double x = zx + tick.Index * ups;
                dc.DrawLine(new Pen(tick.Brush ?? WaveBrush, 0.5), P(x, zy - 2), P(x, zy + 0.5));
                DrawText(dc, tick.Text, tick.Brush, P(x, zy - 2.7));
            }

            string label = string.IsNullOrEmpty(_timeStamp) ? _label : _label + "  " + _timeStamp;
            DrawText(dc, label, LabelBrush ?? WaveBrush, P(LabelPoint.X, LabelPoint.Y));
        }

        private int IndexOf(DateTime time)
        {
            return (int)((time - StartTime).TotalSeconds * SampleRate);
        }

        private Point P(double x, double y)
        {
            return new Point(x * _unitGrid.Width, y * _unitGrid.Height);
        }

        /// <summary>
        /// The screen's 5-mm unit, as the pages' UnitGrid.
        /// </summary>
        private void UpdateUnitGrid()
        {
            if (!_unitFromScreen) return;
            _unitGrid = Utils.GetUnitGrid(VisualTreeHelper.GetDpi(this));
        }

        private void Changed()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }

        private static void DrawPolyline(DrawingContext dc, Pen pen, Point[] points)
        {
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], false, false);
                for (int i = 1; i < points.Length; i++)
                {
                    context.LineTo(points[i], true, false);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }

        private void DrawText(DrawingContext dc, string text, Brush brush, Point origin)
        {
            if (string.IsNullOrEmpty(text)) return;
            var typeface = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
                _unitGrid.Height * 0.6, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, origin);
        }
    }
}
