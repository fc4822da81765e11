/*
 * Lays out one printed page of a resting ECG report as a WPF user control. RenderPage first fills
 * the text fields from the RestingFile: patient or pet details, measured parameters, diagnosis
 * lines, comments, filters and device. It then draws the waveforms for the chosen record form into
 * the Wave0Grid–Wave4Grid panels. File, Options, TotalPages, CurrentPage and IsVet must be set
 * before RenderPage runs, because every step reads them and TotalPages decides both how many
 * seconds each strip shows and which panels are visible. The control is its own data context, so
 * only the three grid rectangles notify bindings when they change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ECG.FileFormat;

using Database;
using System;


namespace ECG.Print
{
    /// <summary>
    /// DocumentResting.xaml の相互作用ロジック
    /// </summary>

    public partial class DocumentResting : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Grid cell rectangles, assigned through their properties in the constructor. The unit
        /// cell's width is the length unit for every margin and for the ST map size in this class.
        /// </summary>
        private Rect _unitGrid;
        private Rect _horiGrid;
        private Rect _vertGrid;

        /// <summary>
        /// Starts true and is overwritten from the patient or pet record in
        /// RenderParameterAndDiagnosis. RenderPage runs that method before RenderWaves, so the wave
        /// methods see the recorded pacemaker flag only because of that call order.
        /// </summary>
        private bool _pacemakerDisplay = true;

        /// <summary>
        /// Read again on each Get call during rendering, so it must be assigned before RenderPage.
        /// </summary>
        public RestingFile File { get; set; }
        /// <summary>
        /// Supplies the form, paper size, gain, speed, rhythm leads and section switches that the
        /// rendering methods branch on.
        /// </summary>
        public PrintOptions Options { get; set; }

        /// <summary>
        /// CurrentPage is zero-based and only feeds the page label. TotalPages is handled for the
        /// values 1, 2 and 4 by GetDuration and the visibility methods; other values fall through
        /// their switches and ifs.
        /// </summary>
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }

        /// <summary>
        /// Switches to the pet panel, FormVet instead of Form, vet lead labels and the 7-row or
        /// 6-lead layouts.
        /// </summary>
        public bool IsVet { get; set; }

        public DocumentResting()
        {
            // Assigned before InitializeComponent so the bindings the markup creates find this
            // control as their source.
            DataContext = this;

            InitializeComponent();

            // One small grid cell's side comes from GetPitch. The horizontal rect is five cells
            // wide and one high, and the vertical rect the reverse: pitch p gives 5p by p and p by
            // 5p. Going through the setters raises PropertyChanged, so bindings that already exist
            // pick up the values.
            var pitch = CommonLibs.Utils.GetPitch(96, 5);
            UnitGrid = new Rect(0, 0, pitch, pitch);
            HoriGrid = new Rect(0, 0, pitch * 5, pitch);
            VertGrid = new Rect(0, 0, pitch, pitch * 5);
        }


        /// <summary>
        /// Only the three grid properties raise this event, so bindings to File, Options or the
        /// page fields do not refresh after those change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string v)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
        }


        /// <summary>
        /// Each setter notifies with the property name written as a string, so a rename must update
        /// the string too, or that binding stops refreshing.
        /// </summary>
        public Rect UnitGrid { get { return _unitGrid; } set { _unitGrid = value; OnPropertyChanged("UnitGrid"); } }
        public Rect HoriGrid { get { return _horiGrid; } set { _horiGrid = value; OnPropertyChanged("HoriGrid"); } }
        public Rect VertGrid { get { return _vertGrid; } set { _vertGrid = value; OnPropertyChanged("VertGrid"); } }

        /// <summary>
        /// Renders page pageNum in a fixed order: panel margins, text fields, waves, then clipping.
        /// Text is appended with += and wave rows are added as children, so a second call on the
        /// same control adds to what it already shows.
        /// </summary>
        public void RenderPage(int pageNum)
        {
            // Left margin of the rhythm panel and the first column panel: 3 unit cells when
            // PaperSize is 0, otherwise 1. In multi-page 3- and 6-channel layouts,
            // SetGridVisibility3Ch/6Ch set the margin of the visible panel again afterwards.
            Wave1Grid.Margin = new Thickness(_unitGrid.Width * (Options.PaperSize == 0 ? 3 : 1), 0, 0, 0);
            Wave0Grid.Margin = new Thickness(_unitGrid.Width * (Options.PaperSize == 0 ? 3 : 1), 0, 0, 0);

            // The page label's background brush is picked by the same paper-size test as the
            // margins.
            PageNum.Background = Resources[Options.PaperSize == 0 ? "horiGrid4" : "horiGrid3"] as Brush;

            RenderParameterAndDiagnosis();

            RenderWaves(pageNum);

            // Clips to the landscape paper rectangle, so anything laid out past the sheet edge is
            // not drawn.
            var size = CommonLibs.Utils.GetPaperSizeLandscape(Options.PaperSize);
            Clip = new RectangleGeometry(new Rect(0, 0, size.Width, size.Height));
        }

        /// <summary>
        /// Fills every label from the file and options. Besides the labels, it sets
        /// _pacemakerDisplay and the comment from the patient or pet record; this is the only state
        /// the wave methods later take from it.
        /// </summary>
        private void RenderParameterAndDiagnosis()
        {
            var study = File.GetStudyInfo();

            var hosp = File.GetHospitalInfo();
            // The record time is formatted with the date format index stored in the application
            // settings, cast to the date format enum.
            LabelDateTime.Content = study.RecordTime.ToString(CommonLibs.Utils.GetDateTimeFormat((CommonLibs.DateFormatEnum)Properties.Settings.Default.generalDateFormat));
            // The vet or human form is chosen here the same way RenderWaves chooses it. A form
            // that ReportTitleFrom does not list throws before any wave is drawn.
            LabelTitle.Content = ReportTitleFrom(IsVet ? Options.FormVet : Options.Form) + " " + Properties.Resources.REPORT;

            if (Options.MaskingHospital)
            {   //不特定多数が閲覧できるPDFでは迷惑防止条例が制定されている自治体もあるので、ソースレベルでマスクする
                LabelHospital.Text = Properties.Resources.HOSP + ": " + CommonLibs.Utils.GetMaskedString(hosp?.Hospital, '*');
                LabelDoctor.Text = Properties.Resources.CONFIRMBY + ": " + CommonLibs.Utils.GetMaskedString(hosp?.Doctor, '*');
            }
            else
            {
                // When hosp is null, ?. yields null, and string concatenation treats it as empty,
                // so only the caption and colon print.
                LabelHospital.Text = Properties.Resources.HOSP + ": " + hosp?.Hospital;
                LabelDoctor.Text = Properties.Resources.CONFIRMBY + ": " + hosp?.Doctor;
            }

            string comment;

            if (IsVet)
            {
                pnlPetInfo.Visibility = Visibility.Visible;

                var pet = File.GetPetInfo();
                lbPetID.Text = pet?.PetId;

                if (Options.MaskingPatient)
                {
                    lbPetName.Text = pet.Name;
                    // The client name goes through the masking helper. Trimming is turned off so
                    // the whole masked string shows instead of being cut with an ellipsis.
                    lbClient.Text = CommonLibs.Utils.GetMaskedString(pet.Client, '*');
                    lbClient.TextTrimming = TextTrimming.None;
                }
                else
                {
                    lbPetName.Text = pet.Name;
                    lbClient.Text = pet.Client;
                }

                // Age prints blank when negative. Otherwise it is the number, a space and the unit
                // text from PrintService.AgeUnitString; Age 3 prints "3" followed by that unit
                // text.
                lbPetAge.Content = pet?.Age < 0 ? "" : pet?.Age + " " + PrintService.AgeUnitString((CommonLibs.AgeEnum)pet?.AgeUnit);
                // Sex stays blank when there is no record or the gender is Undefined.
                lbSex.Content = pet == null || pet.Gender == CommonLibs.GenderEnum.Undefined ? "" : CommonLibs.Utils.GenderLabelFrom((CommonLibs.GenderEnum)pet?.Gender);
                lbSpecies.Content = string.Format("{0}", pet?.Species);
                // The breed label is always cleared.
                lbBreeds.Content = "";
                // The pet's pacemaker flag and comment feed the wave drawing and the comment block
                // further down.
                _pacemakerDisplay = pet.Pacemaker;
                comment = pet.Comment;
            }
            else
            {
                pnlPatietInfo.Visibility = Visibility.Visible;
                var pat = File.GetPatientInfo();

                LabelPatinetID.Text = pat?.PatientId;
                LabelPatinetAge.Content = pat?.Age < 0 ? "" : pat?.Age + " " + PrintService.AgeUnitString((CommonLibs.AgeEnum)pat?.AgeUnit);
                LabelPatinetGender.Content = pat == null || pat.Gender == CommonLibs.GenderEnum.Undefined ? "" : CommonLibs.Utils.GenderLabelFrom((CommonLibs.GenderEnum)pat?.Gender);

                // Height and weight are clamped at zero before formatting, so a negative stored
                // value is never passed to the unit helpers.
                double height = Math.Max((double)0, (double)pat?.Height);
                double weight = Math.Max((double)0, (double)pat?.Weight);

                // A non-positive height or weight gives an empty part, and the slash appears only
                // when both parts are present. Height 170 with weight 0 prints only the height;
                // 170 and 60 print both, joined by "/", in the configured units.
                var heightString = (pat != null && pat.Height <= 0.0) ? "" : CommonLibs.Utils.GetHeightString("", height, (CommonLibs.HeightEnum)Properties.Settings.Default.generalHeightUnit);
                var weightString = (pat != null && pat.Weight <= 0.0) ? "" : CommonLibs.Utils.GetWeightString("", weight, (CommonLibs.WeightEnum)Properties.Settings.Default.generalWeightUnit);
                var hwsep = !string.IsNullOrEmpty(heightString) && !string.IsNullOrEmpty(weightString) ? "/" : "";
                LabelPatinetHeightWeight.Content = heightString + hwsep + weightString;

                if (Options.MaskingPatient)
                {
                    LabelPatinetLastName.Text = CommonLibs.Utils.GetMaskedString(pat?.LastName, '*');
                    LabelPatinetFirstName.Text = CommonLibs.Utils.GetMaskedString(pat?.FirstName, '*');
                }
                else
                {
                    LabelPatinetLastName.Text = pat?.LastName;
                    LabelPatinetFirstName.Text = pat?.FirstName;
                }
                // As in the pet branch, these two values drive pacemaker drawing and the comment
                // block.
                _pacemakerDisplay = pat.Pacemaker;
                comment = pat.Comment;
            }


            // Both parameter blocks are read whether or not the rhythm labels are shown.
            var paramr = File.GetRhythmParameter();
            var paramm = File.GetMorphologyParameter();

            // params
            if (Options.RhythmParameter)
            {
                LabelHR.Content = string.Format("{0}: {1} bpm", Properties.Resources.HEARTRATE, paramr.HeartRate);
                // The RR interval in ms is derived from the heart rate by CalcRR and printed next
                // to the PR interval.
                int rr = CommonLibs.Utils.CalcRR((int)paramr.HeartRate);
                LabelPRRR.Content = string.Format("PR/RR int: {0}/{1} ms", paramr.R_PRint, rr);
                LabelQRS.Content = string.Format("QRS Dur: {0} ms", paramr.R_QRSdur);
                LabelQTQTC.Content = string.Format("QT/QTc: {0}/{1} ms ", paramr.R_QTint, paramr.R_QTCint);
                LabelPRT.Content = string.Format("P-R-T axes: {0}-{1}-{2}", paramr.R_Paxis, paramr.R_QRSaxis, paramr.R_Taxis);

                // Takes the entries at index 6 of the S amplitude array and index 10 of the R
                // amplitude array as absolute values and divides them by 1000 for the mV display.
                // Stored values -1500 and 2000 print 1.50/2.00/3.50 mV.
                double sV1 = Math.Abs(paramm.M_Samp[6]) / 1000.0;
                double rV5 = Math.Abs(paramm.M_Ramp[10]) / 1000.0;
                LabelSV1RV5.Content = string.Format("SV1/RV5/R+S: {0:F2}/{1:F2}/{2:F2} mV", sV1, rV5, sV1 + rV5);
            }
            else
            {
                // Hidden rather than Collapsed, so the labels keep their space in the layout.
                LabelHR.Visibility = Visibility.Hidden;
                LabelPRRR.Visibility = Visibility.Hidden;
                LabelQRS.Visibility = Visibility.Hidden;
                LabelQTQTC.Visibility = Visibility.Hidden;
                LabelPRT.Visibility = Visibility.Hidden;
                LabelSV1RV5.Visibility = Visibility.Hidden;
            }

            // diagnosis
            if (Options.Interpretation)
            {
                var diag = File.GetDiagnosisName();

                string sep = Environment.NewLine;
                var abnormals = new System.Collections.Generic.List<int>();
                // Codes strictly between 700 and 740 are held back for AddAbnormalityDiag, which
                // prints them grouped after the others. Every other code is appended on its own
                // line. For codes 100, 712, 200, the labels for 100 and 200 print first, then the
                // group line that contains 712.
                for (int i = 0; i < diag.Num; i++)
                {
                    if (diag.NameCode[i] > 700 && diag.NameCode[i] < 740)
                    {
                        abnormals.Add((int)diag.NameCode[i]);
                    }
                    else
                    {
                        // Adds the newline only when something is already there, so the first
                        // label does not start with a blank line.
                        if (LabelResult.Text.Length > 0)
                        {
                            LabelResult.Text += sep;
                        }
                        if ((Options.CapitalLetter))
                        {
                            LabelResult.Text += DiagnosisLabelFrom(diag.NameCode[i]).ToUpper();
                        }
                        else
                        {
                            LabelResult.Text += DiagnosisLabelFrom(diag.NameCode[i]);
                        }
                    }
                }

                // Called even when the list is empty, in which case it adds nothing.
                AddAbnormalityDiag(abnormals);
            }

            // comment
            if (Options.Comments && !string.IsNullOrEmpty(comment))
            {
                // The comment block appears only when comments are enabled and the record's
                // comment is non-empty.
                LabelCommentTitle.Content = string.Format("*** {0} ***", Properties.Resources.COMMENTS);
                LabelCommentTitle.Visibility = Visibility.Visible;
                LabelComment.Visibility = Visibility.Visible;
                // Ends with a newline so a demo notice appended below starts on its own line.
                LabelComment.Text += comment + "\n";
            }

            // demo
            var fileSetting = File.GetSetting();
            // Demo recordings add the DEMO resource string to the comment area and make that area
            // visible, even when comments are switched off.
            if (fileSetting.Demo)
            {
                LabelCommentTitle.Visibility = Visibility.Visible;
                LabelComment.Visibility = Visibility.Visible;
                LabelComment.Text += Resources["DEMO"] as string;
            }

            // page number
            if (TotalPages > 1)
            {
                // Shown only for multi-page output and counted from 1: CurrentPage 1 of 4 prints
                // "(2/4)".
                PageNum.Content = string.Format("({0}/{1})", CurrentPage + 1, TotalPages);
            }

            // filter
            var filter = File.GetFilter();
            // The low-pass and AC filters go through GetFilterString, the base filter through
            // GetFilterValue, and EMG prints On or Off from the muscle flag.
            string lpf = CommonLibs.Utils.GetFilterString(filter.Lpf);
            string ac = CommonLibs.Utils.GetFilterString(filter.Ac);
            LabelFilter.Content = string.Format("Base:{0} Hz LPF:{1} AC:{2} EMG: ", CommonLibs.Utils.GetFilterValue(filter.Base), lpf, ac);
            LabelFilter.Content += filter.Muscle ? "On" : "Off";

            // gain speed
            LabelSpeedGain.Content = string.Format("{0}, {1}", CommonLibs.Utils.LabelFrom(Options.Gain), CommonLibs.Utils.LabelFrom(Options.Speed));

            // device
            var device = File.GetDeviceInfo();
            // Model and company print on one line, separated by a comma.
            LabelModelCompany.Content = device.Model + ", " + device.Company;
        }


        /// <summary>
        /// Sorts the held-back codes into three bands using exclusive bounds: 711–719, 721–729 and
        /// 731–739. Each band prints its heading resource followed by its members' labels in
        /// brackets, in list order, with repeats kept. Empty bands are dropped and the rest go on
        /// separate lines. Codes 712, 715 and 733 print the 710 heading with two labels in
        /// brackets, then the 730 heading with one.
        /// </summary>
        private void AddAbnormalityDiag(System.Collections.Generic.List<int> abnormalCodes)
        {
            // Member count per band. A count above zero both adds the comma before the next label
            // and marks the band for output.
            var diagAbnormal = new int[3] { 0, 0, 0 };

            string[] groupStr = new string[] { Properties.Resources.R710 + "(", Properties.Resources.R720 + "(", Properties.Resources.R730 + "(" };
            int[] lIndex = new int[] { 710, 720, 730 };
            int[] uIndex = new int[] { 720, 730, 740 };

            for (int i = 0; i < 3; i++)
            {
                foreach (int code in abnormalCodes)
                {
                    if ((code > lIndex[i]) && (code < uIndex[i]))
                    {
                        if (diagAbnormal[i] > 0) groupStr[i] += ", ";
                        groupStr[i] += DiagnosisLabelFrom(code);
                        diagAbnormal[i]++;
                    }
                }
                // Only bands with members get a closing bracket. Empty bands keep an open heading,
                // but the next loop skips them.
                if (diagAbnormal[i] > 0) groupStr[i] += ")";
            }

            string label = null;
            for (int i = 0; i < 3; i++)
            {
                if (diagAbnormal[i] > 0)
                {
                    if (!string.IsNullOrEmpty(label))
                    {
                        label += Environment.NewLine;
                    }
                    label += groupStr[i];
                }
            }
            // The grouped lines go after any normal diagnoses, on a new line when there are some,
            // with the same capitalisation option.
            if (!string.IsNullOrEmpty(label))
            {
                if (LabelResult.Text.Length > 0)
                {
                    LabelResult.Text += Environment.NewLine;
                }
                LabelResult.Text += Options.CapitalLetter ? label.ToUpper() : label;
            }
        }


        /// <summary>
        /// Builds the title from channel counts and the localised CHANNEL and RHYTHM words;
        /// Ch3Rhythm1 gives "3", CHANNEL, "+ 1", RHYTHM. Vet forms reuse the human wording except
        /// for the 7-channel forms. Any other value throws ArgumentOutOfRangeException, which
        /// leaves RenderPage.
        /// </summary>
        private string ReportTitleFrom(CommonLibs.RecordForm form)
        {
            string label;
            switch (form)
            {
                case CommonLibs.RecordForm.Ch3Rhythm1: label = "3 " + Properties.Resources.CHANNEL + " + 1 " + Properties.Resources.RHYTHM; break;
                case CommonLibs.RecordForm.Ch3Rhythm3: label = "3 " + Properties.Resources.CHANNEL + " + 3 " + Properties.Resources.RHYTHM; break;
                case CommonLibs.RecordForm.Ch6Rhythm1: label = "6 " + Properties.Resources.CHANNEL + " + 1 " + Properties.Resources.RHYTHM; break;
                case CommonLibs.RecordForm.Ch6Map: label = "6 " + Properties.Resources.CHANNEL + " + ST Map"; break;
                case CommonLibs.RecordForm.Ch12Rhythm: label = "12 " + Properties.Resources.CHANNEL + " " + Properties.Resources.RHYTHM; break;

                case CommonLibs.RecordForm.VetCh3Rhythm1: label = "3 " + Properties.Resources.CHANNEL + " + 1 " + Properties.Resources.RHYTHM; break;
                case CommonLibs.RecordForm.VetCh3Rhythm3: label = "3 " + Properties.Resources.CHANNEL + " + 3 " + Properties.Resources.RHYTHM; break;
                case CommonLibs.RecordForm.VetCh7: label = "7 " + Properties.Resources.CHANNEL; break;
                case CommonLibs.RecordForm.VetCh7Map: label = "7 " + Properties.Resources.CHANNEL + " + ST Map"; break;
                default: throw new System.ArgumentOutOfRangeException(nameof(form));
            }
            return label;
        }


        /// <summary>
        /// Looks up the resource named "R" followed by the code, so code 712 reads resource R712.
        /// ResourceManager.GetString returns null when no such resource exists.
        /// </summary>
        private string DiagnosisLabelFrom(int nameCode)
        {
            return Properties.Resources.ResourceManager.GetString("R" + (nameCode).ToString());
        }


        /// <summary>
        /// Dispatches to the layout for the form. There is no default case, so a form not listed
        /// here draws no waves.
        /// </summary>
        private void RenderWaves(int pageNum)
        {
            if (IsVet)
            {
                switch (Options.FormVet)
                {
                    case CommonLibs.RecordForm.VetCh3Rhythm1: Render3Channel1RhythmVet(pageNum); break;
                    case CommonLibs.RecordForm.VetCh3Rhythm3: Render3Channel3RhythmVet(pageNum); break;
                    case CommonLibs.RecordForm.VetCh7: RenderAllChannel(pageNum); break;
                    case CommonLibs.RecordForm.VetCh7Map: Render7ChannelSTMap(pageNum); break;
                }
            }
            else
            {
                switch (Options.Form)
                {
                    case CommonLibs.RecordForm.Ch3Rhythm1: Render3Channel1Rhythm(pageNum); break;
                    case CommonLibs.RecordForm.Ch3Rhythm3: Render3Channel3Rhythm(pageNum); break;
                    case CommonLibs.RecordForm.Ch6Rhythm1: Render6Channel1Rhythm(pageNum); break;
                    case CommonLibs.RecordForm.Ch6Map: Render6ChannelSTMap(pageNum); break;
                    case CommonLibs.RecordForm.Ch12Rhythm: RenderAllChannel(pageNum); break;
                }
            }
        }


        private void Render3Channel1Rhythm(int pageNum)
        {
            // Rows at 6, 13 and 20 leave room below for one rhythm strip. The three-rhythm layout
            // packs them at 4, 9 and 14 to fit three strips.
            double[] offsetY = new double[3] { 6.0, 13.0, 20.0 };
            Render3Channel(offsetY, pageNum);
            RenderRhythm(false, pageNum);
        }

        private void Render3Channel1RhythmVet(int pageNum)
        {
            double[] offsetY = new double[3] { 6.0, 13.0, 20.0 };
            Render3ChannelVet(offsetY, pageNum);
            RenderRhythm(false, pageNum);
        }

        private void Render3Channel3Rhythm(int pageNum)
        {
            // The rows are tighter than in the one-rhythm layout, because RenderRhythm(true)
            // places strips at 20, 24.5 and 29.
            double[] offsetY = new double[3] { 4.0, 9.0, 14.0 };
            Render3Channel(offsetY, pageNum);
            RenderRhythm(true, pageNum);
        }

        private void Render3Channel3RhythmVet(int pageNum)
        {
            double[] offsetY = new double[3] { 4.0, 9.0, 14.0 };
            Render3ChannelVet(offsetY, pageNum);
            RenderRhythm(true, pageNum);
        }

        /// <summary>
        /// Draws 12 leads as four columns of three rows. lead/3 picks both the panel (Wave1–Wave4)
        /// and the segment index, and lead%3 picks the row. Lead 7, for example, goes to Wave3Grid,
        /// row offsetY[1], segment 2. SetGridVisibility3Ch then shows the panels that belong to
        /// pageNum.
        /// </summary>
        private void Render3Channel(double[] offsetY, int pageNum)
        {
            var waveInfo = File.GetWaveData();

            Grid[] wgrids = new Grid[] { Wave1Grid, Wave2Grid, Wave3Grid, Wave4Grid };
            // A transparent wave with lead 0's first 2.5 s is added first. With two pages it goes
            // into panel pageNum*2, the first panel of that page; otherwise into panel pageNum.
            var dummy = NewDummyWave(0, offsetY[0], GuideSettings.Single);
            dummy.DrawData(File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, 0, 2.5, 0));
            wgrids[TotalPages == 2 ? pageNum * 2 : pageNum].Children.Add(dummy);

            for (int lead = 0; lead < 12; lead++)
            {
                int[] datai = File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, lead, 2.5, lead / 3);
                var wave = NewWave(lead, offsetY[lead % 3], GetGuideSetting3Ch(lead));
                wave.DrawData(datai);

                if (_pacemakerDisplay)
                {
                    // Pacemaker marks are fetched with the same 2.5 length and segment index as
                    // the lead's wave data.
                    var paceMaker = File.GetPaceMakers(waveInfo.PaceMakerSampling, 2.5, lead / 3);
                    wave.DrawPaceMaker(paceMaker);
                }

                wave.MakeGuideLine();
                // Only rows after the first column get a start line.
                if (lead > 2) wave.MakeStartLine();

                wgrids[lead / 3].Children.Add(wave);
            }

            SetGridVisibility3Ch(wgrids, pageNum);
        }

        /// <summary>
        /// The vet variant has six leads, each 5 s long instead of 2.5. lead/3 is therefore only 0
        /// or 1, so rows land in Wave1Grid and Wave2Grid and read segments 0 and 1.
        /// </summary>
        private void Render3ChannelVet(double[] offsetY, int pageNum)
        {
            var waveInfo = File.GetWaveData();

            Grid[] wgrids = new Grid[] { Wave1Grid, Wave2Grid, Wave3Grid, Wave4Grid };
            var dummy = NewDummyWave(0, offsetY[0], GuideSettings.Single);
            dummy.DrawData(File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, 0, 2.5, 0));
            wgrids[TotalPages == 2 ? pageNum * 2 : pageNum].Children.Add(dummy);


            for (int lead = 0; lead < 6; lead++)
            {
                int[] datai = File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, lead, 5.0, lead / 3);
                var wave = NewWave(lead, offsetY[lead % 3], GetGuideSetting3Ch(lead));
                wave.DrawData(datai);

                if (_pacemakerDisplay)
                {
                    var paceMaker = File.GetPaceMakers(waveInfo.PaceMakerSampling, 5, lead / 3);
                    wave.DrawPaceMaker(paceMaker);
                }

                wave.MakeGuideLine();
                if (lead > 2) wave.MakeStartLine();

                wgrids[lead / 3].Children.Add(wave);
            }

            SetGridVisibility3Ch(wgrids, pageNum);
        }

        /// <summary>
        /// With four pages every row is Single. With two pages, leads whose lead%6 is 0–2 get
        /// Single and 3–5 get None; lead 4 gives 4%6=4, so None. With one page, the first column
        /// gets Multi at 40 mm gain and Single otherwise, and other columns get None. Any other
        /// page count keeps Multi.
        /// </summary>
        private GuideSettings GetGuideSetting3Ch(int lead)
        {
            GuideSettings guide = GuideSettings.Multi;
            if (TotalPages == 4)
            {
                guide = GuideSettings.Single;
            }
            else if (TotalPages == 2)
            {
                guide = GuideSettings.Single;
                if (lead % 6 > 2) guide = GuideSettings.None;
            }
            else if (TotalPages == 1)
            {
                if (lead > 2)
                {
                    guide = GuideSettings.None;
                }
                else
                {
                    guide = Options.Gain == CommonLibs.SignalGainEnum.G40mm ? GuideSettings.Multi : GuideSettings.Single;
                }
            }
            return guide;
        }

        /// <summary>
        /// With four pages, only panel pageNum is shown. With two pages, the pair 2*pageNum and
        /// 2*pageNum+1 is shown. With one page, visibility is left as is. The first visible panel's
        /// margin becomes 3 unit cells for PaperSize 0 and 2 otherwise, replacing the margin
        /// RenderPage set.
        /// </summary>
        private void SetGridVisibility3Ch(Grid[] grids, int pageNum)
        {
            if (TotalPages == 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    grids[i].Visibility = i == pageNum ? Visibility.Visible : Visibility.Collapsed;
                    if (grids[i].Visibility == Visibility.Visible)
                    {
                        grids[i].Margin = new Thickness(_unitGrid.Width * (Options.PaperSize == 0 ? 3 : 2), 0, 0, 0);
                    }
                }
            }
            else if (TotalPages == 2)
            {
                for (int i = 0; i < 2; i++)
                {
                    var visible = i == pageNum ? Visibility.Visible : Visibility.Collapsed;
                    grids[i * 2].Visibility = visible;
                    grids[i * 2 + 1].Visibility = visible;
                    if (grids[i * 2].Visibility == Visibility.Visible)
                    {
                        grids[i * 2].Margin = new Thickness(_unitGrid.Width * (Options.PaperSize == 0 ? 3 : 2), 0, 0, 0);
                    }
                }
            }
        }


        /// <summary>
        /// Six-channel columns 5 units of duration long plus one rhythm strip. The ST map variant
        /// uses 4 and places the map in layout column 2 with span 2.
        /// </summary>
        private void Render6Channel1Rhythm(int pageNum)
        {
            Render6Channel(5, pageNum);
            RenderRhythm(false, pageNum);
        }


        private void Render6ChannelSTMap(int pageNum)
        {
            Render6Channel(4, pageNum);
            RenderRhythm(false, pageNum);
            RenderSTMap(2, 2);
        }


        private void Render7ChannelSTMap(int pageNum)
        {
            RenderAllChannel(pageNum);
            RenderSTMap(3, 1);
        }


        /// <summary>
        /// Sizes the ST map to 10 by 25 unit cells and places it in the given column and span. The
        /// analysisSTAnalysis setting picks the amplitude set. Value 0 switches on heart rate:
        /// above 120 bpm it uses M_STamp, labelled STj, otherwise M_ST60amp; at 130 bpm it uses
        /// STj. Values 1 and 2 fix ST60A and ST80A. Any other value leaves the amplitudes and the
        /// unit label unchanged.
        /// </summary>
        private void RenderSTMap(int column = 2, int span = 2)
        {
            double w = _unitGrid.Width * 10;
            double h = _unitGrid.Height * 25;

            STMap.Width = w;
            STMap.Height = h;
            STMap.Visibility = Visibility.Visible;

            Grid.SetColumn(STMap, column);
            Grid.SetColumnSpan(STMap, span);

            var param = File.GetMorphologyParameter();
            var paramr = File.GetRhythmParameter();

            switch (Properties.Settings.Default.analysisSTAnalysis)
            {
                case 0:
                    STMapUnit.Content = "(" + Properties.Resources.UNIT + ": mm, " + (paramr.HeartRate > 120 ? "STj)" : "ST60A)");
                    FrontalST.STamp = paramr.HeartRate > 120 ? param.M_STamp : param.M_ST60amp;
                    PrecordialST.STamp = paramr.HeartRate > 120 ? param.M_STamp : param.M_ST60amp;
                    break;
                case 1:
                    STMapUnit.Content = "(" + Properties.Resources.UNIT + ": mm, ST60A)";
                    FrontalST.STamp = param.M_ST60amp;
                    PrecordialST.STamp = param.M_ST60amp;
                    break;
                case 2:
                    STMapUnit.Content = "(" + Properties.Resources.UNIT + ": mm, ST80A)";
                    FrontalST.STamp = param.M_ST80amp;
                    PrecordialST.STamp = param.M_ST80amp;
                    break;
            }
        }


        /// <summary>
        /// Draws 12 leads in two columns of six rows, 4 units apart. On one page, lead/6 picks both
        /// the column and the segment. With more pages, every lead reads segment pageNum instead.
        /// </summary>
        private void Render6Channel(double duration, int pageNum)
        {
            var waveInfo = File.GetWaveData();

            Grid[] wgrids = new Grid[] { Wave1Grid, Wave2Grid };
            double[] offsetY = new double[6] { 4.0, 8.0, 12.0, 16.0, 20.0, 24.0 };
            // Integer division: with two pages, 2/2=1 keeps 5; with four pages, 4/2=2 turns 5 into
            // 2.5.
            if (TotalPages > 1) duration /= TotalPages / 2;

            // Two transparent placeholder waves are added before the real rows: lead 0 in the
            // first column and lead 5, with no guide, in the second.
            var dummy = NewDummyWave(0, offsetY[0], GuideSettings.Single);
            dummy.DrawData(File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, 0, duration, 0));
            Wave1Grid.Children.Add(dummy);
            var dummy2 = NewDummyWave(5, offsetY[0], GuideSettings.None);
            dummy2.DrawData(File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, 5, duration, 0));
            Wave2Grid.Children.Add(dummy2);

            for (int lead = 0; lead < 12; lead++)
            {
                int page = lead / 6;
                if (TotalPages > 1) page = pageNum;

                int[] datai = File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, lead, duration, page);
                var wave = NewWave(lead, offsetY[lead % 6], GetGuideSetting6Ch(lead));
                wave.DrawData(datai);

                if (_pacemakerDisplay)
                {
                    var paceMaker = File.GetPaceMakers(waveInfo.PaceMakerSampling, duration, page);
                    wave.DrawPaceMaker(paceMaker);
                }

                wave.MakeGuideLine();
                if (lead > 5) wave.MakeStartLine();

                wgrids[lead / 6].Children.Add(wave);

            }

            SetGridVisibility6Ch(wgrids, pageNum);
        }

        /// <summary>
        /// Single on multi-page output. On one page, the first column gets Multi at 40 mm gain or
        /// Single, and the second column gets None.
        /// </summary>
        private GuideSettings GetGuideSetting6Ch(int lead)
        {
            GuideSettings guide = GuideSettings.Single;
            if (TotalPages == 1)
            {
                if (lead > 5)
                {
                    guide = GuideSettings.None;
                }
                else
                {
                    guide = Options.Gain == CommonLibs.SignalGainEnum.G40mm ? GuideSettings.Multi : GuideSettings.Single;
                }
            }
            return guide;
        }

        /// <summary>
        /// Shows panel pageNum/(TotalPages/2). With two pages, page 0 shows Wave1Grid and page 1
        /// shows Wave2Grid. With four pages, pages 0–1 show Wave1Grid and pages 2–3 show Wave2Grid.
        /// On one page both stay visible.
        /// </summary>
        private void SetGridVisibility6Ch(Grid[] grids, int pageNum)
        {
            if (TotalPages > 1)
            {
                for (int i = 0; i < 2; i++)
                {
                    grids[i].Visibility = i == pageNum / (TotalPages / 2) ? Visibility.Visible : Visibility.Collapsed;
                    if (grids[i].Visibility == Visibility.Visible)
                    {
                        grids[i].Margin = new Thickness(_unitGrid.Width * (Options.PaperSize == 0 ? 3 : 2), 0, 0, 0);
                    }
                }
            }
        }


        /// <summary>
        /// Draws full-width rhythm strips into Wave0Grid. When isAll is set, the three leads chosen
        /// in Options go at 20, 24.5 and 29; otherwise only Rhythm1 goes at 28. Each strip shows
        /// GetDuration seconds of segment pageNum.
        /// </summary>
        private void RenderRhythm(bool isAll, int pageNum)
        {
            int[] leads;
            double[] offsetY;
            if (isAll)
            {
                leads = new int[3] { Options.Rhythm1, Options.Rhythm2, Options.Rhythm3 };
                offsetY = new double[3] { 20, 24.5, 29 };
            }
            else
            {
                leads = new int[1] { Options.Rhythm1 };
                offsetY = new double[1] { 28 };
            }

            double duration = GetDuration();
            var waveInfo = File.GetWaveData();
            // Marks are fetched once and shared by every strip, since all strips cover the same
            // time span.
            var paceMaker = File.GetPaceMakers(waveInfo.PaceMakerSampling, duration, pageNum);

            for (int i = 0; i < leads.Length; i++)
            {
                int[] datai = File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, leads[i], duration, pageNum);
                WaveControl wave = NewWave(leads[i], offsetY[i], GuideSettings.Single);
                wave.DrawData(datai);
                if (_pacemakerDisplay)
                {
                    wave.DrawPaceMaker(paceMaker);
                }

                wave.MakeGuideLine();

                Wave0Grid.Children.Add(wave);
            }
        }


        /// <summary>
        /// Stacks every lead in Wave0Grid at full width: 7 rows 4 units apart for vet, or 12 rows
        /// 2.5 units apart otherwise. Each row covers GetDuration seconds of segment pageNum. The
        /// ST map is hidden here; Render7ChannelSTMap calls RenderSTMap afterwards, which makes it
        /// visible again.
        /// </summary>
        private void RenderAllChannel(int pageNum)
        {
            double[] offsetY;
            if (IsVet)
            {
                offsetY = new double[7] { 4.0, 8.0, 12.0, 16.0, 20.0, 24.0, 28.0 };
            }
            else
            {
                offsetY = new double[12] { 2.0, 4.5, 7.0, 9.5, 12.0, 14.5, 17.0, 19.5, 22.0, 24.5, 27.0, 29.5 };
            }

            double duration = GetDuration();
            var waveInfo = File.GetWaveData();
            var paceMaker = File.GetPaceMakers(waveInfo.PaceMakerSampling, duration, pageNum);

            var dummy = NewDummyWave(0, offsetY[0], GuideSettings.Single);
            dummy.DrawData(File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, 0, duration, pageNum));
            Wave0Grid.Children.Add(dummy);

            for (int lead = 0; lead < offsetY.Length; lead++)
            {
                int[] datai = File.GetWaveData(waveInfo.Sampling, waveInfo.Duration, lead, duration, pageNum);
                WaveControl wave = NewWave(lead, offsetY[lead], GuideSettings.Single);
                wave.DrawData(datai);

                if (_pacemakerDisplay)
                {
                    wave.DrawPaceMaker(paceMaker);
                }

                wave.MakeGuideLine();

                Wave0Grid.Children.Add(wave);
            }

            STMap.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Builds a black wave row. Leads above 5 pass 2 to the WaveControl constructor and the
        /// others pass 1. The zero point's y is offsetY plus 8, so offsetY 4 gives 12. Its x is 0
        /// without a guide and 2 with one.
        /// </summary>
        private WaveControl NewWave(int leadNo, double offsetY, GuideSettings guide)
        {
            // The start line is visible only on rows without a guide; guided rows keep it
            // transparent.
            var startLineBrush = guide == GuideSettings.None ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;

            return new WaveControl(_unitGrid, leadNo > 5 ? 2 : 1)
            {
                Label = IsVet ? CommonLibs.Utils.VetLeadLabel(leadNo) : CommonLibs.Utils.LeadLabel(leadNo),
                LabelBrush = System.Windows.Media.Brushes.Black,
                Guide = guide,
                GuideBrush = System.Windows.Media.Brushes.Black,
                ZeroPoint = new Point(guide == GuideSettings.None ? 0 : 2, offsetY + 8),
                Speed = Options.Speed,
                Gain = Options.Gain,
                WaveBrush = System.Windows.Media.Brushes.Black,
                Margin = new Thickness(1, 0, 0, 0),
                StartLine = true,
                StartLineBrush = startLineBrush,
            };
        }


        /// <summary>
        /// Same geometry as NewWave, but every brush is transparent, so nothing the row draws is
        /// visible.
        /// </summary>
        private WaveControl NewDummyWave(int leadNo, double offsetY, GuideSettings guide)
        {
            var transparent = System.Windows.Media.Brushes.Transparent;
            return new WaveControl(_unitGrid, leadNo > 5 ? 2 : 1)
            {
                Label = IsVet ? CommonLibs.Utils.VetLeadLabel(leadNo) : CommonLibs.Utils.LeadLabel(leadNo),
                LabelBrush = transparent,
                Guide = guide,
                GuideBrush = transparent,
                ZeroPoint = new Point(guide == GuideSettings.None ? 0 : 2, offsetY + 8),
                Speed = Options.Speed,
                Gain = Options.Gain,
                WaveBrush = transparent,
                Margin = new Thickness(1, 0, 0, 0),
                StartLine = true,
                StartLineBrush = transparent,
            };
        }


        /// <summary>
        /// Seconds of signal per strip: 10 on one page, 5 on two, 2.5 on four. Any other page count
        /// returns 0.
        /// </summary>
        private double GetDuration()
        {
            double duration = 0;
            switch (TotalPages)
            {
                case 1: duration = 10; break;
                case 2: duration = 5; break;
                case 4: duration = 2.5; break;
            }
            return duration;
        }
    }
}
