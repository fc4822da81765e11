/*
 * Lays out one printed page of a single-channel long-term ECG recording as a WPF user control.
 * RenderPage loads the study from File, then fills the header labels (hospital, patient or pet,
 * diagnosis, HRV or heart rate, filter and device text) and stacks one WaveControl strip per row.
 * The study's recording period picks the strip count, row spacing, strip length, paper speed and
 * gain. Periods above Q1Min use 20-second strips at Speed_25mm and Gain_10; shorter ones use
 * 10-second strips at Speed_50mm with the gain from Options. File, Options, IsVet, Debug and the
 * page counters must be set before RenderPage runs, and the three grid rectangles are published
 * with change notification for the XAML bindings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLibs;
using Database;
using ECG.FileFormat;

namespace ECG.Print
{
    /// <summary>
    /// DocumentLongterm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DocumentLongterm : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the grid rectangles; each is written through its property so that
        /// PropertyChanged fires.
        /// </summary>
        private Rect _unitGrid;
        private Rect _horiGrid;
        private Rect _vertGrid;

        /// <summary>
        /// Set at the start of RenderPage and read by RenderParameterAndDiagnosis, RenderWaves and
        /// GetTimeStamp, so those methods depend on RenderPage having loaded it first.
        /// </summary>
        private Study _study;

        public LongtermFile File { get; set; }
        public PrintOptions Options { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }

        public bool IsVet { get; set; }
        public bool Debug { get; set; }

        public DocumentLongterm()
        {
            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // this control as soon as they are created.
            DataContext = this;
            InitializeComponent();

            // The same pitch gives a one-by-one unit square, a five-by-one horizontal rectangle
            // and a one-by-five vertical rectangle.
            var pitch = CommonLibs.Utils.GetPitch(96, 5);
            UnitGrid = new Rect(0, 0, pitch, pitch);
            HoriGrid = new Rect(0, 0, pitch * 5, pitch);
            VertGrid = new Rect(0, 0, pitch, pitch * 5);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }

        /// <summary>
        /// These three tables are indexed by the integer value of the study's RecordPeriodEnum and
        /// give the strips per page, the row spacing and the first row offset. For example, index 1
        /// gives 6 strips, 5 units apart, starting at offset 3.
        /// </summary>
        private readonly int[] _waveCount = { 0, 6, 9, 15, 30, 30, 30 };
        private readonly int[] _waveHeight = { 0, 5, 3, 2, 1, 1, 1 };
        private readonly int[] _waveOffsetY = { 0, 3, 4, 2, 1, 1, 1 };

        public Rect UnitGrid
        {
            get { return _unitGrid; }
            set
            {
                _unitGrid = value;
                OnPropertyChanged("UnitGrid");
            }
        }
        public Rect HoriGrid
        {
            get { return _horiGrid; }
            set
            {
                _horiGrid = value;
                OnPropertyChanged("HoriGrid");
            }
        }
        public Rect VertGrid
        {
            get { return _vertGrid; }
            set
            {
                _vertGrid = value;
                OnPropertyChanged("VertGrid");
            }
        }

        /// <summary>
        /// Starts true and is then replaced by the Pacemaker flag of the patient or pet record;
        /// RenderWaves draws pacemaker marks only while it is true.
        /// </summary>
        private bool _pacemakerDisplay = true;

        public void RenderPage(int pageNum)
        {
            // The study has to be loaded first, because both rendering calls below read its period
            // and record time.
            _study = File.GetStudyInfo();
            // Paper size 0 pushes the strips right by three unit widths, and any other size by
            // two.
            Waves.Margin = new Thickness(_unitGrid.Width * (this.Options.PaperSize == 0 ? 3 : 2), 0, 0, 0);
            PageNum.Background = this.Resources[this.Options.PaperSize == 0 ? "horiGrid4" : "horiGrid3"] as Brush;
            RenderParameterAndDiagnosis();
            RenderWaves(pageNum);

            // The clip limits drawing to the landscape paper rectangle, so strips or labels that
            // overflow are cut off at the page edge.
            var size = Utils.GetPaperSizeLandscape(this.Options.PaperSize);
            this.Clip = new RectangleGeometry(new Rect(0, 0, size.Width, size.Height));
        }

        private void RenderParameterAndDiagnosis()
        {
            // Hospital area
            HospitalInfo hosp = this.File.GetHospitalInfo();
            this.LabelDateTime.Content = _study.RecordTime.ToString(Utils.GetDateTimeFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat));
            // The minutes come from integer division of the period's seconds by 60.
            this.LabelTitle.Content = $"1 {Properties.Resources.CHANNEL}({Utils.SecondsFrom(_study.Period) / 60} {Properties.Resources.MIN}) {Properties.Resources.REPORT}";

            if (this.Options.MaskingHospital)
            {
                // With hospital masking, both the hospital and the doctor names go through
                // GetMaskedString with '*'.
                this.LabelHospital.Text = Properties.Resources.HOSP + ": " + Utils.GetMaskedString(hosp?.Hospital, '*', true);
                this.LabelDoctor.Text = Properties.Resources.CONFIRMBY + ": " + Utils.GetMaskedString(hosp?.Doctor, '*', true);
            }
            else
            {
                this.LabelHospital.Text = Properties.Resources.HOSP + ": " + hosp?.Hospital;
                this.LabelDoctor.Text = Properties.Resources.CONFIRMBY + ": " + hosp?.Doctor;
            }

            if (IsVet)
            {
                this.pnlPetInfo.Visibility = Visibility.Visible;
                PetInfo pet = this.File.GetPetInfo();
                this.lbPetID.Text = pet?.PetId;
                // Under patient masking, only the client is masked, and its trimming is switched
                // off so the masked text is printed in full.
                if (this.Options.MaskingPatient)
                {
                    this.lbPetName.Text = pet.Name;
                    this.lbClient.Text = Utils.GetMaskedString(pet.Client, '*', true);
                    this.lbClient.TextTrimming = TextTrimming.None;
                }
                else
                {
                    this.lbPetName.Text = pet.Name;
                    this.lbClient.Text = pet.Client;
                }
                // When pet is null, the comparison is false and the age label stays empty; a
                // negative age also leaves it empty.
                this.lbPetAge.Content = pet?.Age >= 0 ? $"{pet?.Age} {PrintService.AgeUnitString((AgeEnum)pet?.AgeUnit)}" : "";
                this.lbSex.Content = pet is null || pet.Gender == GenderEnum.U ? "" : Utils.GenderLabelFrom((GenderEnum)pet?.Gender); // Unknown, Male, Female
                this.lbSpecies.Content = $"{pet?.Species}";
                this.lbBreeds.Content = "";
                this._pacemakerDisplay = pet.Pacemaker;
                string comment = pet.Comment; // not used
            }
            else
            {
                this.pnlPatietInfo.Visibility = Visibility.Visible;
                PatientInfo p = this.File.GetPatientInfo();

                this.LabelPatinetID.Text = p?.PatientId;
                this.LabelPatinetAge.Content = p?.Age >= 0 ? $"{p?.Age} {PrintService.AgeUnitString((AgeEnum)p?.AgeUnit)}" : "";
                this.LabelPatinetGender.Content = p is null || p.Gender == GenderEnum.U ? "" : Utils.GenderLabelFrom((GenderEnum)p?.Gender); // Unknown, Male, Female
                double height = Math.Max(0.0, (double)p?.Height); // cm, -1.0 : Unknown
                double weight = Math.Max(0.0, (double)p?.Weight); // kg, -1.0 : Unknown
                // Each value is shown only when it is positive, and the slash appears only when
                // both strings are present. For example, height 170 with weight -1 prints just the
                // height string.
                var sheight = (p is not null && p.Height <= 0.0) ? "" :
                    Utils.GetHeightString(String.Empty, height, (HeightEnum)Properties.Settings.Default.generalHeightUnit);
                var sweight = (p is not null && p.Weight <= 0.0) ? "" :
                    Utils.GetWeightString(String.Empty, weight, (WeightEnum)Properties.Settings.Default.generalWeightUnit);
                var slash = (!String.IsNullOrEmpty(sheight) && !String.IsNullOrEmpty(sweight)) ? "/" : "";
                this.LabelPatinetHeightWeight.Content = sheight + slash + sweight;

                if (this.Options.MaskingPatient)
                {
                    this.LabelPatinetLastName.Text = Utils.GetMaskedString(p?.LastName, '*', true);
                    this.LabelPatinetFirstName.Text = Utils.GetMaskedString(p?.FirstName, '*', true);
                }
                else
                {
                    this.LabelPatinetLastName.Text = p?.LastName;
                    this.LabelPatinetFirstName.Text = p?.FirstName;
                }
                this._pacemakerDisplay = p.Pacemaker;
                string comment = p.Comment; // not used
            }

            // Diagnosis
            ECGDiagnosis diag = this.File.GetECGDiagnosis();
            HRVParameter param = this.File.GetHRVParameter();
            // Only periods above Q1Min can show the HRV grid, and only for human reports with the
            // HRVParameter option set. Every other case collapses the grid and shows the heart
            // rate from the diagnosis instead.
            if (_study.Period > RecordPeriodEnum.Q1Min /*Holter*/)
            {
                if (!IsVet && Options.HRVParameter)
                {
                    this.LabelParameter.Visibility = Visibility.Collapsed;
                    this.LabelMeanHRT.Content = $"{param?.HeartRate:F1}";
                    this.LabelSDNN.Content = $"{param?.SDNN:F1}";
                    this.LabelTP.Content = $"{param?.TP:F1}";
                    this.LabelVLF.Content = $"{param?.VLF:F1}";
                    this.LabelLF.Content = $"{param?.LF:F1}";
                    this.LabelHF.Content = $"{param?.HF:F1}";
                }
                else
                {
                    this.HRVGrid.Visibility = Visibility.Collapsed;
                    this.LabelParameter.Content = $"{Properties.Resources.HEARTRATE}: {diag?.HeartRate} bpm";
                }
            }
            else
            {
                this.HRVGrid.Visibility = Visibility.Collapsed;
                this.LabelParameter.Content = $"{Properties.Resources.HEARTRATE}: {diag?.HeartRate} bpm";
            }

            if (Options.Interpretation)
            {
                var newLine = System.Environment.NewLine;
                // Diagnosis names are appended one per line; the enum used to turn each code into
                // a label depends on whether this is a veterinary report.
                for (int i = 0; i < diag.Num; i++)
                {
                    if (i > 0)
                    {
                        this.LabelResult.Text += newLine;
                    }
                    string diag_ = IsVet ? Utils.DiagnosisLabelFrom((ArrhythmiaEnumVet)diag.NameCode[i]) : Utils.DiagnosisLabelFrom((ArrhythmiaEnum)diag.NameCode[i]);
                    if (Options.CapitalLetter)
                        this.LabelResult.Text += diag_.ToUpper();
                    else
                        this.LabelResult.Text += diag_;
                }

                // The patient level line is added only when the HRV values are in use and a
                // positive heart rate was measured.
                if (!IsVet && Options.HRVParameter && param.HeartRate > 0f)
                {
                    this.LabelResult.Text += Environment.NewLine;
                    this.LabelResult.Text += String.Format("{0}: {1} ({2}:9)", Properties.Resources.PATIENTLEVEL,
                        param.Level, Properties.Resources.NORMAL);

                    // The font shrinks by one point for every diagnosis beyond four; for example,
                    // 6 diagnoses give size 10, and 4 or fewer keep size 12.
                    this.LabelResult.FontSize = 12 - Math.Max(0, diag.Num - 4);
                }

                if (IsVet)
                {
                    // For veterinary reports the BEV result supplies the heart-rate range, the
                    // beat count, the additional study list, the severity text and the analysis
                    // lines.
                    BEVResult1ch bevResult = File.GetBEVResult1Ch();
                    LabelBEVParam.Text = $"Min/Max HR: {bevResult.minHR}/{bevResult.maxHR} bpm" + System.Environment.NewLine +
                        $"Total Beat: {bevResult.cntBeat} / VE: {diag.VECount}";

                    LabelSeverity.Text = Properties.Resources.ADDSTUDY + ": " +
                        string.Join(",", bevResult.DiagAdditionalStudy) + System.Environment.NewLine;
                    LabelSeverity.Text += $"[{bevResult.SeverityStatement}]" + System.Environment.NewLine;
                    LabelSeverity.Text += bevResult.SeverityComment;

                    LabelAnalysis.Text = String.Join(newLine, bevResult.DiagAnalysis) ?? "";
                }
                else
                {
                    this.LabelSeverity.Visibility = Visibility.Collapsed;
                    this.LabelAnalysis.Visibility = Visibility.Collapsed;
                    this.LabelBEVParam.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                this.LabelResult.Visibility = Visibility.Collapsed;
                this.LabelSeverity.Visibility = Visibility.Collapsed;
                this.LabelAnalysis.Visibility = Visibility.Collapsed;
                this.LabelBEVParam.Visibility = Visibility.Collapsed;
            }

            if (TotalPages > 1)
            {
                // CurrentPage is zero-based, so page 0 of 3 prints as "(1/3)"; a single page shows
                // no number.
                this.PageNum.Content = String.Format("({0}/{1})", CurrentPage + 1, TotalPages);
            }

            // Bottom area
            Filter filter = File.GetFilter();
            var lpf = Utils.GetFilterString(filter.Lpf);
            var ac = Utils.GetFilterString(filter.Ac);
            this.LabelFilter.Content = $"Base:{Utils.GetFilterValue(filter.Base)} Hz LPF:{lpf} AC:{ac} EMG: ";

            bool muscle = filter.Muscle;
            this.LabelFilter.Content += muscle ? "On" : "Off";

            // The speed and gain label follows the same choice RenderWaves makes, so the printed
            // caption matches the drawn strips.
            if (_study.Period > RecordPeriodEnum.Q1Min)
            {
                LabelSpeedGain.Content = $"{Utils.LabelFrom(SignalGainEnum.Gain_10)}, {Utils.LabelFrom(PaperSpeedEnum.Speed_25mm)}";
            }
            else
            {
                LabelSpeedGain.Content = $"{Utils.LabelFrom(Options.Gain)}, {Utils.LabelFrom(PaperSpeedEnum.Speed_50mm)}";
            }

            var device = File.GetDeviceInfo();
            LabelModelCompany.Content = $"{device.Model}, {device.Company}";

        }

        private void RenderWaves(int pageNum)
        {
            // The period's integer value indexes the three tables, so it must stay within their
            // seven entries.
            var waveCount = _waveCount[(int)_study.Period];
            var waveHeight = _waveHeight[(int)_study.Period];
            var waveOffsetY = _waveOffsetY[(int)_study.Period];
            var duration = (_study.Period > RecordPeriodEnum.Q1Min ? 20 : 10);

            var selectedLead = Options.Lead;

            var gain = Options.Gain;
            var speed = PaperSpeedEnum.Speed_50mm;
            if (_study.Period > RecordPeriodEnum.Q1Min)
            {
                speed = PaperSpeedEnum.Speed_25mm;
                gain = SignalGainEnum.Gain_10;
            }

            // The raw wave data supplies the sampling rates, and the filtered samples for the
            // selected lead supply the trace.
            var wave = this.File.GetWaveData();
            var srcWave = File.GetFilteredWaveData(selectedLead);

            BEVResult1ch bevResult = null;
            if (IsVet)
            {
                bevResult = File.GetBEVResult1Ch();
            }

            // Each strip has a global index of iWave + pageNum * 30, so every page advances by 30
            // strips whatever the per-page count is. For example, with 6 strips per page, page 1
            // draws strips 30 to 35.
            for (int iWave = 0; iWave < waveCount; iWave++)
            {
                WaveControl control = new WaveControl(this._unitGrid, selectedLead > 5 ? 2.0 : 1.0)
                {
                    Label = this.IsVet ? Utils.VetLeadLabel(selectedLead) : Utils.LeadLabel(selectedLead),
                    TimeStamp = GetTimeStamp(iWave + pageNum * 30),
                    LabelBrush = Brushes.Black,
                    Guide = GuideSettings.Single,
                    GuideBrush = Brushes.Black,
                    ZeroPoint = new Point(2, waveHeight * iWave + waveOffsetY + 8),
                    Speed = speed,
                    Gain = gain,
                    WaveBrush = Brushes.Black,
                    Margin = new Thickness(1, 0, 0, 0),
                    StartLine = true,
                    StartLineBrush = Brushes.Transparent,
                };
                // An empty time stamp (every Holter strip that is not on a whole minute) drops the
                // guide and the lead label from that strip.
                if (control.TimeStamp.Length == 0)
                {
                    control.Guide = GuideSettings.None;
                    control.Label = "";
                }

                var data = GetWaveData(srcWave, wave.Sampling, duration, iWave + pageNum * 30);
                control.DrawData(data);

                // The Q-onset and Q-offset overlay is drawn only in veterinary debug mode, and
                // only when both arrays exist.
                if (this.IsVet && Debug)
                {
                    if (bevResult?.Qon != null && bevResult?.Qoff != null)
                    {
                        DrawBEVDiag(control, iWave, pageNum, duration, wave, bevResult);
                    }
                }

                if (_pacemakerDisplay)
                {
                    // Pacemaker marks are fetched with the same duration and global strip index as
                    // the trace, so they line up with it.
                    var paceMakerData = this.File.GetPaceMakers(wave.PaceMakerSampling, duration, iWave + pageNum * 30);
                    control.DrawPaceMaker(paceMakerData);
                }

                // Guide lines are made after the trace and the marks have been drawn.
                control.MakeGuideLine();

                Waves.Children.Add(control);
            }
        }

        /// <summary>
        /// Marks the Q-onset and Q-offset pairs that fall in one strip. The method finds the array
        /// positions whose sample values lie in the strip, takes the full span of positions from
        /// both arrays, and clamps the first onset and the last offset to the strip edges. Example:
        /// Qon [100,900,1700], Qoff [300,1100,1900], strip 1000 to 2000. The matching positions are
        /// 2 for onset and 1 and 2 for offset, so the span is 1 to 2, Qon1 becomes [1000,1700] and
        /// Qoff1 stays [1100,1900]; zero values never count as matches.
        /// </summary>
        private void DrawBEVDiag(WaveControl control, int iWave, int pageNum,
            int duration, WaveData waveData, BEVResult1ch bevResult)
        {
            // QOn, Qoff position data 표시.
            int start = (iWave + pageNum * 30) * duration * waveData.Sampling;
            // The end is exclusive; a strip covers duration seconds times the sampling rate in
            // samples.
            int end = start + duration * waveData.Sampling;
            var Qon = bevResult.Qon.Select((v, i) => new { v, i }).
                Where(x => x.v >= start && x.v < end && x.v != 0).ToArray();
            var Qoff = bevResult.Qoff.Select((v, i) => new { v, i }).
                Where(x => x.v >= start && x.v < end && x.v != 0).ToArray();
            // offset을 index로 바꿈.
            var offsetQon = Qon.Select(x => x.i).ToArray();
            var offsetQoff = Qoff.Select(x => x.i).ToArray();
            // A strip without a Q offset has no pair to mark; a pair that began earlier still has one.
            if (offsetQoff.Length == 0)
                return;

            // The pair arrays span from the lowest to the highest matched position, so a pair
            // whose onset lies in an earlier strip is still included through its offset position.
            var offsetAll = offsetQon.Union(offsetQoff).ToArray();
            var min = offsetAll.Min();
            var max = offsetAll.Max();
            var Qon1 = bevResult.Qon.Skip(min).Take(max - min + 1).ToArray();
            var Qoff1 = bevResult.Qoff.Skip(min).Take(max - min + 1).ToArray();
            // The ST amplitudes are sliced from the first matched offset position across the span
            // of offset positions only.
            var amp = bevResult.ampSTj.Skip(offsetQoff[0]).
                Take(offsetQoff.Max() - offsetQoff.Min() + 1).ToArray();

            if (Qon1[0] < start)
                Qon1[0] = start;

            if (Qoff1[Qoff1.Length - 1] > end)
                Qoff1[Qoff1.Length - 1] = end;

            control.DrawDiagFile(start, Qon1, Qoff1, amp);
        }

        /// <summary>
        /// Copies one strip of samples starting at pos * duration seconds. BlockCopy works in
        /// bytes, so the offsets and lengths are scaled by sizeof(Int32). Example: pos 31, duration
        /// 20 and sampling 250 start at sample 155000 and copy 5000 samples. If the source is too
        /// short, BlockCopy throws ArgumentException; it does not pad.
        /// </summary>
        private int[] GetWaveData(int[] srcWave, int samplingCount, double duration, int pos)
        {
            var data = new int[(int)(samplingCount * duration)];

            Buffer.BlockCopy(srcWave, (int)(pos * duration) * samplingCount * sizeof(Int32),
                 data, 0, (int)(duration * samplingCount) * sizeof(Int32));

            return data;
        }

        private String GetTimeStamp(int index)
        {
            // The first strip of the recording shows the clock time; every later strip shows an
            // offset from that time.
            if (index == 0)
            {
                return _study.RecordTime.ToString("HH:mm:ss");
            }
            if (_study.Period > RecordPeriodEnum.Q1Min)
            {
                // Every third Holter strip lands on a whole minute; for example, index 3 gives 60
                // seconds and "+1min", and index 4 gives an empty stamp.
                var seconds = index * 20;
                if (seconds % 60 == 0)
                {
                    return $"+{seconds / 60}min";
                }
                else
                {
                    return "";
                }
            }
            else
            {
                // Short recordings use 10-second strips, so index 5 gives "+50sec".
                return $"+{index * 10}sec";
            }
        }
    }
}
