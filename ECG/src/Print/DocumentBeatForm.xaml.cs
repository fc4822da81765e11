/*
 * Renders one printed page of a 12-lead resting ECG: a header with patient or pet details and
 * global measurements, a 12-lead table of per-lead measurements, one representative beat per lead
 * drawn on a grid, and an optional figure (QRS axis vector, diagnosis guide image or ST map). The
 * caller sets File, Options and IsVet and then calls RenderPage once. RenderPage fills the text,
 * then lays out the beat waves, then shows the chosen figure, then clips the control to the
 * landscape paper size. The grid rectangles are bound through DataContext and PropertyChanged, and
 * they also size every WaveControl this class creates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

using Database;
using CommonLibs;
using ECG.FileFormat;
using ECG.Properties;

namespace ECG.Print
{
    public partial class DocumentBeatForm : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Source of every value on the page. It is read directly in the render methods, so it must
        /// be set before RenderPage.
        /// </summary>
        public RestingFile File { get; set; }
        /// <summary>
        /// Supplies paper size, gain, beat-form choice, parameter visibility and patient masking.
        /// It must be set before RenderPage.
        /// </summary>
        public PrintOptions Options { get; set; }
        /// <summary>
        /// Switches to the pet header, the single-V measurement column and the 16-slot wave layout.
        /// </summary>
        public bool IsVet { get; set; }

        /// <summary>
        /// Square cell of the background grid. It is also handed to each WaveControl as its drawing
        /// unit, so wave coordinates below are counted in these cells.
        /// </summary>
        private Rect _unitGrid;
        private Rect _horiGrid;
        private Rect _vertGrid;

        /// <summary>
        /// One array per measurement row. Each holds twelve labels in the order I, II, III, aVR,
        /// aVL, aVF, V1–V6, so an index is also the channel number used by the morphology arrays
        /// and by File.Wave.
        /// </summary>
        private Label[] _labelPR, _labelPA, _labelPD,
                        _labelQA, _labelQD, _labelRA, _labelRD, _labelSA, _labelSD, _labelQRSD, _labelQRSA,
                        _labelTA, _labelSTA, _labelQTc, _labelST60A, _labelST80A;

        public DocumentBeatForm()
        {
            // Setting the DataContext to this control lets the XAML bind to UnitGrid, HoriGrid and
            // VertGrid.
            DataContext = this;
            InitializeComponent();
            // Runs after InitializeComponent because it reads the named XAML labels, which are
            // null before then.
            InitializeMeasurementLabels();

            var unitPitch = Utils.GetPitch(96, 5);               // 96 dpi
            // HoriGrid is five cells wide and one tall, and VertGrid is one wide and five tall.
            // These are the major-line tiles that go with the square UnitGrid cell.
            UnitGrid = new Rect(0, 0, unitPitch, unitPitch);
            HoriGrid = new Rect(0, 0, unitPitch * 5, unitPitch);
            VertGrid = new Rect(0, 0, unitPitch, unitPitch * 5);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so bound brushes redraw when a grid rectangle is replaced.
        /// </summary>
        private void OnPropertyChanged(string v)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(v));
        }

        /// <summary>
        /// Replacing the rectangle notifies bindings. Changing it after waves are drawn does not
        /// move existing WaveControls, which keep the rectangle they were built with.
        /// </summary>
        public Rect UnitGrid
        {
            get { return _unitGrid; }
            set { _unitGrid = value; OnPropertyChanged(nameof(UnitGrid)); }
        }
        public Rect HoriGrid
        {
            get { return _horiGrid; }
            set { _horiGrid = value; OnPropertyChanged(nameof(HoriGrid)); }
        }
        public Rect VertGrid
        {
            get { return _vertGrid; }
            set { _vertGrid = value; OnPropertyChanged(nameof(VertGrid)); }
        }

        public void RenderPage()
        {
            // --- Grid
            Wave1Grid.Margin = new Thickness(_unitGrid.Width * (Options.PaperSize == 0 ? 2 : 1), 0, 0, 0);
            // Picks a resource brush by key. The `as` cast leaves the background null if the key
            // is missing or is not a Brush.
            PageNum.Background = Resources[Options.PaperSize == 0 ? "horiGrid5" : "horiGrid4"] as Brush;

            // The text is filled before the waves. Order does not matter between them, but all of
            // it needs File and Options.
            RenderParameterAndDiagnosis();

            if (IsVet)
                RenderWavesVet();
            else
                RenderWaves();

            // BeatForm.None, and any value not listed here, shows no figure. The wave layout in
            // RenderWaves also depends on this choice.
            switch (Options.BeatForm)
            {
                case BeatForm.Vector: RenderBeatFormVector(); break;
                case BeatForm.Guide: RenderBeatFormGuide(); break;
                case BeatForm.ST_Map: RenderBeatFormSTMap(); break;
            }

            var size = Utils.GetPaperSizeLandscape(Options.PaperSize);
            // Clips anything drawn past the landscape page edge so it does not spill outside the
            // printed area.
            Clip = new RectangleGeometry(new Rect(0, 0, size.Width, size.Height));  // Clipping
        }

        private void RenderParameterAndDiagnosis()
        {
            // Must run before the measurement rows are filled. It only hides the V2–V6 labels, and
            // SetLabelContent still writes into them.
            HideUnusedLabelInVet();

            var study = File.GetStudyInfo();
            // The returned value is not used here.
            File.GetHospitalInfo();
            LabelDateTime.Content = study.RecordTime.ToString(Utils.GetDateTimeFormat((DateFormatEnum)Properties.Settings.Default.generalDateFormat));

            if (IsVet)
            {
                pnlPetInfo.Visibility = Visibility.Visible;
                var petInfo = File.GetPetInfo();
                lbPetID.Text = petInfo?.PetId;
                // With masking on for a pet, only the client name is masked and the pet name
                // prints unchanged.
                if (Options.MaskingPatient)
                {
                    lbPetName.Text = petInfo.Name;
                    lbClient.Text = Utils.GetMaskedString(petInfo.Client, '*', true);
                    lbClient.TextTrimming = TextTrimming.None;
                }
                else
                {
                    lbPetName.Text = petInfo.Name;
                    lbClient.Text = petInfo.Client;
                }
                // A lifted comparison: a null petInfo or a negative age makes the condition false,
                // so the label is blank.
                lbPetAge.Content = petInfo?.Age >= 0 ? $"{petInfo?.Age} {PrintService.AgeUnitString(petInfo?.AgeUnit ?? AgeEnum.Age)}" : "";
                lbSex.Content = petInfo?.Gender != GenderEnum.Unknown ? Utils.GenderLabelFrom(petInfo?.Gender ?? GenderEnum.FeMale) : "";
                lbSpecies.Content = $"{petInfo?.Species}";
                lbBreeds.Content = "";
            }
            else
            {
                pnlPatietInfo.Visibility = Visibility.Visible;
                var patInfo = File.GetPatientInfo();
                LabelPatinetID.Text = patInfo?.PatientId;
                LabelPatinetAge.Content = patInfo?.Age >= 0 ? $"{patInfo?.Age} {PrintService.AgeUnitString(patInfo?.AgeUnit ?? AgeEnum.Age)}" : "";
                LabelPatinetGender.Content = patInfo?.Gender != GenderEnum.Unknown ? Utils.GenderLabelFrom(patInfo?.Gender ?? GenderEnum.FeMale) : "";

                // Negative or missing height and weight are clamped to 0 before formatting.
                var height = Math.Max(0, patInfo?.Height ?? 0);
                var weight = Math.Max(0, patInfo?.Weight ?? 0);
                var heightText = patInfo?.Height <= 0 ? "" : Utils.GetHeightString(string.Empty, height, (HeightEnum)Settings.Default.generalHeightUnit);
                var weightText = patInfo?.Weight <= 0 ? "" : Utils.GetWeightString(string.Empty, weight, (WeightEnum)Settings.Default.generalWeightUnit);
                // The slash appears only when both parts are present. For example, height 170 and
                // weight 65 print as "height/weight", but weight 0 prints the height alone.
                var blank = !string.IsNullOrEmpty(heightText) && !string.IsNullOrEmpty(weightText) ? "/" : "";
                LabelPatinetHeightWeight.Content = string.Concat(heightText, blank, weightText);

                if (Options.MaskingPatient)
                {
                    LabelPatinetLastName.Text = Utils.GetMaskedString(patInfo?.LastName, '*', true);
                    LabelPatinetFirstName.Text = Utils.GetMaskedString(patInfo?.FirstName, '*', true);
                }
                else
                {
                    LabelPatinetLastName.Text = patInfo?.LastName;
                    LabelPatinetFirstName.Text = patInfo?.FirstName;
                }
            }

            var rhythm = File.GetRhythmParameter();
            var m = File.GetMorphologyParameter();

            // --- Parameter Labels
            if (Options.RhythmParameter)
            {
                LabelHR.Content = $"{Properties.Resources.HEARTRATE}: {rhythm.HeartRate} bpm";

                // The RR interval is derived from the heart rate, truncated to an int, not read
                // from the file.
                var rr = Utils.CalcRR((int)rhythm.HeartRate);
                LabelPRRR.Content = $"PR/RR int: {rhythm.R_PRint}/{rr} ms";
                LabelQRS.Content = $"QRS Dur: {rhythm.R_QRSdur} ms";
                LabelQTQTC.Content = $"QT/QTc: {rhythm.R_QTint}/{rhythm.R_QTCint} ms ";
                LabelPRT.Content = $"P-R-T axes: {rhythm.R_Paxis}-{rhythm.R_QRSaxis}-{rhythm.R_Taxis}";

                // Index 6 is V1 and index 10 is V5 in the lead order. The absolute value drops the
                // S-wave sign, and dividing by 1000 gives the value printed. For example,
                // M_Samp[6] = -1250 and M_Ramp[10] = 2100 print 1.25/2.10/3.35 mV.
                var sV1 = Math.Abs(m.M_Samp[6]) / 1000.0;
                var rV5 = Math.Abs(m.M_Ramp[10]) / 1000.0;
                LabelSV1RV5.Content = $"SV1/RV5/R+S: {sV1:F2}/{rV5:F2}/{sV1 + rV5:F2} mV";
            }
            else
            {
                // Hidden rather than Collapsed, so the header keeps its layout space.
                LabelHR.Visibility = Visibility.Hidden;
                LabelPRRR.Visibility = Visibility.Hidden;
                LabelQRS.Visibility = Visibility.Hidden;
                LabelQTQTC.Visibility = Visibility.Hidden;
                LabelPRT.Visibility = Visibility.Hidden;
                LabelSV1RV5.Visibility = Visibility.Hidden;
            }

            // Every measurement row is filled the same way from the matching twelve-element
            // morphology array.
            SetLabelContent(_labelPR, m.M_PRint);
            SetLabelContent(_labelPA, m.M_Pamp);
            SetLabelContent(_labelPD, m.M_Pdur);
            SetLabelContent(_labelQA, m.M_Qamp);
            SetLabelContent(_labelQD, m.M_Qdur);
            SetLabelContent(_labelRA, m.M_Ramp);
            SetLabelContent(_labelRD, m.M_Rdur);
            SetLabelContent(_labelSA, m.M_Samp);
            SetLabelContent(_labelSD, m.M_Sdur);
            SetLabelContent(_labelQRSD, m.M_QRSdur);
            SetLabelContent(_labelQRSA, m.M_QRSamp);
            SetLabelContent(_labelTA, m.M_Tamp);
            SetLabelContent(_labelSTA, m.M_STamp);
            SetLabelContent(_labelQTc, m.M_QTCint);
            SetLabelContent(_labelST60A, m.M_ST60amp);
            SetLabelContent(_labelST80A, m.M_ST80amp);

            var filter = File.GetFilter();
            var lpfFilter = Utils.GetFilterString(filter.Lpf);
            var acFilter = Utils.GetFilterString(filter.Ac);
            LabelFilter.Content = $"Base:{Utils.GetFilterValue(filter.Base)} Hz LPF:{lpfFilter} AC:{acFilter} EMG: ";
            // EMG is shown as On or Off from the muscle filter flag.
            LabelFilter.Content += filter.Muscle ? "On" : "Off";

            // The speed text is fixed at 50 mm/sec, matching the Speed set on every WaveControl
            // below.
            LabelSpeedGain.Content = $"{Utils.LabelFrom(Options.Gain)}, 50 mm/sec.";
            var diviceInfo = File.GetDeviceInfo();
            LabelModelCompany.Content = $"{diviceInfo.Model}, {diviceInfo.Company}";
        }

        private void InitializeMeasurementLabels()
        {
            // Each array is listed in lead order so that its index matches the channel index in
            // the morphology data.
            _labelPR = new Label[] { PRI, PRII, PRIII, PRaVR, PRaVL, PRaVF, PRV1, PRV2, PRV3, PRV4, PRV5, PRV6 };
            _labelPA = new Label[] { PAI, PAII, PAIII, PAaVR, PAaVL, PAaVF, PAV1, PAV2, PAV3, PAV4, PAV5, PAV6 };
            _labelPD = new Label[] { PDI, PDII, PDIII, PDaVR, PDaVL, PDaVF, PDV1, PDV2, PDV3, PDV4, PDV5, PDV6 };
            _labelQA = new Label[] { QAI, QAII, QAIII, QAaVR, QAaVL, QAaVF, QAV1, QAV2, QAV3, QAV4, QAV5, QAV6 };
            _labelQD = new Label[] { QDI, QDII, QDIII, QDaVR, QDaVL, QDaVF, QDV1, QDV2, QDV3, QDV4, QDV5, QDV6 };
            _labelRA = new Label[] { RAI, RAII, RAIII, RAaVR, RAaVL, RAaVF, RAV1, RAV2, RAV3, RAV4, RAV5, RAV6 };
            _labelRD = new Label[] { RDI, RDII, RDIII, RDaVR, RDaVL, RDaVF, RDV1, RDV2, RDV3, RDV4, RDV5, RDV6 };
            _labelSA = new Label[] { SAI, SAII, SAIII, SAaVR, SAaVL, SAaVF, SAV1, SAV2, SAV3, SAV4, SAV5, SAV6 };
            _labelSD = new Label[] { SDI, SDII, SDIII, SDaVR, SDaVL, SDaVF, SDV1, SDV2, SDV3, SDV4, SDV5, SDV6 };
            _labelQRSD = new Label[] { QRSDI, QRSDII, QRSDIII, QRSDaVR, QRSDaVL, QRSDaVF, QRSDV1, QRSDV2, QRSDV3, QRSDV4, QRSDV5, QRSDV6 };
            _labelQRSA = new Label[] { QRSAI, QRSAII, QRSAIII, QRSAaVR, QRSAaVL, QRSAaVF, QRSAV1, QRSAV2, QRSAV3, QRSAV4, QRSAV5, QRSAV6 };
            _labelTA = new Label[] { TAI, TAII, TAIII, TAaVR, TAaVL, TAaVF, TAV1, TAV2, TAV3, TAV4, TAV5, TAV6 };
            _labelSTA = new Label[] { STAI, STAII, STAIII, STAaVR, STAaVL, STAaVF, STAV1, STAV2, STAV3, STAV4, STAV5, STAV6 };
            _labelQTc = new Label[] { QTcI, QTcII, QTcIII, QTcaVR, QTcaVL, QTcaVF, QTcV1, QTcV2, QTcV3, QTcV4, QTcV5, QTcV6 };
            _labelST60A = new Label[] { ST60AI, ST60AII, ST60AIII, ST60AaVR, ST60AaVL, ST60AaVF, ST60AV1, ST60AV2, ST60AV3, ST60AV4, ST60AV5, ST60AV6 };
            _labelST80A = new Label[] { ST80AI, ST80AII, ST80AIII, ST80AaVR, ST80AaVL, ST80AaVF, ST80AV1, ST80AV2, ST80AV3, ST80AV4, ST80AV5, ST80AV6 };
        }

        private void HideUnusedLabelInVet()
        {
            if (IsVet)
            {
                // A pet page shows one V column, so the V1 heading becomes "V" and the V2–V6
                // headings and values are hidden. Nothing is changed for human pages.
                lbV1.Content = "V";
                foreach (var label in new Label[]
                {
                    lbV2,lbV3,lbV4,lbV5,lbV6,
                    PRV2,PRV3,PRV4,PRV5,PRV6,
                    PAV2,PAV3,PAV4,PAV5,PAV6,
                    PDV2,PDV3,PDV4,PDV5,PDV6,
                    QAV2,QAV3,QAV4,QAV5,QAV6,
                    QDV2,QDV3,QDV4,QDV5,QDV6,
                    RAV2,RAV3,RAV4,RAV5,RAV6,
                    RDV2,RDV3,RDV4,RDV5,RDV6,
                    SAV2,SAV3,SAV4,SAV5,SAV6,
                    SDV2,SDV3,SDV4,SDV5,SDV6,
                    QRSDV2,QRSDV3,QRSDV4,QRSDV5,QRSDV6,
                    QRSAV2,QRSAV3,QRSAV4,QRSAV5,QRSAV6,
                    TAV2,TAV3,TAV4,TAV5,TAV6,
                    STAV2,STAV3,STAV4,STAV5,STAV6,
                    QTcV2,QTcV3,QTcV4,QTcV5,QTcV6,
                    ST60AV2,ST60AV3,ST60AV4,ST60AV5,ST60AV6,
                    ST80AV2,ST80AV3,ST80AV4,ST80AV5,ST80AV6,
                })
                {
                    label.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Writes value[i] into label[i] for each of the twelve labels. The value array must have
        /// at least as many entries as the label array, or indexing throws.
        /// </summary>
        private void SetLabelContent(Label[] label, Int16[] value)
        {
            for (int i = 0; i < label.Length; i++)
            {
                label[i].Content = value[i].ToString();
            }
        }

        private void RenderWaves()
        {
            // --- Clear beat data wave.
            var gridArray = new Grid[] { Wave1Grid, Wave2Grid, Wave3Grid, Wave4Grid };
            foreach (var grid in gridArray)
            {
                grid.Children.Clear();
            }

            // --- Control Wave
            for (int i = 0; i < 12; i++)
            {
                // --- Group of 3 waves (4 groups)
                // --- Group of 6 waves (2 groups)
                var beat = GetRepresentativeBeat(i);
                var wavePos = GetPQRSTPosition(i);
                // Leads I, II, III, V1, V2 and V3 start three cells in; aVR, aVL, aVF and V4–V6
                // start two cells in.
                var x = i % 6 > 2 ? 2 : 3;
                var guideBrush = Brushes.Black;
                // Under AGC only leads II and V2 keep a visible major guide. NewWaveControl forces
                // a black minor guide for the other column regardless, so the transparent brush
                // affects only I, III, V1 and V3.
                if (Options.Gain == SignalGainEnum.AGC)
                {
                    if (i != 1 && i != 7) 
                        guideBrush = Brushes.Transparent;
                }

                if (Options.BeatForm == BeatForm.None)
                {
                    // With no figure there are four columns of three leads, three per grid, at y =
                    // 5, 13 and 21 cells.
                    var y = (i % 3 + 1) * 8 - 3;
                    gridArray[i / 3].Children.Add(NewWaveControl(i, beat, wavePos, x, y, guideBrush));
                }
                else
                {
                    // With a figure there are two columns of six leads spaced four cells apart.
                    // For example, i=2 gives y=11 in grid 0 and i=8 gives y=23 in grid 0, while
                    // i=3..5 and i=9..11 go to grid 1. This leaves Wave3Grid and Wave4Grid empty
                    // for the figure.
                    var y = (i % 3 + (i / 6 > 0 ? 3 : 0) + 1) * 4 - 1;
                    gridArray[i / 3 % 2].Children.Add(NewWaveControl(i, beat, wavePos, x, y, guideBrush));
                }
            }
        }

        private void RenderWavesVet()
        {
            // --- Clear beat data wave.
            var gridArray = new Grid[] { Wave1Grid, Wave2Grid, Wave3Grid, Wave4Grid };
            foreach (var grid in gridArray)
            {
                grid.Children.Clear();
            }

            // Sixteen slots, four per grid (i / 4), each with a channel number and a y position
            // six cells apart. A -1 slot is left empty, and channel 7 fills the remaining slots
            // with guide-only placeholders.
            var leadOrder = new[] { -1, 0, 1, 2, -1, 7, 7, 7, 6, 3, 4, 5, 7, 7, 7, 7 };
            var yPos = new int[] { 4, 10, 16, 22, 4, 10, 16, 22, 4, 10, 16, 22, 4, 10, 16, 22 };

            // --- Control Wave
            for (int i = 0; i < 16; i++)    // total 16 slot
            {
                var ch = leadOrder[i];
                if (ch < 0)
                    continue;

                var beat = GetRepresentativeBeat(ch);
                var wavePos = GetPQRSTPosition(ch);
                // Channels above 6 get the minor guide; the others get the major guide.
                var guide = ch > 6 ? GuideSettings.Minor : GuideSettings.Major;

                if (Options.BeatForm == BeatForm.None)
                {
                    // With no figure, placeholders are drawn with a transparent wave and label
                    // brush, so only their guide line shows.
                    var waveBrush = ch > 6 ? Brushes.Transparent : Brushes.Black;
                    gridArray[i / 4].Children.Add(NewWaveControlVet(ch, beat, wavePos, 2, yPos[i], guide, true, waveBrush));
                }
                else
                {
                    // With a figure, placeholders keep a black label but no data or PQRST marks
                    // are drawn.
                    var renderData = ch <= 6 ? true : false;
                    gridArray[i / 4].Children.Add(NewWaveControlVet(ch, beat, wavePos, 2, yPos[i], guide, renderData, Brushes.Black));
                }
            }
        }

        /// <summary>
        /// Copies the beat window of one channel out of File.Wave. Channels are stored back to
        /// back, 5000 samples each. For example, channel 2 with start 1200 and end 1800 begins at
        /// sample 11200 (byte 44800) and copies 600 samples (2400 bytes).
        /// </summary>
        private int[] GetRepresentativeBeat(int chNo)
        {
            var m = File.GetMorphologyParameter();

            var offset = chNo * 5000 + m.M_Start[chNo];
            // If M_End is less than M_Start, the length is negative and the array allocation
            // throws.
            var length = m.M_End[chNo] - m.M_Start[chNo];

            var data = new int[length];
            // Buffer.BlockCopy counts in bytes, hence the factor 4 for each 4-byte sample.
            Buffer.BlockCopy(File.Wave, offset * 4, data, 0, length * 4);
            return data;
        }

        /// <summary>
        /// Returns five marks in the fixed order P onset, P offset, QRS onset, QRS offset, T
        /// offset, as DrawPQRST receives them.
        /// </summary>
        private int[] GetPQRSTPosition(int chNo)
        {
            var m = File.GetMorphologyParameter();
            return new int[] { m.M_Pon[chNo], m.M_Poff[chNo], m.M_QRSon[chNo], m.M_QRSoff[chNo], m.M_Toff[chNo] };
        }

        private WaveControl NewWaveControl(int ch, int[] beat, int[] pqrst, double x, double y, Brush guideBrush)
        {
            // Channels above 5 (V1–V6) are built with subUnit 2; limb leads use 1.
            var waveControl = new WaveControl(_unitGrid, subUnit: ch > 5 ? 2 : 1)
            {
                Label = IsVet ? Utils.VetLeadLabel(ch) : Utils.LeadLabel(ch),
                LabelBrush = Brushes.Black,
                Guide = ch % 6 > 2 ? GuideSettings.Minor : GuideSettings.Major,
                GuideBrush = ch % 6 > 2 ? Brushes.Black : guideBrush,
                ZeroPoint = new Point(x, y),
                LabelPoint = new Point(x, y - 0.8),
                Speed = PaperSpeedEnum.mmSec50,
                Gain = Options.Gain,
                WaveBrush = Brushes.Black,
                StartLine = true,
                StartLineBrush = Brushes.Transparent
            };

            // The guide is built first, then the beat waveform, then the PQRST marks over it.
            waveControl.MakeGuideLine();
            waveControl.DrawData(beat);
            waveControl.DrawPQRST(pqrst, 0);
            return waveControl;
        }

        private WaveControl NewWaveControlVet(int ch, int[] beat, int[] pqrst, double x, double y, GuideSettings g, bool renderData, Brush waveBrush)
        {
            // Same as NewWaveControl, except the guide comes from the caller, the label uses the
            // wave brush, and the wave starts one cell further right with the label half a cell
            // right.
            var waveControl = new WaveControl(_unitGrid, subUnit: ch > 5 ? 2 : 1)
            {
                Label = IsVet ? Utils.VetLeadLabel(ch) : Utils.LeadLabel(ch),
                LabelBrush = waveBrush,
                Guide = g,
                GuideBrush = Brushes.Black,
                ZeroPoint = new Point(x + 1, y),
                LabelPoint = new Point(x + 0.5, y - 0.8),
                Speed = PaperSpeedEnum.mmSec50,
                Gain = Options.Gain,
                WaveBrush = waveBrush,
                StartLine = true,
                StartLineBrush = Brushes.Transparent
            };
            waveControl.MakeGuideLine();

            // When renderData is false, the control shows only its guide line and label.
            if (renderData)
            {
                waveControl.DrawData(beat);
                waveControl.DrawPQRST(pqrst, 0);
            }
            return waveControl;
        }

        /// <summary>
        /// Shows the figure area with the axis vector turned to the QRS axis from the rhythm
        /// parameters.
        /// </summary>
        private void RenderBeatFormVector()
        {
            Figure.Visibility = Visibility.Visible;
            Vector.Visibility = Visibility.Visible;

            var rhythm = File.GetRhythmParameter();
            Vector.Angle = rhythm.R_QRSaxis;
        }

        /// <summary>
        /// Shows the figure area with the guide image selected by the diagnosis image code.
        /// </summary>
        private void RenderBeatFormGuide()
        {
            Figure.Visibility = Visibility.Visible;
            Guide.Visibility = Visibility.Visible;

            var diag = File.GetDiagnosisName();
            Guide.DiagCode = diag.ImageCode;
        }

        /// <summary>
        /// Shows the ST map. Both the frontal and precordial views receive the same twelve-element
        /// array, chosen by the ST analysis setting.
        /// </summary>
        private void RenderBeatFormSTMap()
        {
            Figure.Visibility = Visibility.Visible;
            STMap.Visibility = Visibility.Visible;

            var m = File.GetMorphologyParameter();
            var rhythm = File.GetRhythmParameter();
            switch (Settings.Default.analysisSTAnalysis)
            {
                // Setting 0 chooses by heart rate: above 120 bpm it uses the ST-junction amplitude
                // and labels it STj, otherwise ST60. For example, HR 130 prints "(unit: mm, STj)".
                case 0:
                    STMapUnit.Content = $"({Properties.Resources.UNIT}: mm, {(rhythm.HeartRate > 120 ? "STj)" : "ST60A)")}";
                    FrontalST.STamp = rhythm.HeartRate > 120 ? m.M_STamp : m.M_ST60amp;
                    PrecordialST.STamp = rhythm.HeartRate > 120 ? m.M_STamp : m.M_ST60amp;
                    break;
                case 1:
                    STMapUnit.Content = $"({Properties.Resources.UNIT}: mm, ST60A)";
                    FrontalST.STamp = m.M_ST60amp;
                    PrecordialST.STamp = m.M_ST60amp;
                    break;
                case 2:
                    STMapUnit.Content = $"({Properties.Resources.UNIT}: mm, ST80A)";
                    FrontalST.STamp = m.M_ST80amp;
                    PrecordialST.STamp = m.M_ST80amp;
                    break;
                // Any other setting leaves the unit text and both maps unchanged.
                default:
                    break;
            }
        }
    }
}
