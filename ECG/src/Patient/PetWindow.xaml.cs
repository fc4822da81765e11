/*
 * Runs a WPF dialog that creates or edits one pet record. Assigning Pet clones the given PetInfo
 * into _pet and fills the form from it; otherwise the form stays in the new-record state that the
 * constructor sets up. Keystroke filters and TextChanged handlers hold each numeric box to a
 * range, and the birthday picker and age box recompute each other. Height and weight are kept in
 * cm and kg, with -1 meaning not set, and are shown in the unit chosen in settings. OK,
 * New/Reanalysis, Cancel and Escape write through SecureSQLite3Interface as needed, set Result and
 * the flags the caller reads, and close the window.
 */
using CommonLibs;
using Database;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ECG.Patient
{
    /// <summary>
    /// PetWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PetWindow : Window
    {
        /// <summary>
        /// True only when the user answered Yes to the disclosure question shown by the New button.
        /// Each New click overwrites it with that answer.
        /// </summary>
        public bool IsNewDisclosureData { get; private set; }
        /// <summary>
        /// Enables the urgent check box, but only when ClearTheForm or FillInTheForm runs. The
        /// constructor's ClearTheForm sees the default false, so set this before assigning Pet for
        /// it to take effect.
        /// </summary>
        public bool IsUrgentCheckBox { get; set; }
        /// <summary>
        /// Copied from _isNew when OK succeeds, so it is true exactly when OK created a new record
        /// rather than updating one.
        /// </summary>
        public bool IsNewButtonClicked { get; private set; }
        /// <summary>
        /// Chooses what buttonNew does. When true, it clears the form for a new entry. When false,
        /// it is labelled REANALYSIS and saves the form and closes with Result None. The label is
        /// reapplied on Load, so setting this after construction still works.
        /// </summary>
        public bool IsNewButton { private get; set; } = true;
        /// <summary>
        /// OK after a successful save, Cancel after Cancel or Escape, and None after Reanalysis or
        /// when the window is closed another way.
        /// </summary>
        public MessageBoxResult Result { get; private set; }
        /// <summary>
        /// Working copy that the form writes into; the caller's object is never touched. It stays
        /// null until Pet is assigned.
        /// </summary>
        private PetInfo _pet = null;
        /// <summary>
        /// True after ClearTheForm and false once FillInTheForm loads a record that has a PetId. It
        /// decides between create and update on OK, and the birth-date fallback.
        /// </summary>
        private bool _isNew = true;
        /// <summary>
        /// Latched: set to true when ID, name, client or birthday differs from _pet at save time,
        /// and never reset here.
        /// </summary>
        public bool IsModifiedMandatory { get; private set; } = false;
        /// <summary>
        /// Latched like IsModifiedMandatory, but for every other field.
        /// </summary>
        public bool IsModifiedComplementary { get; private set; } = false;
        public bool IsFromFileInfo { get; set; } = false;
        /// <summary>
        /// When true, Load disables the urgent box and buttonNew, and OK on an existing record
        /// updates _pet without writing it to the database.
        /// </summary>
        public bool IsWorklistInfo { get; set; } = false;
        /// <summary>
        /// Scale factors default to 1.0 and pass through OnCoerceScaleValue, which replaces NaN
        /// with 1 and raises values below 0.1 to 0.1.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register("ScaleX", typeof(double), typeof(PetWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register("ScaleY", typeof(double), typeof(PetWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Anchored, so the whole typed chunk must be ASCII letters or digits; anything else is
        /// rejected in textBoxID_PreviewTextInput.
        /// </summary>
        private static readonly Regex regexID = new Regex("^[a-zA-Z0-9]+$");
        /// <summary>
        /// Matches any one of the listed punctuation characters; typed text containing one is
        /// rejected for the name boxes.
        /// </summary>
        private static readonly Regex regexName = new Regex(@"[~!@\#$%^&*\()\=+|\\/:;?""<>'{}\[\]`]");
        /// <summary>
        /// Static and rewritten by every constructor from ECGSettings, so all instances share the
        /// latest value. PART_TextBox_PreviewKeyDown uses it to parse typed dates exactly.
        /// </summary>
        public static string DateFormat;
        public PetInfo Pet
        {
            get => _pet;
            set
            {
                // value must not be null, because Clone is called on it. Cloning keeps form edits
                // away from the caller's object, and FillInTheForm then reloads the controls from
                // the copy.
                _pet = value.Clone() as PetInfo;
                FillInTheForm();
            }
        }
        public PetWindow()
        {
            // Shrinks the layout on screens smaller than 1920×1080 and never enlarges it. For
            // example, a 1366-pixel-wide screen gives 1366/1920 ≈ 0.711, while a 2560 screen gives
            // 1.
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080.0);
            // Bindings in the XAML resolve ScaleX and ScaleY against the window itself.
            this.DataContext = this;
            DateFormat = Utils.GetDateFormat(ECGSettings.DateFormat);
            InitializeComponent();
            InitializeTheme();
            // Item order is part of the data format: the selected index is cast straight to
            // AgeEnum, SpeciesEnum and NeuteredEnum. Gender is shifted by one, so index 0
            // (UNKNOWN) maps to a GenderEnum value of -1.
            InitializeCombo(comboBoxAgeType, new[] { Properties.Resources.YEARS, Properties.Resources.WEEKS, Properties.Resources.DAYS });
            InitializeCombo(comboBoxGender, new[] { Properties.Resources.UNKNOWN, Properties.Resources.MAN, Properties.Resources.WOMAN });
            InitializeCombo(comboBoxSpecies, new[] { Properties.Resources.UNKNOWN, Properties.Resources.P_OTHERS, Properties.Resources.P_CANINE, Properties.Resources.P_FELINE });
            InitializeCombo(comboBoxNeutered, new[] { Properties.Resources.UNKNOWN, Properties.Resources.YES, Properties.Resources.NO });
            // Puts every control into its new-record state before any Pet assignment can fill it.
            ClearTheForm();
            // Placement needs ActualWidth and ActualHeight, which are only known after layout, so
            // it waits for Loaded.
            Loaded += PetWindow_Loaded;
        }

        private void PetWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the main window's position and rendered size so the dialog can be centred over
            // it.
            double left = Utils.GetWindowLeft(Application.Current.MainWindow);
            double top = Utils.GetWindowTop(Application.Current.MainWindow);
            double width = Application.Current.MainWindow.RenderSize.Width;
            double height = Application.Current.MainWindow.RenderSize.Height;

            // Centres the scaled size. For example, a main window at left 100 and 1600 wide, with
            // this window 800 wide at scale 1, gives Left = 100 + (1600 − 800) / 2 = 500.
            Left = left + (width - ActualWidth * ScaleX) / 2;
            Top = top + (height - ActualHeight * ScaleY) / 2;

            buttonNew.Content = IsNewButton ? Properties.Resources.NEW : Properties.Resources.REANALYSIS;

            string tail = "(*)";
            // Marks species and body type as required, matching the OK check that rejects index 0
            // for either.
            lbSpecies.Content += tail;
            lbBodyType.Content += tail;

            if (IsWorklistInfo)
            {
                checkBoxUrgent.IsEnabled = false;
                buttonNew.IsEnabled = false;
            }
        }
        /// <summary>
        /// Each combo is bound to a one-column DataTable view with NAME as the display column. It
        /// starts on its first item, which ClearTheForm relies on as the "unknown" default.
        /// </summary>
        private void InitializeCombo(ComboBox combo, string[] list)
        {
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("NAME", typeof(string));

            foreach (var item in list)
            {
                dataTable.Rows.Add(item);
            }
            combo.ItemsSource = dataTable.DefaultView;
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
        /// Dependency-property callbacks are static, so this forwards to the instance method,
        /// letting a subclass override the coercion.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            PetWindow mainWindow = o as PetWindow;

            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PetWindow mainWindow = o as PetWindow;

            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN becomes 1.0. There is no upper bound here; the callers only ever pass values of
            // at most 1.
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Recomputes the scale after a DPI change, using the same screen-size rule as the
        /// constructor.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = Math.Min(1, SystemParameters.PrimaryScreenWidth / 1920.0);
            ScaleY = Math.Min(1, SystemParameters.PrimaryScreenHeight / 1080.0);
        }

        /// <summary>
        /// Adds brushes and images to this.Resources with Add, which throws on a duplicate key, so
        /// this must run only once per window.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        /// <summary>
        /// Registers the same keys as SetDarkTheme, so either theme supplies every resource the
        /// XAML looks up.
        /// </summary>
        private void SetWhiteTheme()
        {
            // 공통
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
            // 공통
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

        private enum ResourceEnum
        {
            ColorBrush, PngImageWhite, PngImageBlack
        }
        /// <summary>
        /// Color entries are parsed from hex strings by BrushConverter. Image entries become pack
        /// URIs into the White or Black resource folder of the ECG assembly, chosen by the enum
        /// value.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    this.Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    this.Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/ECG;component/Resources/Black/" + content));
                    break;
            }
        }
        /// <summary>
        /// Button and check images are shared across themes by key; only the source folder changes,
        /// through blackOrWhite.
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

        private void FillInTheForm()
        {
            // A record without a PetId leaves the form as cleared and keeps _isNew true, so saving
            // it takes the create path.
            if (_pet?.PetId != null)
            {
                _isNew = false;
                checkBoxUrgent.IsEnabled = IsUrgentCheckBox;

                textBoxID.Text = _pet.PetId;
                textBoxLastName.Text = _pet.Name;
                textBoxFirstName.Text = _pet.Client;
                // -1 means not set: an unset age leaves the age box empty and also clears the
                // picker below, even if Birthday holds a value.
                textBoxAge.Text = _pet.Age > -1 ? _pet.Age.ToString() : "";
                FillInTheFormHeight();
                FillInTheFormWeight();
                if (_pet.Age > -1)
                    pickerBirthday.SelectedDate = _pet.Birthday;
                else
                    pickerBirthday.SelectedDate = null;
                comboBoxAgeType.SelectedIndex = (int)_pet.AgeUnit;
                // Reverses the one-step gender offset used when the combo was filled; for example,
                // a Gender of -1 selects index 0.
                comboBoxGender.SelectedIndex = (int)_pet.Gender + 1;
                comboBoxSpecies.SelectedIndex = (int)_pet.Species;
                comboBoxBodyType.SelectedIndex = (int)_pet.BodyType;
                comboBoxNeutered.SelectedIndex = (int)_pet.Neutered;
                textBoxDepartment.Text = _pet.Department;
                textBoxRoomNo.Text = _pet.RoomNum;
                textBoxStudyDescription.Text = _pet.Description;
                textBoxAccessionNo.Text = _pet.AccessNum;
                textBoxReferringPhysician.Text = _pet.Physician;
                checkBoxPacemaker.IsChecked = _pet.Pacemaker;
                checkBoxUrgent.IsChecked = _pet.Urgent;
            }
        }
        /// <summary>
        /// Height is stored in cm. Visibility for feet mode is only partly set here; the rest comes
        /// from the SetHeightBoxVisibility call in the constructor's ClearTheForm.
        /// </summary>
        private void FillInTheFormHeight()
        {
            int ft;
            double inch;
            if (Properties.Settings.Default.generalHeightUnit == (int)HeightEnum.Feet) // 0: cm, 1: inch
            {
                if (_pet.Height > -1)
                {
                    (ft, inch) = Utils.cm2ftinch(_pet.Height);

                    textBoxHeightFt.Text = ft.ToString();
                    // Two decimals only when there is a fraction: 5.5 shows as "5.50", while 6
                    // shows as "6".
                    textBoxHeightInch.Text = (Math.Truncate(inch) < inch) ? inch.ToString("N2") : inch.ToString();
                }
                textBoxHeight.Visibility = Visibility.Collapsed;
                heightUnitLabel1.Visibility = Visibility.Visible;
                heightUnitLabel2.Content = "inch";
            }
            else
            {
                // -1 shows as empty, 170.25 as "170.25" and 170 as "170".
                textBoxHeight.Text = _pet.Height > -1 ? (Math.Truncate(_pet.Height) < _pet.Height) ? _pet.Height.ToString("N2") : _pet.Height.ToString() : "";
                textBoxHeightFt.Visibility = Visibility.Collapsed;
                textBoxHeightInch.Visibility = Visibility.Collapsed;
                heightUnitLabel1.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Weight is stored in kg. The kg text is written first, and pound mode then overwrites it
        /// with the converted value, or with empty text for -1.
        /// </summary>
        private void FillInTheFormWeight()
        {
            textBoxWeight.Text = _pet.Weight > -1 ? (Math.Truncate(_pet.Weight) < _pet.Weight) ? _pet.Weight.ToString("N2") : _pet.Weight.ToString() : "";
            if (Properties.Settings.Default.generalWeightUnit == (int)WeightEnum.Pound) // kg, 1: pound
            {
                if (_pet.Weight > -1)
                {
                    double pound = Utils.kg2pound(_pet.Weight);
                    textBoxWeight.Text = (Math.Truncate(pound) < pound) ? pound.ToString("N2") : pound.ToString();
                }
                else
                    textBoxWeight.Text = "";
                weightUnitLabel.Content = "lbs";
            }
        }
        private void ClearTheForm()
        {
            _isNew = true;
            // Applies the current IsUrgentCheckBox, then resets every field to its empty or
            // first-item default.
            checkBoxUrgent.IsEnabled = IsUrgentCheckBox;
            textBoxID.Clear();
            textBoxLastName.Clear();
            textBoxFirstName.Clear();
            textBoxAge.Clear();
            textBoxHeight.Clear();
            textBoxHeightFt.Clear();
            textBoxHeightInch.Clear();
            // Unlike FillInTheFormHeight, this sets the full visibility and unit label for both
            // height modes.
            SetHeightBoxVisibility();
            textBoxWeight.Clear();
            if (Properties.Settings.Default.generalWeightUnit == (int)WeightEnum.Pound) // kg, 1: pound
            {
                weightUnitLabel.Content = "lbs";
            }
            pickerBirthday.SelectedDate = null;
            comboBoxAgeType.SelectedIndex = (int)AgeEnum.Year;
            comboBoxGender.SelectedIndex = 0;
            comboBoxSpecies.SelectedIndex = 0;
            comboBoxBodyType.SelectedIndex = 0;
            comboBoxNeutered.SelectedIndex = 0;
            textBoxDepartment.Clear();
            textBoxRoomNo.Clear();
            textBoxStudyDescription.Clear();
            textBoxAccessionNo.Clear();
            textBoxReferringPhysician.Clear();
            checkBoxPacemaker.IsChecked = false;
            checkBoxUrgent.IsChecked = false;
            buttonNew.Content = IsNewButton ? Properties.Resources.NEW : Properties.Resources.REANALYSIS;
        }
        private void SetHeightBoxVisibility()
        {
            if (Properties.Settings.Default.generalHeightUnit == (int)HeightEnum.Feet) // 0: cm, 1: inch
            {
                textBoxHeight.Visibility = Visibility.Collapsed;
                textBoxHeightFt.Visibility = Visibility.Visible;
                heightUnitLabel1.Visibility = Visibility.Visible;
                textBoxHeightInch.Visibility = Visibility.Visible;
                heightUnitLabel2.Content = "inch";
            }
            else
            {
                textBoxHeight.Visibility = Visibility.Visible;
                textBoxHeightFt.Visibility = Visibility.Collapsed;
                heightUnitLabel1.Visibility = Visibility.Collapsed;
                textBoxHeightInch.Visibility = Visibility.Collapsed;
                heightUnitLabel2.Content = "cm";
            }
        }

        /// <summary>
        /// The two checks must run before the assignments below; afterwards _pet would already
        /// match the form and no change could be seen.
        /// </summary>
        private void FillPetInfoFromForm()
        {
            // _pet must be non-null here, because every line below dereferences it.
            CheckModificationOfMandatory();
            CheckModificationOfComplementary();

            _pet.PetId = textBoxID.Text;
            _pet.Name = textBoxLastName.Text;
            _pet.Client = textBoxFirstName.Text;
            _pet.Birthday = GetBirthDateFromForm();
            _pet.Age = GetAgeFromForm();
            _pet.Height = GetHeightFromForm();
            _pet.Weight = GetWeightFromForm();
            _pet.AgeUnit = (AgeEnum)comboBoxAgeType.SelectedIndex;
            _pet.Gender = (GenderEnum)(comboBoxGender.SelectedIndex - 1);
            _pet.Species = (SpeciesEnum)comboBoxSpecies.SelectedIndex;
            _pet.BodyType = (PetBodyTypeEnum)comboBoxBodyType.SelectedIndex;
            _pet.Neutered = (NeuteredEnum)comboBoxNeutered.SelectedIndex;
            _pet.Department = textBoxDepartment.Text;
            _pet.RoomNum = textBoxRoomNo.Text;
            _pet.Description = textBoxStudyDescription.Text;
            _pet.AccessNum = textBoxAccessionNo.Text;
            _pet.Physician = textBoxReferringPhysician.Text;
            _pet.Pacemaker = checkBoxPacemaker.IsChecked;
            _pet.Urgent = checkBoxUrgent.IsChecked;
        }
        private void CheckModificationOfMandatory()
        {
            // Text fields are compared through IsSameText, so null and empty count as equal.
            // Birthday goes through GetBirthDateFromForm, whose new-record fallback is the current
            // time.
            if (!IsSameText(_pet.PetId, textBoxID.Text) ||
                !IsSameText(_pet.Name, textBoxLastName.Text) ||
                !IsSameText(_pet.Client, textBoxFirstName.Text) ||
                _pet.Birthday != GetBirthDateFromForm())
            {
                IsModifiedMandatory = true;
            }
        }
        private void CheckModificationOfComplementary()
        {
            // Numeric and enum fields are compared in the same form the save writes: parsed values
            // with -1 for empty, and combo indexes with the gender offset applied.
            if (_pet.Age != GetAgeFromForm() ||
                (int)_pet.AgeUnit != comboBoxAgeType.SelectedIndex ||
                _pet.Height != GetHeightFromForm() ||
                _pet.Weight != GetWeightFromForm() ||
                (int)_pet.Gender != comboBoxGender.SelectedIndex - 1 ||
                (int)_pet.Species != comboBoxSpecies.SelectedIndex ||
                (int)_pet.BodyType != comboBoxBodyType.SelectedIndex ||
                (int)_pet.Neutered != comboBoxNeutered.SelectedIndex ||
                !IsSameText(_pet.Department, textBoxDepartment.Text) ||
                !IsSameText(_pet.RoomNum, textBoxRoomNo.Text) ||
                !IsSameText(_pet.Description, textBoxStudyDescription.Text) ||
                !IsSameText(_pet.AccessNum, textBoxAccessionNo.Text) ||
                !IsSameText(_pet.Physician, textBoxReferringPhysician.Text) ||
                _pet.Pacemaker != checkBoxPacemaker.IsChecked ||
                _pet.Urgent != checkBoxUrgent.IsChecked)
            {
                IsModifiedComplementary = true;
            }
        }

        /// <summary>
        /// An empty picker reads as the stored birth date of an existing record, or as today for a
        /// new one, so a new record saved without a birth date gets the current date as Birthday.
        /// </summary>
        private DateTime GetBirthDateFromForm() => pickerBirthday.SelectedDate != null ? pickerBirthday.SelectedDate.Value : !_isNew ? _pet.Birthday : DateTime.Now;
        /// <summary>
        /// Empty text gives -1 (not set). Non-empty text goes straight to int.Parse with no catch.
        /// </summary>
        private int GetAgeFromForm() => textBoxAge.Text.Length > 0 ? int.Parse(textBoxAge.Text) : -1;
        private double GetHeightFromForm()
        {
            // Starts at -1, so any parse failure caught below also yields "not set".
            double ret = -1;
            try
            {
                if (Properties.Settings.Default.generalHeightUnit == (int)HeightEnum.Feet) // 0: cm, 1: inch
                {
                    int ft = textBoxHeightFt.Text.Length > 0 ? int.Parse(textBoxHeightFt.Text) : 0;
                    double inch = textBoxHeightInch.Text.Length > 0 ? double.Parse(textBoxHeightInch.Text) : 0;
                    // Both boxes empty or zero means no height, not 0 cm. Otherwise
                    // Utils.ftinch2cm converts, for example 5 ft 0 in, with a missing inch part
                    // read as 0.
                    if (ft == 0 && inch == 0)
                        ret = -1;
                    else
                        ret = Utils.ftinch2cm(ft, inch);
                }
                else
                    ret = textBoxHeight.Text.Length > 0 ? double.Parse(textBoxHeight.Text) : -1;
            }
            catch (Exception) { }
            return ret;
        }
        private double GetWeightFromForm()
        {
            try
            {
                // Empty text is -1; a parse failure jumps to the catch, which also returns -1.
                double weight = textBoxWeight.Text.Length > 0 ? double.Parse(textBoxWeight.Text) : -1;
                if (Properties.Settings.Default.generalWeightUnit == (int)WeightEnum.Pound) // kg, 1: pound
                {
                    // The -1 marker is passed through as is so that "not set" is never converted
                    // into a pound value. The kilograms are rounded to the two decimals that the
                    // kilogram text shows, so the pound text of a stored weight reads back as it.
                    if (weight != -1)
                    {
                        return Math.Round(Utils.pound2kg(weight), 2);
                    }
                }
                return weight;
            }
            catch (Exception) { }
            return -1;
        }

        /// <summary>
        /// Rejects a leading 0 into an empty box, any input that would make the text longer than 3
        /// characters after replacing the selection, and any non-digit. For example, with "123" and
        /// nothing selected, typing "4" gives 3 − 0 + 1 = 4 &gt; 3 and is refused.
        /// </summary>
        private void textBoxNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            char[] keyChars = e.Text.ToCharArray();
            bool isZeroContinue = keyChars[0] == '0' && textBox.Text.Length == 0;
            bool isLengthOver = textBox.Text.Length - textBox.SelectionLength + 1 > 3;
            if ((isZeroContinue || isLengthOver))
                e.Handled = true;
            else
            {
                foreach (var c in keyChars)
                {
                    if (!char.IsDigit(c))
                    {
                        e.Handled = true;
                        break;
                    }
                }
            }
        }
        private void textBoxHeightMeter_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Checks the text that Utils.PreviewText builds from the box and the typed input, so
            // the whole candidate value is tested rather than the single keystroke.
            string str = Utils.PreviewText(sender as TextBox, e.Text);
            e.Handled = !IsValidHeightMeter(str);
        }
        /// <summary>
        /// At most two decimals and a range of 0 to 518.13. Text that double.Parse rejects, such as
        /// a lone ".", fails through the catch.
        /// </summary>
        private bool IsValidHeightMeter(string str)
        {
            try
            {
                var divisions = str.Split('.');
                if (divisions.Length > 1 && divisions[1].Length > 2)
                    return false;

                double height = double.Parse(str);
                return height >= 0 && height <= 518.13;
            }
            catch (Exception) { return false; }
        }
        private void textBoxHeightFt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string str = Utils.PreviewText(sender as TextBox, e.Text);
            e.Handled = !IsValidHeightFt(str);
        }
        private bool IsValidHeightFt(string str)
        {
            try
            {
                int ft = int.Parse(str);
                // Whole feet from 0 to 16; a fractional or non-numeric entry fails int.Parse and
                // is refused.
                return ft >= 0 && ft <= 16;
            }
            catch (Exception) { return false; }
        }
        private void textBoxHeightInch_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string str = Utils.PreviewText(sender as TextBox, e.Text);
            e.Handled = !IsValidHeightInch(str);
        }
        private bool IsValidHeightInch(string str)
        {
            try
            {
                var divisions = str.Split('.');
                if (divisions.Length > 1 && divisions[1].Length > 2)
                    return false;

                double inch = double.Parse(str);
                // The inch part stays below one foot (0 to 11.99), with at most two decimals.
                return inch >= 0 && inch <= 11.99;
            }
            catch (Exception) { return false; }
        }
        private void textBoxWeight_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string str = Utils.PreviewText(sender as TextBox, e.Text);
            e.Handled = !IsValidWeight(str);
        }
        private bool IsValidWeight(string str)
        {
            try
            {
                var divisions = str.Split('.');
                if (divisions.Length > 1 && divisions[1].Length > 2)
                    return false;

                double weight = double.Parse(str);
                // The range depends on the display unit: 0–500 in kg mode and 0–1102 in pound
                // mode, each with at most two decimals.
                if (Properties.Settings.Default.generalWeightUnit == (int)WeightEnum.Kilogram) // kg, 1: pound
                    return weight >= 0 && weight <= 500;
                else
                    return weight >= 0 && weight <= 1102;
            }
            catch (Exception) { return false; }
        }
        private void textBoxID_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Blocks Space at the key level, in addition to the regex filter on typed text.
            if (e.Key == Key.Space)
                e.Handled = true;
        }
        private void textBoxID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!regexID.IsMatch(e.Text))
                e.Handled = true;
            base.OnPreviewTextInput(e);
        }
        private void textBoxName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (regexName.IsMatch(e.Text))
                e.Handled = true;
            base.OnPreviewTextInput(e);
        }
        /// <summary>
        /// Setting SelectedDate to null below re-raises this event, and this early return ends that
        /// second pass.
        /// </summary>
        private void pickerBirthday_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (pickerBirthday.SelectedDate == null) { return; }

            DateTime now = DateTime.Now;
            now = now.Date;
            // Measured from today's midnight, so a birthday of today gives zero ticks and an age
            // of 0, which is accepted.
            TimeSpan? diff = now - pickerBirthday.SelectedDate;
            if (diff.Value.Ticks >= 0)
            {
                // Dates before 1 January 1800 are refused with a self-closing message after 3
                // seconds, and the picker is cleared.
                if (DateTime.Compare(pickerBirthday.SelectedDate.Value, new DateTime(1800, 1, 1)) < 0)
                {
                    new MessageWindow()
                    {
                        Topmost = true,
                        TimeOutMs = 3000,
                        Title = Properties.Resources.INVALIDBIRTHDAY,
                        Image = MessageBoxImage.Error,
                        Button = MessageWindowButton.OK,
                        Message = Properties.Resources.INVALIDBIRTH
                    }.Show();
                    pickerBirthday.SelectedDate = null;
                    return;
                }

                // Whole days divided by the days per unit of the selected age type, using integer
                // division, so partial units are truncated.
                int days = diff.Value.Days / Utils.DaysIn((AgeEnum)comboBoxAgeType.SelectedIndex);
                // The age box isn't focused at this point, so its TextChanged handler won't push a
                // birthday back, which prevents a feedback loop.
                textBoxAge.Text = days.ToString();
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
                }.Show();
                pickerBirthday.SelectedDate = null;
            }
        }
        private void textBoxAge_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only user typing, detected through focus, drives the birthday. Programmatic writes
            // from the picker are ignored.
            if (textBoxAge.IsFocused)
                ApplyNewBirthdayFromAge();
        }
        private void comboBoxAgeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the user is in the age box, the typed age is kept and the birthday moves.
            // Otherwise the birthday is kept and the age is recounted in the new unit, but only
            // for a birthday before today.
            if (textBoxAge.IsFocused)
            {
                ApplyNewBirthdayFromAge();
            }
            else if (pickerBirthday.SelectedDate != null)
            {
                DateTime now = DateTime.Now;
                now = now.Date;
                TimeSpan? diff = now - pickerBirthday.SelectedDate;
                if (diff.Value.Ticks > 0)
                {
                    int days = diff.Value.Days / Utils.DaysIn((AgeEnum)comboBoxAgeType.SelectedIndex);
                    textBoxAge.Text = days.ToString();
                }
            }
        }
        private void ApplyNewBirthdayFromAge()
        {
            try
            {
                if (textBoxAge.Text.Length > 0)
                {
                    DateTime now = DateTime.Now.Date;
                    // Age times the days per unit, subtracted from today's midnight. Unparsable
                    // text lands in the catch, which empties the age box.
                    int dayGap = (int.Parse(textBoxAge.Text) * Utils.DaysIn((AgeEnum)comboBoxAgeType.SelectedIndex));
                    TimeSpan ts = new TimeSpan(dayGap, 0, 0, 0);
                    pickerBirthday.SelectedDate = now - ts;
                }
            }
            catch (Exception) { textBoxAge.Text = ""; }
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            // Pops the button back out so it never stays shown as pressed.
            buttonNew.IsChecked = false;
            if (IsNewButton)
            {
                MessageWindow messageWindow = new MessageWindow
                {
                    Title = Properties.Resources.DISCLOSUREDATA,
                    Message = Properties.Resources.DELETEDATA,
                    Image = MessageBoxImage.Question,
                    Button = MessageWindowButton.YesNo,
                    Width = 760,
                    Height = 460,
                };
                // Modal, so the answer is available on the next line. The form is cleared whatever
                // the answer, and only IsNewDisclosureData records it.
                messageWindow.ShowDialog();

                IsNewDisclosureData = messageWindow.Result == MessageBoxResult.Yes;
                ClearTheForm();
            }
            else
            {
                // Reanalysis saves the form over the existing record without the ID checks that OK
                // performs, and closes with Result None.
                FillPetInfoFromForm();
                SecureSQLite3Interface.GetInstance().UpdateRecord(_pet);

                Result = MessageBoxResult.None;
                this.Close();
            }
        }
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            SecureSQLite3Interface sqlInterface = SecureSQLite3Interface.GetInstance();
            if (_isNew)
            {
                // 펫정보 추가(신규)의 경우
                textBoxID.Text = textBoxID.Text.Trim();
                // A new record needs an ID and a non-first species and body type, the fields
                // marked with "(*)".
                if (textBoxID.Text.Length == 0 || comboBoxSpecies.SelectedIndex == 0 || comboBoxBodyType.SelectedIndex == 0)
                {
                    new MessageWindow
                    {
                        Title = Properties.Resources.P_INSUFFICIENTINFO,
                        Message = Properties.Resources.P_FILLINFO,
                        Image = MessageBoxImage.Warning,
                        Button = MessageWindowButton.OK
                    }.ShowDialog();
                    return;
                }
                // Duplicate IDs are refused before anything is written, and the window stays open
                // for correction.
                if (sqlInterface.IsExistSameID(textBoxID.Text))
                {
                    ShowErrorMessage();
                    return;
                }
            }
            else
            {
                // 펫정보 수정(업데이트)의 경우
                if (_pet.PetId != textBoxID.Text && sqlInterface.IsExistSameID(textBoxID.Text))
                {
                    ShowErrorMessage();
                    return;
                }
            }
            // Copies the form into _pet and sets the modification flags before the database write.
            FillPetInfoFromForm();
            if (_isNew)  // 환자정보 추가(신규)의 경우
            {
                // New records are created, and the second argument is passed as true.
                sqlInterface?.CreateRecord(_pet, true);
            }
            else        // 환자정보 수정(업데이트)의 경우
            {
                // Worklist entries are changed only in the _pet copy, which the caller can read
                // back through Pet; they are not written to the database here.
                if (!IsWorklistInfo)
                {
                    sqlInterface?.UpdateRecord(_pet);
                }
            }
            // Recorded before closing, because the caller reads these flags after the dialog
            // returns.
            IsNewButtonClicked = _isNew;
            Result = MessageBoxResult.OK;
            this.Close();
        }
        private void ShowErrorMessage()
        {
            new MessageWindow()
            {
                Title = Properties.Resources.INVALIDID,
                Message = Properties.Resources.ANOTHERID,
                Image = MessageBoxImage.Error,
                Button = MessageWindowButton.OK
            }.ShowDialog();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            this.Close();
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Result = MessageBoxResult.Cancel;
                this.Close();
            }
        }
        /// <summary>
        /// Handles Enter in the date picker's text part. The text must match DateFormat exactly; if
        /// it doesn't, nothing changes.
        /// </summary>
        private void PART_TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                TextBox textBox = sender as TextBox;
                if (DateTime.TryParseExact(textBox.Text, DateFormat, null, DateTimeStyles.None, out DateTime date))
                    pickerBirthday.SelectedDate = date;
            }
        }
        /// <summary>
        /// Empties the box when its text isn't a number, which catches text that got past the
        /// PreviewTextInput filters. Clearing raises TextChanged again, and the empty text then
        /// skips the parse.
        /// </summary>
        private void DiscardTextBoxText(TextBox textBox)
        {
            double tempInput;
            try
            {
                if (textBox.Text.Length > 0)
                    tempInput = double.Parse(textBox.Text);
            }
            catch (Exception) { textBox.Text = ""; }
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
        /// Null and empty are treated as equal. Otherwise it is an exact, case-sensitive
        /// comparison: null against "" is the same, while "a" against null is different.
        /// </summary>
        private bool IsSameText(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1))
            {
                if (string.IsNullOrEmpty(s2))
                    return true;
                else
                    return false;
            }
            if (s1.Equals(s2))
                return true;
            else
                return false;
        }
        private void comboBoxGender_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void comboBoxSpecies_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
