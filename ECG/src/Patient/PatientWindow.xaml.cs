/*
 * Runs a modal form that shows, validates and saves one patient record, and tells the caller the
 * outcome through its Result and flag properties. The constructor sets the screen scale, theme
 * resources and combo lists, then clears the form. Assigning Patient copies the record and fills
 * the controls from it. Typing is filtered by the preview handlers, and birthday, age and age unit
 * keep each other in step. The OK and New buttons check the ID against the database, copy the
 * controls back into the copy through FillPatientInfoFromForm, and then create or update the
 * record. Height is stored in centimetres and weight in kilograms, and the form converts them to
 * the units chosen in the settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SystemParameters = System.Windows.SystemParameters;
using CommonLibs;
using Database;
using ECG.Properties;
using TextBox = System.Windows.Controls.TextBox;

namespace ECG.Patient
{
    /// <summary>
    /// PatientWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PatientWindow
    {
        /// <summary>
        /// Tested against each piece of typed text, and the whole piece must be ASCII letters or
        /// digits, so punctuation and non-ASCII letters are refused. Spaces are also refused, at
        /// key-down, in textBoxID_PreviewKeyDown.
        /// </summary>
        private static readonly Regex regexID = new Regex(@"^[a-zA-Z0-9]+$");
        /// <summary>
        /// Matches if any one of the listed symbols appears anywhere in the input, and a match
        /// blocks it. Letters, digits and characters not in the set, such as hyphens, periods and
        /// commas, still get through.
        /// </summary>
        private static readonly Regex regexName = new Regex(@"[~!@\#$%^&*\()\=+|\\/:;?""<>'{}\[\]`]");

        /// <summary>
        /// The window's own working copy of the record; the controls are copied into it only on OK
        /// or Reanalysis.
        /// </summary>
        private PatientInfo _patient;

        /// <summary>
        /// Static and reassigned by every constructor, so all open windows share the format of the
        /// latest one; PART_TextBox_PreviewKeyDown uses it to parse a typed birthday.
        /// </summary>
        public static string DateFormat;

        /// <summary>
        /// Holds the Yes/No answer to the question buttonNew_Click asks in New mode.
        /// </summary>
        public bool IsNewDisclosureData { get; private set; }
        /// <summary>
        /// Read by FillInTheForm and ClearTheForm to enable the Urgent box, so set it before
        /// assigning Patient; the constructor's own clear uses its default of false.
        /// </summary>
        public bool IsUrgentCheckBox { get; set; }
        /// <summary>
        /// True only when OK created a new record, not when it updated one.
        /// </summary>
        public bool IsNewButtonClicked { get; private set; }
        /// <summary>
        /// OK after a save through OK, Cancel after Cancel or Escape, and None after a save through
        /// the Reanalysis button.
        /// </summary>
        public MessageBoxResult Result { get; private set; }
        /// <summary>
        /// Once set true by CheckModificationOfMandatory, nothing shown here sets it back to false.
        /// </summary>
        public bool IsModifiedMandatory { get; private set; }
        public bool IsModifiedComplementary { get; private set; }
        public bool IsFromFileInfo { get; set; }
        /// <summary>
        /// When true, Urgent and New are disabled at load, and OK does not write an existing record
        /// to the database, although the copy still takes the form's values.
        /// </summary>
        public bool IsWorklistInfo { get; set; }

        /// <summary>
        /// The getter returns the working copy, which holds the edits after OK or Reanalysis and
        /// the values passed in after Cancel.
        /// </summary>
        public PatientInfo Patient
        {
            get => _patient;
            set
            {
                // Cloning keeps the caller's object unchanged until the caller reads Patient back.
                // Form filling follows at once, so the controls must already exist.
                _patient = value.Clone() as PatientInfo;
                FillInTheForm();
            }
        }

        /// <summary>
        /// True shows a New button that clears the form, and false shows a Reanalysis button that
        /// saves and closes.
        /// </summary>
        public bool IsNewButton { private get; set; } = true;
        /// <summary>
        /// True for a record not yet stored. It decides create versus update in buttonOK_Click and
        /// which date GetBirthDateFromForm falls back to.
        /// </summary>
        private bool _isNew = true;

        public PatientWindow()
        {
            // Shrinks the window on screens smaller than 1920 by 1080 and never enlarges it. For
            // example, a 1366 by 768 screen gives about 0.711 on both axes, and a 2560-wide screen
            // gives 1.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);

            // Bindings in the markup resolve against the window itself.
            DataContext = this;
            DateFormat = Utils.GetDateFormat(ECGSettings.DateFormat);
            InitializeComponent();
            // Adds brushes and images by key after the markup is loaded. Adding the same key to
            // the same resource dictionary twice throws, so this runs only once per window.
            InitializeTheme();

            // The combos are filled before ClearTheForm because it sets their selected indices.
            // Each array's order is the index order that the enum casts elsewhere depend on.
            InitializeCombo(comboBoxAgeType, new string[] { Properties.Resources.YEARS, Properties.Resources.WEEKS, Properties.Resources.DAYS });
            InitializeCombo(comboBoxGender, new string[] { Properties.Resources.UNKNOWN, Properties.Resources.MAN, Properties.Resources.WOMAN });
            InitializeCombo(comboBoxRace, new string[] { Properties.Resources.UNKNOWN, Properties.Resources.ASIAN, Properties.Resources.WHITE, Properties.Resources.BLACK });
            InitializeCombo(comboBoxSmoke, new string[] { Properties.Resources.NO, Properties.Resources.YES });
            ClearTheForm();

            Loaded += PatientWindow_Loaded;
        }

        /// <summary>
        /// Runs at Loaded because ActualWidth and ActualHeight have their laid-out values by then.
        /// </summary>
        private void PatientWindow_Loaded(object sender, RoutedEventArgs e)
        {
            double parentX = Utils.GetWindowLeft(Application.Current.MainWindow);
            double parentY = Utils.GetWindowTop(Application.Current.MainWindow);
            var parentW = Application.Current.MainWindow.RenderSize.Width;
            var parentH = Application.Current.MainWindow.RenderSize.Height;

            // Centres the scaled window over the main window. For example, with the parent at 100,
            // parent width 1600, ActualWidth 1000 and ScaleX 0.8, Left = 100 + (1600 - 800) / 2 =
            // 500.
            Left = parentX + (parentW - ActualWidth * ScaleX) / 2;
            Top = parentY + (parentH - ActualHeight * ScaleY) / 2;

            buttonNew.Content = IsNewButton ? Properties.Resources.NEW : Properties.Resources.REANALYSIS;

            // A worklist entry can neither be marked urgent nor cleared for a new patient.
            if (IsWorklistInfo)
            {
                checkBoxUrgent.IsEnabled = false;
                buttonNew.IsEnabled = false;
            }
        }

        /// <summary>
        /// Wraps the strings in a one-column table named NAME and binds its view. The first item is
        /// selected, so a combo is never left without a selection.
        /// </summary>
        private void InitializeCombo(ComboBox combo, string[] list)
        {
            var table = new DataTable();

            table.Columns.Add("NAME", typeof(string));

            foreach (var item in list)
            {
                table.Rows.Add(item);
            }

            combo.ItemsSource = table.DefaultView;
            combo.DisplayMemberPath = "NAME";
            combo.SelectedIndex = 0;
        }

        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        public double ScaleY
        {
            get => (double)GetValue(ScaleYProperty);
            set => SetValue(ScaleYProperty, value);
        }

        /// <summary>
        /// Starts at 1.0. Each new value is first passed through OnCoerceScaleValue and then
        /// reported to OnScaleValueChanged.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register(nameof(ScaleX), typeof(double), typeof(PatientWindow),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register(nameof(ScaleY), typeof(double), typeof(PatientWindow),
                new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// The static callbacks only forward to the instance methods, so subclasses can override
        /// them.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            return o is PatientWindow mainWindow
                ? mainWindow.OnCoerceScaleValue((double)value)
                : value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is PatientWindow mainWindow)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// A NaN scale becomes 1, and values below 0.1 are raised to 0.1; for example 0.05 is
        /// stored as 0.1, while 0.7 stays 0.7.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);

            return value;
        }

        /// <summary>
        /// Left empty as an override point; the base window reacts to scale changes only through
        /// whatever is bound to ScaleX and ScaleY.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }
        /// <summary>
        /// Repeats the constructor's scale rule when the window moves to a screen with a different
        /// DPI.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080);
        }

        /// <summary>
        /// Both themes add the same set of keys, so the markup can refer to a key without knowing
        /// which theme is active.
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

        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#e9f2f9");
            AddResource(ResourceEnum.ColorBrush, "SectionBkBrush", "#f0f4f6");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#eee");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#888");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#d9e1e7");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#99adc1");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#7e98b2");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#ffffff");

            AddResource(ResourceEnum.ColorBrush, "CheckTxtBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "CheckDisabledTxtBrush", "#d9e1e7");

            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#7e98b2");

            AddResource(ResourceEnum.ColorBrush, "TitleBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "LabelBrush", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#ffffff");

            AddBackgroundImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "WindowBkBrush", "#737a8e");
            AddResource(ResourceEnum.ColorBrush, "PanelBkBrush", "#494f5e");
            AddResource(ResourceEnum.ColorBrush, "TitleBkBrush", "#272b36");
            AddResource(ResourceEnum.ColorBrush, "SectionBkBrush", "#272b36");

            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBorderBrush", "#161921");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxNormalBackgroundBrush", "#161921");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledForegroundBrush", "#656a79");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBackgroundBrush", "#373c4a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxDisabledBorderBrush", "#1f222c");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowNormalBrush", "#878c9a");
            AddResource(ResourceEnum.ColorBrush, "ComboBoxArrowOverBrush", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "ComboItemBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "DropDownBkBrush", "#1c202a");

            AddResource(ResourceEnum.ColorBrush, "CheckTxtBrush", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "CheckDisabledTxtBrush", "#b1b8cc");

            AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#111319");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#70788e");

            AddResource(ResourceEnum.ColorBrush, "TitleBrush", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "LabelBrush", "#d6dbe9");
            AddResource(ResourceEnum.ColorBrush, "TextF", "#b1b8cc");
            AddResource(ResourceEnum.ColorBrush, "TextO", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextS", "#ffffff");
            AddResource(ResourceEnum.ColorBrush, "TextD", "#565b6a");

            AddBackgroundImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Tells AddResource whether the content string is a colour or an image file name, and
        /// which theme folder the image is in.
        /// </summary>
        private enum ResourceEnum
        {
            ColorBrush = 0, PngImageWhite, PngImageBlack
        };

        /// <summary>
        /// A colour string becomes a brush through BrushConverter, and a file name becomes an image
        /// loaded from the theme's folder in the application's own resources.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name,
                        new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" +
                                                                     content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name,
                        new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" +
                                                                     content));
                    break;
            }
        }

        /// <summary>
        /// The six image keys and file names are the same for both themes; only the folder differs.
        /// </summary>
        private void AddBackgroundImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CheckButton", "check-28-x-28.png");
            AddResource(blackOrWhite, "UncheckButton", "uncheck-28-x-28.png");
            AddResource(blackOrWhite, "ButtonEU", "button-208-x-48-default.png");
            AddResource(blackOrWhite, "ButtonEC", "button-208-x-48-select.png");
            AddResource(blackOrWhite, "ButtonO", "button-208-x-48-over.png");
            AddResource(blackOrWhite, "ButtonD", "button-208-x-48-disable.png");
        }

        /// <summary>
        /// A record with no PatientId leaves the form as it is and _isNew unchanged, so it is
        /// treated as new.
        /// </summary>
        private void FillInTheForm()
        {
            if (_patient?.PatientId != null)
            {
                _isNew = false;
                checkBoxUrgent.IsEnabled = IsUrgentCheckBox;

                textBoxID.Text = _patient.PatientId;
                textBoxLastName.Text = _patient.LastName;
                textBoxFirstName.Text = _patient.FirstName;
                // -1 marks an unknown age, height or weight, and it is shown as an empty box.
                textBoxAge.Text = _patient.Age > -1 ? _patient.Age.ToString() : "";
                FillInTheFormHeight();
                FillInTheFormWeight();

                // A birthday is shown only when an age is known; otherwise the date picker is
                // cleared.
                if (_patient.Age > -1)
                {
                    pickerBirthday.SelectedDate = _patient.Birthday;
                }
                else
                {
                    pickerBirthday.SelectedDate = null;
                }
                comboBoxAgeType.SelectedIndex = (int)_patient.AgeUnit;
                // Gender and race combos sit one above their enum values: the first item, Unknown,
                // is index 0 and enum value -1. FillPatientInfoFromForm subtracts the 1 again.
                comboBoxGender.SelectedIndex = (int)_patient.Gender + 1;
                comboBoxRace.SelectedIndex = (int)_patient.Race + 1;
                comboBoxSmoke.SelectedIndex = (int)_patient.Smoke;
                textBoxDepartment.Text = _patient.Department;
                textBoxRoomNo.Text = _patient.RoomNum;
                textBoxStudyDescription.Text = _patient.Description;
                textBoxAccessionNo.Text = _patient.AccessNum;
                textBoxReferringPhysician.Text = _patient.Physician;
                checkBoxPacemaker.IsChecked = _patient.Pacemaker;
                checkBoxUrgent.IsChecked = _patient.Urgent;
            }
        }

        /// <summary>
        /// Stored heights are in centimetres, and in feet mode they are split into feet and inches
        /// for the two boxes. A fractional value shows two decimals and a whole one shows none; for
        /// example 10.5 shows as "10.50" and 10 as "10".
        /// </summary>
        private void FillInTheFormHeight()
        {
            if (Settings.Default.generalHeightUnit == (int)HeightEnum.Feet)
            {
                if (_patient.Height > -1)
                {
                    var (feet, inch) = CommonLibs.Utils.cm2ftinch((_patient.Height));

                    textBoxHeightFt.Text = feet.ToString();
                    textBoxHeightInch.Text =
                        (Math.Truncate(inch) < inch) ? inch.ToString("N2") : inch.ToString();
                }

                textBoxHeight.Visibility = Visibility.Hidden;
                heightUnitLabel2.Content = "inch";
            }
            else
            {
                // The same rule applies to centimetres: 170.25 shows as "170.25" and 170 as "170".
                var height = (Math.Truncate(_patient.Height) < _patient.Height) ? _patient.Height.ToString("N2") : _patient.Height.ToString();

                textBoxHeight.Text = _patient.Height > -1 ? height : "";
                textBoxHeightFt.Visibility = Visibility.Hidden;
                textBoxHeightInch.Visibility = Visibility.Hidden;
                heightUnitLabel1.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Fills the kilogram text first and, in pound mode, overwrites it with the converted
        /// value, or with empty text for an unknown weight.
        /// </summary>
        private void FillInTheFormWeight()
        {
            var weight = (Math.Truncate(_patient.Weight) < _patient.Weight) ? _patient.Weight.ToString("N2") : _patient.Weight.ToString();

            textBoxWeight.Text = (_patient.Weight > -1) ? weight : "";

            if (Settings.Default.generalWeightUnit == (int)WeightEnum.Pound)
            {
                if (_patient.Weight > -1)
                {
                    var pound = CommonLibs.Utils.kg2pound(_patient.Weight);

                    textBoxWeight.Text = (Math.Truncate(pound) < pound) ? pound.ToString("N2") : pound.ToString();
                }
                else
                {
                    textBoxWeight.Text = "";
                }

                weightUnitLabel.Content = "lbs";
            }
        }

        /// <summary>
        /// Puts the form into new-record state, so a later OK creates a record instead of updating
        /// one.
        /// </summary>
        private void ClearTheForm()
        {
            _isNew = true;
            checkBoxUrgent.IsEnabled = IsUrgentCheckBox;

            textBoxID.Clear();
            textBoxLastName.Clear();
            textBoxFirstName.Clear();
            textBoxAge.Clear();
            textBoxHeight.Clear();
            textBoxHeightFt.Clear();
            textBoxHeightInch.Clear();
            SetHeightBoxVisibility();
            textBoxWeight.Clear();

            if (Settings.Default.generalWeightUnit == (int)WeightEnum.Pound)
            {
                weightUnitLabel.Content = "lbs";
            }

            pickerBirthday.SelectedDate = null;
            comboBoxAgeType.SelectedIndex = (int)AgeEnum.Year;
            comboBoxGender.SelectedIndex = 0;
            // The race setting is used as a combo index directly, so 0 selects Unknown.
            comboBoxRace.SelectedIndex = Settings.Default.generalRaceDefault;
            comboBoxSmoke.SelectedIndex = (int)SmokeEnum.No;
            textBoxDepartment.Clear();
            textBoxRoomNo.Clear();
            textBoxStudyDescription.Clear();
            textBoxAccessionNo.Clear();
            textBoxReferringPhysician.Clear();
            checkBoxPacemaker.IsChecked = false;
            checkBoxUrgent.IsChecked = false;
            // Repeats the New/Reanalysis choice because Loaded sets it only once, while New can
            // clear the form again.
            buttonNew.Content = IsNewButton ? Properties.Resources.NEW : Properties.Resources.REANALYSIS;
        }

        /// <summary>
        /// Shows either the single centimetre box or the feet and inch pair, according to the
        /// height unit setting.
        /// </summary>
        private void SetHeightBoxVisibility()
        {
            if (Settings.Default.generalHeightUnit == (int)HeightEnum.Feet)
            {
                heightUnitLabel2.Content = "inch";

                textBoxHeight.Visibility = Visibility.Hidden;
                textBoxHeightFt.Visibility = Visibility.Visible;
                textBoxHeightInch.Visibility = Visibility.Visible;
                return;
            }

            heightUnitLabel2.Content = "cm";

            textBoxHeight.Visibility = Visibility.Visible;
            textBoxHeightFt.Visibility = Visibility.Hidden;
            textBoxHeightInch.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The two checks run first because they compare the form with the old values in _patient,
        /// which the lines below overwrite.
        /// </summary>
        private void FillPatientInfoFromForm()
        {
            CheckModificationOfMandatory();
            CheckModificationOfComplementary();

            _patient.PatientId = textBoxID.Text;
            _patient.LastName = textBoxLastName.Text;
            _patient.FirstName = textBoxFirstName.Text;
            _patient.Birthday = GetBirthDateFromForm();
            _patient.Age = GetAgeFromForm();
            _patient.Height = GetHeightFromForm();
            _patient.Weight = GetWeightFromForm();

            // The combo indices are turned back into enums; gender and race subtract 1 to undo
            // FillInTheForm's shift.
            _patient.AgeUnit = (AgeEnum)comboBoxAgeType.SelectedIndex;
            _patient.Gender = (GenderEnum)(comboBoxGender.SelectedIndex - 1);
            _patient.Race = (RaceEnum)(comboBoxRace.SelectedIndex - 1);
            _patient.Smoke = (SmokeEnum)comboBoxSmoke.SelectedIndex;
            _patient.Department = textBoxDepartment.Text;
            _patient.RoomNum = textBoxRoomNo.Text;
            _patient.Description = textBoxStudyDescription.Text;
            _patient.AccessNum = textBoxAccessionNo.Text;
            _patient.Physician = textBoxReferringPhysician.Text;
            _patient.Pacemaker = checkBoxPacemaker.IsChecked;
            _patient.Urgent = checkBoxUrgent.IsChecked;
        }

        /// <summary>
        /// The mandatory fields are ID, last name, first name and birthday.
        /// </summary>
        private void CheckModificationOfMandatory()
        {
            if (!IsSameText(_patient.PatientId, textBoxID.Text) ||
                !IsSameText(_patient.LastName, textBoxLastName.Text) ||
                !IsSameText(_patient.FirstName, textBoxFirstName.Text) ||
                _patient.Birthday != GetBirthDateFromForm())
            {
                IsModifiedMandatory = true;
            }
        }

        /// <summary>
        /// Every other field counts as complementary, including converted height and weight.
        /// Because those go through unit conversion, a value that only round-trips with a small
        /// difference also counts as changed.
        /// </summary>
        private void CheckModificationOfComplementary()
        {
            if (_patient.Age != GetAgeFromForm() ||
                (int)_patient.AgeUnit != comboBoxAgeType.SelectedIndex ||
                _patient.Height != GetHeightFromForm() ||
                _patient.Weight != GetWeightFromForm() ||
                (int)_patient.Gender != (comboBoxGender.SelectedIndex - 1) ||
                (int)_patient.Race != (comboBoxRace.SelectedIndex - 1) ||
                (int)_patient.Smoke != comboBoxSmoke.SelectedIndex ||
                !IsSameText(_patient.Department, textBoxDepartment.Text) ||
                !IsSameText(_patient.RoomNum, textBoxRoomNo.Text) ||
                !IsSameText(_patient.Description, textBoxStudyDescription.Text) ||
                !IsSameText(_patient.AccessNum, textBoxAccessionNo.Text) ||
                !IsSameText(_patient.Physician, textBoxReferringPhysician.Text) ||
                _patient.Pacemaker != checkBoxPacemaker.IsChecked ||
                _patient.Urgent != checkBoxUrgent.IsChecked)
            {
                IsModifiedComplementary = true;
            }
        }

        private DateTime GetBirthDateFromForm()
        {
            // A cleared date picker reads as the stored birthday of an existing record, so
            // CheckModificationOfMandatory sees no change there, and as today for a new one.
            return (pickerBirthday.SelectedDate == null) ? (_isNew ? DateTime.Now : _patient.Birthday) : (DateTime)pickerBirthday.SelectedDate;
        }

        /// <summary>
        /// Empty text reads as -1, the unknown-age marker.
        /// </summary>
        private int GetAgeFromForm()
        {
            return (textBoxAge.Text.Length > 0) ? int.Parse(textBoxAge.Text) : -1;
        }

        /// <summary>
        /// Always returns centimetres. If any box holds text that does not parse, the exception is
        /// swallowed and -1 is returned.
        /// </summary>
        private double GetHeightFromForm()
        {
            double height = -1;
            try
            {
                if (Settings.Default.generalHeightUnit == (int)HeightEnum.Feet)
                {
                    // An empty feet or inch box counts as 0, so a height given only in inches is
                    // still converted.
                    var feet = textBoxHeightFt.Text.Length > 0 ? int.Parse(textBoxHeightFt.Text) : 0;
                    var inch = textBoxHeightInch.Text.Length > 0 ? double.Parse(textBoxHeightInch.Text) : 0;

                    if (feet == 0 && inch == 0)
                    {
                        // -1 for DICOM
                        height = -1;
                    }
                    else
                    {
                        height = CommonLibs.Utils.ftinch2cm(feet, inch);
                    }
                }
                else
                {
                    height = textBoxHeight.Text.Length > 0 ? double.Parse(textBoxHeight.Text) : -1;
                }
            }
            catch (Exception e)
            {
            }

            return height;
        }

        /// <summary>
        /// Always returns kilograms or -1. An empty box, or text that does not parse, gives -1.
        /// </summary>
        private double GetWeightFromForm()
        {
            try
            {
                var weight = textBoxWeight.Text.Length > 0 ? double.Parse(textBoxWeight.Text) : -1;

                if (Settings.Default.generalWeightUnit == (int)WeightEnum.Pound && weight != -1)
                {
                    // Rounded to the two decimals that the kilogram text shows, so the pound text
                    // of a stored weight reads back as that weight.
                    return Math.Round(CommonLibs.Utils.pound2kg(weight), 2);
                }

                return weight;
            }
            catch (Exception e)
            {
            }

            return -1;
        }

        /// <summary>
        /// Allows at most three digits with no leading zero. The length counts the selection as
        /// replaced: "123" with nothing selected blocks a fourth digit, but with all three
        /// selected, 3 - 3 + 1 = 1 lets a new digit through. A zero is refused only as the first
        /// character of an empty box, so "10" is still allowed.
        /// </summary>
        private void textBoxNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            var strInput = e.Text.ToCharArray();

            var firstZero = strInput[0] == '0' && textBox.Text.Length == 0;
            var overLength = textBox.Text.Length - textBox.SelectionLength + 1 > 3;

            if (firstZero || overLength)
            {
                e.Handled = true;
                return;
            }
            else
            {
                foreach (var c in strInput)
                {
                    if (!char.IsDigit(c))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        private void textBoxHeightMeter_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Validates the text the box would hold with this input applied, as returned by
            // Utils.PreviewText, and blocks the input if that fails.
            var strFull = Utils.PreviewText(sender as TextBox, e.Text);

            e.Handled = !IsValidHeightMeter(strFull);
        }

        /// <summary>
        /// Accepts 0 to 518.13 with at most two decimals. "170.25" passes, while "170.255" and
        /// "600" fail. Text that does not parse, such as a lone letter, also fails.
        /// </summary>
        private bool IsValidHeightMeter(string str)
        {
            try
            {
                var arr = str.Split('.');
                if (arr.Length > 1 && arr[1].Length > 2)
                    return false;

                var num = double.Parse(str);

                if (num < 0.0 || num > 518.13)
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private void textBoxHeightFt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var strFull = Utils.PreviewText(sender as TextBox, e.Text);

            e.Handled = !IsValidHeightFt(strFull);
        }

        /// <summary>
        /// Accepts whole feet from 0 to 16; "17" fails the range, and "5.5" fails int.Parse, so a
        /// decimal point can never be typed here.
        /// </summary>
        private bool IsValidHeightFt(string str)
        {
            try
            {
                var num = int.Parse(str);

                if (num < 0 || num > 16)
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private void textBoxHeightInch_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var strFull = Utils.PreviewText(sender as TextBox, e.Text);

            e.Handled = !IsValidHeightInch(strFull);
        }

        /// <summary>
        /// Accepts 0 to 11.99 inches with at most two decimals, so "12" and "3.125" are refused.
        /// </summary>
        private bool IsValidHeightInch(string str)
        {
            try
            {
                var arr = str.Split('.');
                if (arr.Length > 1 && arr[1].Length > 2)
                    return false;

                var num = double.Parse(str);
                if (num < 0.0 || num > 11.99)
                    return false;
                else
                    return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private void textBoxWeight_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var strFull = Utils.PreviewText(sender as TextBox, e.Text);

            e.Handled = !IsValidWeight(strFull);
        }

        /// <summary>
        /// The upper bound depends on the weight unit setting: 500 in kilogram mode and 1102
        /// otherwise. Both modes allow at most two decimals.
        /// </summary>
        private bool IsValidWeight(string str)
        {
            try
            {
                var arr = str.Split('.');
                if (arr.Length > 1 && arr[1].Length > 2)
                    return false;

                var num = double.Parse(str);
                if (Settings.Default.generalWeightUnit == (int)WeightEnum.Kilogram)
                {
                    if (num < 0 || num > 500)
                        return false;
                    else
                        return true;
                }
                else
                {
                    if (num < 0 || num > 1102)
                        return false;
                    else
                        return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Space is blocked at key-down as well as by regexID.
        /// </summary>
        private void textBoxID_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void textBoxID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!regexID.IsMatch(e.Text))
            {
                e.Handled = true;
            }

            base.OnPreviewTextInput(e);
        }

        private void textBoxName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (regexName.IsMatch(e.Text))
            {
                e.Handled = true;
            }

            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Converts a chosen birthday into an age in the selected unit, truncated, so 4.9 units
        /// shows as 4. A future date, or one before the year 1800, shows an error and clears the
        /// picker. Clearing it raises this handler again, which stops at the null check.
        /// </summary>
        private void pickerBirthday_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (pickerBirthday.SelectedDate == null)
                return;

            var td = DateTime.Now.Date - pickerBirthday.SelectedDate.GetValueOrDefault();

            // A zero span, meaning born today, is accepted and gives age 0.
            if (td.Ticks >= 0)
            {
                if (DateTime.Compare((DateTime)pickerBirthday.SelectedDate,new DateTime(1800,1,1)) < 0)
                {
                    new MessageWindow()
                        {
                            Topmost = true,
                            TimeOutMs = 3000,
                            Title = Properties.Resources.INVALIDBIRTHDAY,
                            Image = MessageBoxImage.Error,
                            Button = MessageWindowButton.OK,
                            Message = Properties.Resources.INVALIDBIRTH
                        }
                        .Show();

                    pickerBirthday.SelectedDate = null;

                    return;
                }

                var age = td.Days / (double)Utils.DaysIn((AgeEnum)comboBoxAgeType.SelectedIndex);
                // Setting the age text raises textBoxAge_TextChanged, but the age box is not
                // focused here, so no birthday is computed back from it.
                textBoxAge.Text = ((int)age).ToString();
            }
            else
            {
                new MessageWindow()
                    {
                        Topmost = true,
                        TimeOutMs = 3000,
                        Title = Properties.Resources.INVALIDBIRTHDAY,
                        Image = MessageBoxImage.Error,
                        Button = MessageWindowButton.OK,
                        Message = Properties.Resources.FUTUREBIRTHDAY
                    }
                    .Show();

                pickerBirthday.SelectedDate = null;
            }
        }

        /// <summary>
        /// Reacts only to typing by the user. Text set from code while the age box is unfocused
        /// does not feed back into the birthday.
        /// </summary>
        private void textBoxAge_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (textBoxAge.IsFocused)
            {
                ApplyNewBirthdayFromAge();
            }
        }

        /// <summary>
        /// With the age box focused, the typed age is kept and the birthday moves. Otherwise the
        /// birthday is kept and the age is recomputed in the new unit.
        /// </summary>
        private void comboBoxAgeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (textBoxAge.IsFocused)
            {
                ApplyNewBirthdayFromAge();
            }
            else
            {
                if (pickerBirthday.SelectedDate != null)
                {
                    var td = DateTime.Now.Date - pickerBirthday.SelectedDate.GetValueOrDefault();
                    // Strictly positive here, unlike the birthday handler, so a birthday of today
                    // leaves the age text as it is.
                    if (td.Ticks > 0)
                    {
                        var age = td.Days / (double)Utils.DaysIn((AgeEnum)comboBoxAgeType.SelectedIndex);
                        textBoxAge.Text = ((int)age).ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Sets birthday = today - age × days per unit. The picker then recomputes the same whole
        /// age, because (n × d) / d truncates back to n. Text that does not parse, or a span that
        /// takes the date out of range, clears the age box instead.
        /// </summary>
        private void ApplyNewBirthdayFromAge()
        {
            try
            {
                if (textBoxAge.Text.Length > 0)
                {
                    var today = DateTime.Now.Date;
                    var days = int.Parse(textBoxAge.Text) * Utils.DaysIn((AgeEnum)comboBoxAgeType.SelectedIndex);
                    var age = new TimeSpan(days, 0, 0, 0);

                    pickerBirthday.SelectedDate = today - age;
                }
            }
            catch (Exception e)
            {
                textBoxAge.Text = "";
            }
        }

        private void comboBoxGender_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            // Unchecks the toggle button so it does not stay pressed after the click.
            buttonNew.IsChecked = false;

            if (IsNewButton)
            {
                // In New mode the answer is stored for the caller, and the form is cleared while
                // the window stays open.
                var result = new MessageWindow()
                {
                    Title = Properties.Resources.DISCLOSUREDATA,
                    Message = Properties.Resources.DELETEDATA,
                    Image = MessageBoxImage.Question,
                    Button = MessageWindowButton.YesNo,
                    Width = 760,
                    Height = 460
                };
                result.ShowDialog();

                IsNewDisclosureData = result.Result == MessageBoxResult.Yes ? true : false;
                ClearTheForm();
            }
            else
            {
                // In reanalysis mode this button saves the form and closes with Result None, which
                // lets callers tell it apart from OK and Cancel. An ID changed to one that another
                // record holds is refused, as OK refuses it.
                if (_patient.PatientId != textBoxID.Text && SecureSQLite3Interface.GetInstance().IsExistSameID(textBoxID.Text))
                {
                    ShowErrorMessage();
                    return;
                }
                FillPatientInfoFromForm();
                SecureSQLite3Interface.GetInstance().UpdateRecord(_patient);
                Result = MessageBoxResult.None;
                Close();
            }
        }

        /// <summary>
        /// Saves and closes only after the ID checks pass; any failed check returns with the window
        /// still open and nothing written.
        /// </summary>
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            var dbManager = SecureSQLite3Interface.GetInstance();

            if (_isNew)
            {

                // Only a new ID is trimmed and checked for being empty; an existing record's ID is
                // checked only when it differs from the stored one.
                textBoxID.Text = textBoxID.Text.Trim();

                if (textBoxID.Text.Length == 0)
                {
                    new MessageWindow()
                    {
                        Title = Properties.Resources.INSUFFICIENTINFO,
                        Message = Properties.Resources.FILLID,
                        Image = MessageBoxImage.Warning,
                        Button = MessageWindowButton.OK
                    }
                    .ShowDialog();
                    return;
                }

                if (dbManager.IsExistSameID(textBoxID.Text))
                {
                    ShowErrorMessage();
                    return;
                }
            }
            else
            {
                if (_patient.PatientId != textBoxID.Text && dbManager.IsExistSameID(textBoxID.Text))
                {
                    ShowErrorMessage();
                    return;
                }
            }

            FillPatientInfoFromForm();

            // New records are created and existing ones updated, except worklist entries, which
            // are only copied into _patient for the caller.
            if (_isNew)
            {
                dbManager?.CreateRecord(_patient, true);
            }
            else if (!IsWorklistInfo)
            {
                dbManager?.UpdateRecord(_patient);
            }

            // Must be set before Close so the caller can read the flags as soon as the window has
            // closed.
            IsNewButtonClicked = _isNew;
            Result = MessageBoxResult.OK;
            Close();
        }

        /// <summary>
        /// Modal, so the window stays open for the user to change the duplicate ID.
        /// </summary>
        private void ShowErrorMessage()
        {
            new MessageWindow()
            {
                Title = Properties.Resources.INVALIDID,
                Message = Properties.Resources.ANOTHERID,
                Image = MessageBoxImage.Error,
                Button = MessageWindowButton.OK
            }
            .ShowDialog();
        }

        /// <summary>
        /// Leaves _patient as it was given, so Patient returns the original values.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Result = MessageBoxResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// On Enter, the text typed into the date picker is parsed exactly with DateFormat using
        /// the current culture. Text that does not match leaves the selected date unchanged.
        /// </summary>
        private void PART_TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                var textBox = sender as TextBox;
                if (DateTime.TryParseExact(textBox.Text, DateFormat, null, DateTimeStyles.None, out var date))
                {
                    pickerBirthday.SelectedDate = date;
                }
            }
        }

        /// <summary>
        /// Empties a box whose text does not parse as a number and leaves empty text alone. The
        /// TextChanged raised by emptying it therefore stops at once.
        /// </summary>
        private void DiscardTextBoxText(TextBox textBox)
        {
            try
            {
                if (textBox.Text.Length > 0)
                {
                    var num = double.Parse(textBox.Text);
                }
            }
            catch (Exception e)
            {
                textBox.Text = "";
            }
        }

        private void textBoxHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            DiscardTextBoxText(sender as TextBox);
        }

        private void textBoxHeightFt_TextChanged(object sender, TextChangedEventArgs e)
        {
            DiscardTextBoxText(sender as TextBox);
        }

        private void textBoxHeightInch_TextChanged(object sender, TextChangedEventArgs e)
        {
            DiscardTextBoxText(sender as TextBox);
        }

        private void textBoxWeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            DiscardTextBoxText(sender as TextBox);
        }

        /// <summary>
        /// Null and empty are treated as equal; otherwise the comparison is ordinal and
        /// case-sensitive, so "abc" and "ABC" differ.
        /// </summary>
        private bool IsSameText(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1))
            {
                return string.IsNullOrEmpty(s2);
            }

            return s1.Equals(s2);
        }
    }
}
