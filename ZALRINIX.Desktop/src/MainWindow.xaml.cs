/*
 * Runs the application's main window. A side menu of thirteen toggle buttons decides which page
 * mainFrame shows and which header page the annucicator frame shows, in both the regular build and
 * the vet build chosen by App.IsVet. At startup the window either signs in an anonymous
 * administrator or waits for the login window, and then opens the configured start page. Pages
 * report back through events wired here, such as preview, review, worklist, retry-queue and
 * print-enable requests. Before pages that lock the menu, its state is saved in _enabled, _checked
 * and _prevPage, and those pages hand it back through GoBack.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ECG;
using ECG.Print;
using Database;
using CommonLibs;
using System.Windows.Media;
using System.Windows.Input;
using ZALRINIX.Desktop.Properties;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace ZALRINIX.Desktop
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Log lines written when the window loads and when it closes.
        /// </summary>
        private const string ZALRINIX_DESKTOP_START = "ZALRINIX.Desktop Application launched.";
        private const string ZALRINIX_DESKTOP_END = "ZALRINIX.Desktop Application closed.";
        /// <summary>
        /// Table name whose record count decides whether a login is needed: zero users means
        /// anonymous sign-in.
        /// </summary>
        private const string USERTABLE = "UserTable";
        private const string USERLOGGEDOUT = " logged out.";
        private const string SHUTDOWN_TIMER = "Shutdown timer invoked.";

        /// <summary>
        /// Values of ECGSettings.StartOption that GotoStartOption turns into a menu page; any other
        /// value opens the home window instead.
        /// </summary>
        private const int StartOptionECG = 1;
        private const int StartOptionFileList = 2;
        private const int StartOptionPatient = 3;
        private const int StartOptionWorkList = 4;

        private LoginWindow _loginWindow;
        /// <summary>
        /// Index order matters: _enabled and _checked are parallel arrays over this array, so index
        /// 1 is TBEcg and index 4 is TBFile, as the preview methods assume. The field is static, so
        /// every MainWindow instance shares it.
        /// </summary>
        private static UniversalButton[] _menuButtons;
        /// <summary>
        /// Last view mode chosen for the ECG page; mainWindow_KeyDown reads it to route function
        /// keys to the ECG page or to the disclosure page.
        /// </summary>
        private ECGViewMode _ecgViewMode;
        /// <summary>
        /// Saved enabled and checked flags of each menu button, in _menuButtons order. They stay
        /// null until BackupMenuStatus or RecordingStatus first fills them, and RestoreMenuStatus
        /// does nothing while either is null.
        /// </summary>
        private bool[] _enabled;
        private bool[] _checked;
        /// <summary>
        /// Page shown before the last menu action; GoBack puts it back into mainFrame.
        /// </summary>
        private object _prevPage;

        /// <summary>
        /// One instance of each header page is kept and reused, so the ECG header keeps its
        /// ViewSelected subscription and its button state across navigations.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private readonly ECGPageAnnuciator _ecgAnnuciator = new ECGPageAnnuciator();
        private readonly ECGReviewAnnuciator _ecgReviewAnnuciator = new ECGReviewAnnuciator();
        private readonly VetECGReviewAnnuciator _vetECGReviewAnnuciator = new VetECGReviewAnnuciator();

        public double ScaleX
        {
            // Horizontal layout scale, with 1920 pixels of primary-screen width counting as 1.0;
            // the side menu width is multiplied by it.
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        /// <summary>
        /// Static coercion callback of both scale properties; it forwards to the overridable
        /// instance method and leaves the value unchanged for any other owner.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            if (o is MainWindow mainWindow)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is MainWindow mainWindow)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// A NaN scale becomes 1.0, and anything below 0.1 is raised to 0.1, so a zero-sized screen
        /// cannot collapse the layout. For example, 0.05 becomes 0.1 and 1.333 passes through.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        /// <summary>
        /// Recomputes both scales against the 1920 by 1080 reference whenever the window moves to a
        /// monitor with another DPI.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ScaleX = SystemParameters.PrimaryScreenWidth / 1920;
            ScaleY = SystemParameters.PrimaryScreenHeight / 1080;
        }

        /// <summary>
        /// Both properties default to 1 and share the same changed and coerce callbacks.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register(nameof(ScaleX), typeof(double), typeof(MainWindow), new UIPropertyMetadata((double)1, OnScaleValueChanged, OnCoerceScaleValue));
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Register(nameof(ScaleY), typeof(double), typeof(MainWindow), new UIPropertyMetadata((double)1, OnScaleValueChanged, OnCoerceScaleValue));

        public MainWindow()
        {
            // The ECG module must be loaded first, because the constructor's later steps and the
            // pages it creates use ECGModule state.
            ECGModule.Load(App.IsVet);

            // Scales are set before InitializeComponent so that the XAML reads real values when it
            // is built. For a 2560 by 1440 screen, both become about 1.333.
            ScaleX = SystemParameters.PrimaryScreenWidth / 1920;
            ScaleY = SystemParameters.PrimaryScreenHeight / 1080;
            InitializeComponent();
            // Theme resources are added after the XAML is loaded and before any page is created.
            InitializeTheme();

            _menuButtons = new UniversalButton[13]
            {
                TBMenu,
                TBEcg,
                TBPatient,
                TBWorklist,
                TBFile,
                TBPrint,
                TBPrintSetup,
                TBSetup,
                TBHelp,
                TBContact,
                TBLock,
                TBLogout,
                TBExit
            };

            // The default printer is chosen once at construction, before any print page can open.
            PrintSetupPage.SetDefualtPrinter();
            // The clock label is refreshed once a second by TimerTick.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += TimerTick;
            _timer.Start();

            // Buttons on the ECG header page switch between the ECG and disclosure views through
            // ECGViewSelectionHandler.
            _ecgAnnuciator.ECGViewSelected += new ECGPageAnnuciator.ViewSelectionHandler(ECGViewSelectionHandler);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Write(ZALRINIX_DESKTOP_START);

            // With single sign-on, or with no users stored at all, no login is asked for: an
            // anonymous administrator with the system password is created, logout is disabled, and
            // the start page opens at once. Otherwise the login window opens, and EnterOrLeave
            // continues from there.
            if (ECGSettings.IsSingleSignOn || ECGModule.DB.ReadRecordCountFrom(USERTABLE, null) == 0)
            {
                Log.Write("Anonymous User logged in.");
                ECGModule.User = new User
                {
                    Role = UserRoleEnum.Administrator,
                    Password = Utils.GetSystemPassword()
                };
                TBLogout.IsEnabled = false;

                GotoStartOption(ECGSettings.StartOption);
            }
            else
            {
                _loginWindow = new LoginWindow();
                _loginWindow.Selected += EnterOrLeave;
                _loginWindow.Show();
            }

            // Standby and shutdown timeouts from the peripheral monitor are subscribed in both
            // branches; Window_Closed removes the same handlers.
            var pm = PeripheralsMonitor.GetInstance();
            pm.ElapesedStandbyTime += ElapsedStandbyTime;
            pm.ElapesedShutDownTime += ElapesedShutDownTime;
        }

        /// <summary>
        /// Unsubscribes from the monitor singleton so that it holds no reference to this window,
        /// stops the clock and unloads the ECG module before logging the close.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            var pm = PeripheralsMonitor.GetInstance();
            pm.ElapesedStandbyTime -= ElapsedStandbyTime;
            pm.ElapesedShutDownTime -= ElapesedShutDownTime;

            _timer.Stop();
            ECGModule.Unload();
            Log.Write(ZALRINIX_DESKTOP_END);
        }

        /// <summary>
        /// Closing this window shuts down the whole application, even when other windows such as
        /// the login or lock window are still open.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The format is read from settings on every tick, so a date-format change shows within one
        /// second.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            var tmpFormat = Utils.GetDateTimeFormat(ECGSettings.DateFormat);
            appDatetime.Content = DateTime.Now.ToString(tmpFormat);
        }

        /// <summary>
        /// Overload used by the header page's ViewSelected event, which passes no work order.
        /// </summary>
        public void ECGViewSelectionHandler(ECGViewMode viewMode)
        {
            ECGViewSelectionHandler(viewMode, null);
        }

        /// <summary>
        /// In the vet build every request goes to the vet handler, which is called with a null
        /// order. Otherwise the ECG header is shown, the mode is stored for key routing, and a new
        /// page for that mode is created and wired to this window's handlers.
        /// </summary>
        public void ECGViewSelectionHandler(ECGViewMode viewMode, WorklistItem order)
        {
            if (App.IsVet)
            {
                VetECGViewSelectionHandler(viewMode, null);
                return;
            }
            annucicator.Navigate(_ecgAnnuciator);
            _ecgViewMode = viewMode;

            if (viewMode == ECGViewMode.DisclosureMode)
            {
                // The two flags tell the header which of its view buttons is active: here the
                // disclosure button is set, and in the else branch the ECG button is set.
                _ecgAnnuciator.SetButtonStatus(false, true);

                DisclosurePage disclosurePage = new DisclosurePage()
                {
                    Patient = ECGModule.Patient,
                    WorkOrder = order
                };
                disclosurePage.SetEnable += SetPrintMenuEnable;
                disclosurePage.PreviewHandler += GotoECGPreviewPage;
                disclosurePage.retryQueue.PageOpened += GotoRetryQueuePage;
                mainFrame.Navigate(disclosurePage);
            }
            else
            {
                _ecgAnnuciator.SetButtonStatus(true, false);

                ECGPage ecgPage = new ECGPage
                {
                    Patient = ECGModule.Patient,
                    WorkOrder = order
                };
                ecgPage.SetEnable += SetPrintMenuEnable;
                ecgPage.RecordingHandler += RecordingStatus;
                ecgPage.PreviewHandler += GotoECGPreviewPage;
                ecgPage.WorklistHandler += GotoWorklistPage;
                ecgPage.ReviewHandler += GotoECGReviewPage;
                ecgPage.retryQueue.PageOpened += GotoRetryQueuePage;
                mainFrame.Navigate(ecgPage);
            }

            // Header buttons are re-enabled because preview pages disable them.
            _ecgAnnuciator.SetButtonEnabled(true);
        }

        /// <summary>
        /// The vet twins of the ECG and disclosure pages, for the pet of the module.
        /// </summary>
        private void VetECGViewSelectionHandler(ECGViewMode viewMode, PetWorklistItem order)
        {
            // Same flow as the regular handler, but the pages get ECGModule.Pet and route preview
            // and review to the vet methods. The header status is given as a pair of booleans
            // worked out from the mode instead of a branch per mode.
            annucicator.Navigate(_ecgAnnuciator);
            _ecgViewMode = viewMode;
            _ecgAnnuciator.SetButtonStatus(viewMode != ECGViewMode.DisclosureMode, viewMode == ECGViewMode.DisclosureMode);
            if (viewMode == ECGViewMode.DisclosureMode)
            {
                var disclosurePage = new VetDisclosurePage { Pet = ECGModule.Pet, WorkOrder = order };
                disclosurePage.SetEnable += SetPrintMenuEnable;
                disclosurePage.PreviewHandler += GotoVetECGPreviewPage;
                disclosurePage.retryQueue.PageOpened += GotoRetryQueuePage;
                mainFrame.Navigate(disclosurePage);
            }
            else
            {
                var ecgPage = new VetECGPage { Pet = ECGModule.Pet, WorkOrder = order };
                ecgPage.SetEnable += SetPrintMenuEnable;
                ecgPage.RecordingHandler += RecordingStatus;
                ecgPage.PreviewHandler += GotoVetECGPreviewPage;
                ecgPage.WorklistHandler += GotoWorklistPage;
                ecgPage.ReviewHandler += GotoVetECGReviewPage;
                ecgPage.retryQueue.PageOpened += GotoRetryQueuePage;
                mainFrame.Navigate(ecgPage);
            }
            _ecgAnnuciator.SetButtonEnabled(true);
        }

        /// <summary>
        /// Starts a new vet exam: the module's data stores are cleared first so that no samples
        /// from a previous exam carry over, then the pet is set and the ECG button alone is
        /// checked.
        /// </summary>
        private void GotoVetExaminationPage(PetInfo info, PetWorklistItem order)
        {
            ECGModule.DStore.Clear();
            ECGModule.EStore.Clear();
            ECGModule.Pet = info;

            VetECGViewSelectionHandler(ECGViewMode.ECGMode, order);
            UncheckedMenuWithout(TBEcg);
        }

        /// <summary>
        /// Opens the vet review page in seven-channel mode, with the pet's full study collection
        /// read from the database and only the given study preselected. UncheckedMenuWithout(null)
        /// then clears every menu check.
        /// </summary>
        private void GotoVetECGReviewPage(PetInfo info, Study study)
        {
            ECGModule.Pet = info;
            annucicator.Navigate(_vetECGReviewAnnuciator);
            _vetECGReviewAnnuciator.SetButtonStatus(VetECGReviewMode.SevenChannel);

            var page = new VetECGReviewPage
            {
                Annuciator = _vetECGReviewAnnuciator,
                ViewMode = VetECGReviewMode.SevenChannel,
                Pet = info,
                Collection = ECGModule.DB.ReadStudyCollection(info.Key, ECGSettings.DateFormat),
                SelectedFileList = new List<StudyListItem> { new StudyListItem { Id = study.Id, Period = study.Period, FileName = study.RecordFile } }
            };
            page.SetEnable += SetPrintMenuEnable;
            page.retryQueue.PageOpened += GotoRetryQueuePage;
            mainFrame.Navigate(page);
            UncheckedMenuWithout(null);
        }

        /// <summary>
        /// Does nothing when the recording file is missing. The menu state is saved with the ECG
        /// button forced on, so that GoBack returns to the ECG view checked. Review and worklist
        /// jumps are wired only when studyId is greater than 0, that is, when the file belongs to a
        /// stored study.
        /// </summary>
        private void GotoVetECGPreviewPage(PetInfo info, FileListItem file, int studyId, VetECGPreviewPage.RunMode mode)
        {
            if (!File.Exists(file.FileName))
                return;

            BackupMenuStatus(TBEcg);
            _checked[1] = true;

            var page = new VetECGPreviewPage
            {
                Pet = info,
                File = file,
                StudyId = studyId,
                Enabled = _enabled,
                Checked = _checked,
                PrevPage = mainFrame.Content,
                Execute = mode
            };
            page.GoBack += GoBack;
            page.SetEnable += SetPrintMenuEnable;
            page.retryQueue.PageOpened += GotoRetryQueuePage;
            if (studyId > 0)
            {
                page.WorklistHandler += GotoWorklistPage;
                page.ReviewHandler += GotoVetECGReviewPage;
            }
            mainFrame.Navigate(page);

            // While a preview is open, only Print Setup stays enabled in the menu, and the ECG
            // header buttons are disabled until GoBack re-enables them.
            AllMenuDisableWithout(TBPrintSetup);
            _ecgAnnuciator.SetButtonEnabled(false);
        }

        /// <summary>
        /// Clears the module's data stores before setting the patient, so that the new exam starts
        /// empty; order stays null when the exam does not come from a worklist.
        /// </summary>
        private void GotoExaminationPage(PatientInfo info, WorklistItem order = null)
        {
            ECGModule.DStore.Clear();
            ECGModule.EStore.Clear();
            ECGModule.Patient = info;
            // In vet mode the exam starts with no pet chosen, so that the vet page asks for one.
            if (App.IsVet)
                ECGModule.Pet = new PetInfo();

            ECGViewSelectionHandler(ECGViewMode.ECGMode, order);
            UncheckedMenuWithout(TBEcg);
        }

        /// <summary>
        /// Overload reached from the patient list, which supplies the collection and the selected
        /// files itself.
        /// </summary>
        private void GotoECGReviewPage(PatientInfo info, StudyCollection collection, List<StudyListItem> fileList)
        {
            ECGModule.Patient = info;
            ECGReviewSelectionHandler(ECGReviewMode.ListMode, collection, fileList);
        }

        /// <summary>
        /// Overload reached from a recording page: the patient's whole study collection is read
        /// again, and a one-item list built from the study is passed as the selection.
        /// </summary>
        private void GotoECGReviewPage(PatientInfo info, Study study)
        {
            ECGModule.Patient = info;
            var studyCollection = ECGModule.DB.ReadStudyCollection(info.Key, ECGSettings.DateFormat);

            var tmpStudyList = new List<StudyListItem>
            {
                new StudyListItem
                {
                    Id = study.Id,
                    Period = study.Period,
                    FileName = study.RecordFile,
                },
            };

            ECGReviewSelectionHandler(ECGReviewMode.ListMode, studyCollection, tmpStudyList);
        }

        /// <summary>
        /// Does nothing when the file is missing. The snapshot marks the menu button to return to:
        /// in File mode TBFile (index 4), otherwise TBEcg (index 1). The page receives the arrays
        /// and the current page so that GoBack can restore both.
        /// </summary>
        private void GotoECGPreviewPage(PatientInfo info, FileListItem file, int studyId, ECGPreviewPage.RunMode mode)
        {
            if (!File.Exists(file.FileName))
                return;

            if (mode == ECGPreviewPage.RunMode.File)
            {
                BackupMenuStatus(TBFile);
                _checked[4] = true;
            }
            else
            {
                BackupMenuStatus(TBEcg);
                _checked[1] = true;
            }

            var page = new ECGPreviewPage
            {
                Patient = info,
                File = file,
                StudyId = studyId,
                Enabled = _enabled,
                Checked = _checked,
                PrevPage = mainFrame.Content,
                Execute = mode
            };
            page.GoBack += GoBack;
            page.SetEnable += SetPrintMenuEnable;
            page.retryQueue.PageOpened += GotoRetryQueuePage;

            // Only previews of a stored study (studyId > 0) can jump to the worklist or to review.
            if (studyId > 0)
            {
                page.WorklistHandler += GotoWorklistPage;
                page.ReviewHandler += GotoECGReviewPage;
            }
            mainFrame.Navigate(page);

            AllMenuDisableWithout(TBPrintSetup);
            _ecgAnnuciator.SetButtonEnabled(false);
        }

        /// <summary>
        /// Shows the review header in the given mode and a review page for ECGModule.Patient, so
        /// callers must set the patient first. Every menu check is then cleared, because review has
        /// no button of its own.
        /// </summary>
        public void ECGReviewSelectionHandler(ECGReviewMode viewMode, StudyCollection collection, List<StudyListItem> fileList)
        {
            annucicator.Navigate(_ecgReviewAnnuciator);
            _ecgReviewAnnuciator.SetButtonStatus(viewMode);

            var page = new ECGReviewPage
            {
                Annuciator = _ecgReviewAnnuciator,
                ViewMode = viewMode,
                Patient = ECGModule.Patient,
                Collection = collection,
                SelectedFileList = fileList
            };
            page.SetEnable += SetPrintMenuEnable;
            page.retryQueue.PageOpened += GotoRetryQueuePage; ;
            mainFrame.Navigate(page);

            UncheckedMenuWithout(null);
        }

        /// <summary>
        /// Pages call this to turn the Print button on or off as they gain or lose printable
        /// content; the button's state image is refreshed and focus moves to the file button.
        /// </summary>
        private void SetPrintMenuEnable(bool enable)
        {
            TBPrint.IsEnabled = enable;
            TBPrint.ShowStateImage();
            TBFile.Focus();
        }

        /// <summary>
        /// When recording starts, each button's enabled and checked flags are saved and all buttons
        /// and the ECG header are disabled, so that no navigation happens mid-recording. When it
        /// stops, the work runs through the window's dispatcher: every button is re-enabled and
        /// unchecked, ECG is checked again, Print is disabled, and Logout stays off under the same
        /// anonymous-login condition as Window_Loaded.
        /// </summary>
        private void RecordingStatus(bool isRecording)
        {
            if (isRecording)
            {
                _enabled = new bool[_menuButtons.Length];
                _checked = new bool[_menuButtons.Length];

                var i = 0;
                foreach (var button in _menuButtons)
                {
                    _enabled[i] = button.IsEnabled;
                    _checked[i] = button.IsChecked;
                    i++;
                    button.IsEnabled = false;
                }

                _ecgAnnuciator.IsEnabled = false;
            }
            else
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    _ecgAnnuciator.IsEnabled = true;
                    foreach (var button in _menuButtons)
                    {
                        button.IsEnabled = true;
                        button.IsChecked = false;
                    }
                    TBEcg.IsChecked = true;
                    TBPrint.IsEnabled = false;
                    if (ECGSettings.IsSingleSignOn || ECGModule.DB.ReadRecordCountFrom(USERTABLE, null) == 0)
                    {
                        TBLogout.IsEnabled = false;
                    }
                }));
            }
        }

        #region Widndow basic, Coloring, ECGModule event handler
        /// <summary>
        /// Picks the dark or the light resource set once, from the system setting read through
        /// Utils.IsDarkMode.
        /// </summary>
        private void InitializeTheme()
        {
            if (Utils.IsDarkMode())
                SetDarkTheme();
            else
                SetWhiteTheme();
        }

        /// <summary>
        /// Kind of resource that AddResource builds: a brush from a color string, or a PNG from the
        /// white or black asset folder.
        /// </summary>
        private enum ResourceEnum
        {
            ColorBrush,
            PngImageWhite,
            PngImageBlack
        }

        /// <summary>
        /// Converts content and stores it in the window's resource dictionary under name, where the
        /// XAML looks it up. Image files are resolved as pack URIs inside the application's
        /// Assets/White or Assets/Black folder; any other enum value adds nothing.
        /// </summary>
        private void AddResource(ResourceEnum resource, string name, string content)
        {
            switch (resource)
            {
                case ResourceEnum.ColorBrush:
                    Resources.Add(name, new BrushConverter().ConvertFrom(content));
                    break;
                case ResourceEnum.PngImageWhite:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/White/" + content));
                    break;
                case ResourceEnum.PngImageBlack:
                    Resources.Add(name, new ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/Black/" + content));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Both themes define the same three brush keys and the same icon keys, so the XAML finds
        /// every key whichever theme is active.
        /// </summary>
        private void SetWhiteTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "ZALRINIXColor", "#61aaf5");
            AddResource(ResourceEnum.ColorBrush, "TextColor", "#758fa9");
            AddResource(ResourceEnum.ColorBrush, "SideMenuBkBrush", "#eaf0f5");
            AddIconImages(ResourceEnum.PngImageWhite);
        }

        private void SetDarkTheme()
        {
            AddResource(ResourceEnum.ColorBrush, "ZALRINIXColor", "#ffa200");
            AddResource(ResourceEnum.ColorBrush, "TextColor", "#cbd2e6");
            AddResource(ResourceEnum.ColorBrush, "SideMenuBkBrush", "#1c202a");
            AddIconImages(ResourceEnum.PngImageBlack);
        }

        /// <summary>
        /// Adds the frame images and four icons per menu button. The key suffixes map to files: EU
        /// to the default image, EC to the selected image, O to the hover image and D to the
        /// disabled image. The minimize EC key reuses the hover file.
        /// </summary>
        private void AddIconImages(ResourceEnum blackOrWhite)
        {
            AddResource(blackOrWhite, "CornerImage", "board-84-x-56.png");
            AddResource(blackOrWhite, "MenuBarBkBrush", "menu-bar-84-x-1024.png");
            AddResource(blackOrWhite, "TopBarBkImage", "top-bar-1836-x-56.png");
            AddResource(blackOrWhite, "TopBarBkBrush", "bar-1836-x-64.png");

            //Side MenuBar
            AddResource(blackOrWhite, "MenuIconEU", "menu-icon-default.png");
            AddResource(blackOrWhite, "MenuIconEC", "menu-icon-select.png");
            AddResource(blackOrWhite, "MenuIconO", "menu-icon-over.png");
            AddResource(blackOrWhite, "MenuIconD", "menu-icon-disable.png");

            //ECG
            AddResource(blackOrWhite, "EcgIconEU", "ecg-icon-default.png");
            AddResource(blackOrWhite, "EcgIconEC", "ecg-icon-select.png");
            AddResource(blackOrWhite, "EcgIconO", "ecg-icon-over.png");
            AddResource(blackOrWhite, "EcgIconD", "ecg-icon-disable.png");

            //Patient
            AddResource(blackOrWhite, "PatientIconEU", "patient-icon-default.png");
            AddResource(blackOrWhite, "PatientIconEC", "patient-icon-select.png");
            AddResource(blackOrWhite, "PatientIconO", "patient-icon-over.png");
            AddResource(blackOrWhite, "PatientIconD", "patient-icon-disable.png");

            //Worklist
            AddResource(blackOrWhite, "WorklistIconEU", "worklist-icon-default.png");
            AddResource(blackOrWhite, "WorklistIconEC", "worklist-icon-select.png");
            AddResource(blackOrWhite, "WorklistIconO", "worklist-icon-over.png");
            AddResource(blackOrWhite, "WorklistIconD", "worklist-icon-disable.png");

            //File List
            AddResource(blackOrWhite, "FileIconEU", "file-icon-default.png");
            AddResource(blackOrWhite, "FileIconEC", "file-icon-select.png");
            AddResource(blackOrWhite, "FileIconO", "file-icon-over.png");
            AddResource(blackOrWhite, "FileIconD", "file-icon-disable.png");

            //Print
            AddResource(blackOrWhite, "PrintIconEU", "print-icon-default.png");
            AddResource(blackOrWhite, "PrintIconEC", "print-icon-select.png");
            AddResource(blackOrWhite, "PrintIconO", "print-icon-over.png");
            AddResource(blackOrWhite, "PrintIconD", "print-icon-disable.png");

            //Print Setup
            AddResource(blackOrWhite, "PrintSetupIconEU", "print-setup-icon-default.png");
            AddResource(blackOrWhite, "PrintSetupIconEC", "print-setup-icon-select.png");
            AddResource(blackOrWhite, "PrintSetupIconO", "print-setup-icon-over.png");
            AddResource(blackOrWhite, "PrintSetupIconD", "print-setup-icon-disable.png");

            //Setup
            AddResource(blackOrWhite, "SetupIconEU", "setup-icon-default.png");
            AddResource(blackOrWhite, "SetupIconEC", "setup-icon-select.png");
            AddResource(blackOrWhite, "SetupIconO", "setup-icon-over.png");
            AddResource(blackOrWhite, "SetupIconD", "setup-icon-disable.png");

            //Help
            AddResource(blackOrWhite, "HelpIconEU", "help-icon-default.png");
            AddResource(blackOrWhite, "HelpIconEC", "help-icon-select.png");
            AddResource(blackOrWhite, "HelpIconO", "help-icon-over.png");
            AddResource(blackOrWhite, "HelpIconD", "help-icon-disable.png");

            //Contact Us
            AddResource(blackOrWhite, "ContactIconEU", "contact-us-icon-default.png");
            AddResource(blackOrWhite, "ContactIconEC", "contact-us-icon-select.png");
            AddResource(blackOrWhite, "ContactIconO", "contact-us-icon-over.png");
            AddResource(blackOrWhite, "ContactIconD", "contact-us-icon-disable.png");

            //Minimized
            AddResource(blackOrWhite, "MinIconEU", "minimize-icon-default.png");
            AddResource(blackOrWhite, "MinIconEC", "minimize-icon-over.png");
            AddResource(blackOrWhite, "MinIconO", "minimize-icon-over.png");
            AddResource(blackOrWhite, "MinIconD", "minimize-icon-disable.png");

            //System Lock
            AddResource(blackOrWhite, "LockIconEU", "lock-icon-default.png");
            AddResource(blackOrWhite, "LockIconEC", "lock-icon-select.png");
            AddResource(blackOrWhite, "LockIconO", "lock-icon-over.png");
            AddResource(blackOrWhite, "LockIconD", "lock-icon-disable.png");

            //Logout
            AddResource(blackOrWhite, "LogoutIconEU", "logout-icon-default.png");
            AddResource(blackOrWhite, "LogoutIconEC", "logout-icon-select.png");
            AddResource(blackOrWhite, "LogoutIconO", "logout-icon-over.png");
            AddResource(blackOrWhite, "LogoutIconD", "logout-icon-disable.png");

            //Exit
            AddResource(blackOrWhite, "ExitIconEU", "exit-icon-default.png");
            AddResource(blackOrWhite, "ExitIconEC", "exit-icon-select.png");
            AddResource(blackOrWhite, "ExitIconO", "exit-icon-over.png");
            AddResource(blackOrWhite, "ExitIconD", "exit-icon-disable.png");

            //Sepertor
            AddResource(blackOrWhite, "SeperatorIcon", "seperator-icon.png");
            AddResource(blackOrWhite, "SeperatorIcon2", "216-x-2.png");
        }
        #endregion

        #region MainWindow GUI
        /// <summary>
        /// Menu Button Clicked.
        /// </summary>
        /// <param name="sender">UniversalButton sender</param>
        /// <param name="e">Never used</param>
        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            // A click that arrives with the button unchecked only checks it again and returns.
            // Callers such as GotoStartOption and GotoWorklistPage therefore set IsChecked to true
            // first, so that the switch below runs.
            var button = sender as UniversalButton;
            if (!button.IsChecked)
            {
                button.IsChecked = true;
                return;
            }

            // The snapshot is taken for every click, so _prevPage holds the page shown before this
            // click; the setup pages receive it as their PrevPage.
            BackupMenuStatus(button);
            UncheckedMenuWithout(button);
            // Pages are chosen by the button's Name, so renaming a button in XAML sends it to the
            // default branch.
            switch (button.Name)
            {
                case "TBEcg":
                    ECGViewSelectionHandler(ECGViewMode.ECGMode);
                    break;

                case "TBPatient":
                    var patientPage = new PatientListPage();
                    patientPage.ExamRequired += GotoExaminationPage;
                    patientPage.ReviewRequired += GotoECGReviewPage;
                    patientPage.SetEnable += SetPrintMenuEnable;
                    patientPage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.PATIENTLIST));
                    mainFrame.Navigate(patientPage);
                    break;

                case "TBFile":
                    var filePage = new FileListPage();
                    filePage.SetEnable += SetPrintMenuEnable;
                    filePage.PreviewHandler += GotoECGPreviewPage;
                    filePage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.FILE));
                    mainFrame.Navigate(filePage);
                    break;

                // A case with a when guard must come before the unguarded case with the same
                // label; otherwise the vet page would never be chosen.
                case "TBWorklist" when App.IsVet:
                    var vetWorklistPage = new VetWorklistPage();
                    vetWorklistPage.SetEnable += SetPrintMenuEnable;
                    vetWorklistPage.ExamRequired += GotoVetExaminationPage;
                    vetWorklistPage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.WORKLIST));
                    mainFrame.Navigate(vetWorklistPage);
                    break;

                case "TBWorklist":
                    var worklistPage = new WorklistPage();
                    worklistPage.SetEnable += SetPrintMenuEnable;
                    worklistPage.ExamRequired += GotoExaminationPage;
                    worklistPage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.WORKLIST));
                    mainFrame.Navigate(worklistPage);
                    break;

                case "TBPrint":
                    // Print is an action, not a page: the button is unchecked, and the current
                    // page prints only if it implements IPrintMenu.
                    button.IsChecked = false;
                    (mainFrame.Content as IPrintMenu)?.PrintMenuSelected();
                    break;

                // The setup pages get the saved snapshot and disable the rest of the menu until
                // they call GoBack.
                case "TBPrintSetup" when App.IsVet:
                    var vetPrintSetupPage = new VetPrintSetupPage
                    {
                        Enabled = _enabled,
                        Checked = _checked,
                        PrevPage = _prevPage
                    };
                    vetPrintSetupPage.GoBack += GoBack;
                    vetPrintSetupPage.SetEnable += SetPrintMenuEnable;
                    vetPrintSetupPage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.PRINTFORM));
                    mainFrame.Navigate(vetPrintSetupPage);
                    AllMenuDisableWithout(button);
                    break;

                case "TBPrintSetup":
                    var printSetupPage = new PrintSetupPage
                    {
                        Enabled = _enabled,
                        Checked = _checked,
                        PrevPage = _prevPage
                    };
                    printSetupPage.GoBack += GoBack;
                    printSetupPage.SetEnable += SetPrintMenuEnable;
                    printSetupPage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.PRINTFORM));
                    mainFrame.Navigate(printSetupPage);

                    AllMenuDisableWithout(button);
                    break;

                case "TBSetup":
                    var setupPage = new SetupPage
                    {
                        Enabled = _enabled,
                        Checked = _checked,
                        PrevPage = _prevPage
                    };
                    setupPage.GoBack += GoBack;
                    setupPage.SetEnable += SetPrintMenuEnable;
                    setupPage.retryQueue.PageOpened += GotoRetryQueuePage;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.SETUP));
                    mainFrame.Navigate(setupPage);

                    AllMenuDisableWithout(button);
                    break;

                case "TBHelp":
                    // The manual is opened through the shell from a fixed subfolder of the roaming
                    // application-data folder, and the -kr file is used when UserLanguage is 1. If
                    // the file does not exist nothing happens; if the launch throws, a message
                    // window is shown.
                    button.IsChecked = false;
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var path = appData + "\\FENMETRA\\ZALRINIX\\manual.pdf";
                    if (ECGSettings.UserLanguage == 1)
                        path = appData + "\\FENMETRA\\ZALRINIX\\manual-kr.pdf";

                    if (File.Exists(path))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                        }
                        catch (Exception)
                        {
                            var message = new MessageWindow
                            {
                                Topmost = true,
                                Title = Properties.Resources.SYSTEM,
                                Image = MessageBoxImage.Information,
                                Button = MessageWindowButton.OK,
                                Message = Properties.Resources.STORAGEFULL
                            };
                            message.Show();
                        }
                    }
                    break;

                case "TBContact":
                    var contactPage = new ContactUsPage();
                    contactPage.SetEnable += SetPrintMenuEnable;

                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.CONTACTUS));
                    mainFrame.Navigate(contactPage);
                    break;

                // TBMinimized is not in _menuButtons, so the snapshot and uncheck loops never
                // touch it.
                case "TBMinimized":
                    button.IsChecked = false;
                    WindowState = WindowState.Minimized;
                    break;

                case "TBLock":
                    button.IsChecked = false;
                    // The lock window is a singleton and is shown over this window without any
                    // navigation.
                    var lockWindow = LockWindow.GetInstance();
                    lockWindow.Show();
                    break;

                case "TBLogout":
                    // Logout leaves this window open and shows a fresh login window; EnterOrLeave
                    // either opens the start page again or closes the application.
                    button.IsChecked = false;

                    Log.Write(ECGModule.User.Name + USERLOGGEDOUT);
                    _loginWindow = new LoginWindow();
                    _loginWindow.Selected += EnterOrLeave;
                    _loginWindow.Show();
                    break;

                case "TBExit":
                    // Closing this window runs Window_Closed and OnClosed, which shut the
                    // application down.
                    Close(); // 애플리케이션 종료
                    break;

                default:
                    // Not yet...
                    annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.NOTYET));
                    mainFrame.Navigate(new _404());
                    break;
            }
        }

#region Side Menu Animation
        /// <summary>
        /// Opens the second side menu to 240 scaled pixels wide, for example 320 at ScaleX 1.333;
        /// unchecking runs the same animation in reverse.
        /// </summary>
        private void TBMenu_Checked(object sender, RoutedEventArgs e)
        {
            var dpiInfo = VisualTreeHelper.GetDpi(this);
            TBMenu_Animation(0, 240 * ScaleX);
        }

        private void TBMenu_Unchecked(object sender, RoutedEventArgs e)
        {
            var dpiInfo = VisualTreeHelper.GetDpi(this);
            TBMenu_Animation(240 * ScaleX, 0);
        }

        /// <summary>
        /// Animates sideMenu2's width over 0.2 seconds between the given values.
        /// </summary>
        private void TBMenu_Animation(double from, double to)
        {
            var menu2MoveAnim = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromSeconds(0.2)),
                From = from,
                To = to
            };
            sideMenu2.BeginAnimation(FrameworkElement.WidthProperty, menu2MoveAnim);
        }

#endregion
        // UnChecked other menu butten exclude button parameters
        private void UncheckedMenuWithout(UniversalButton button)
        {
            // Print, Help and Lock do not change the page, so the current checks are kept. With
            // null, every button is unchecked; otherwise only the given button stays checked.
            if (button == TBPrint) return;
            if (button == TBHelp) return;
            if (button == TBLock) return;

            foreach (var eachButton in _menuButtons)
            {
                eachButton.IsChecked = eachButton == button;
            }
        }

        /// <summary>
        /// Takes a fresh snapshot: each button's enabled flag, and its checked flag except for the
        /// given button, which is saved as unchecked. It also stores the current page. For example,
        /// backing up with TBEcg while ECG is shown gives _checked[1] false, and the preview
        /// methods then set it to true themselves.
        /// </summary>
        private void BackupMenuStatus(UniversalButton button)
        {
            _enabled = new bool[_menuButtons.Length];
            _checked = new bool[_menuButtons.Length];

            var i = 0;
            foreach (var eachButton in _menuButtons)
            {
                _enabled[i] = eachButton.IsEnabled;
                _checked[i] = eachButton == button ? false : eachButton.IsChecked;
                i++;
            }

            _prevPage = mainFrame.Content;
        }

        /// <summary>
        /// Writes the snapshot back to the buttons in index order; before any snapshot exists it
        /// does nothing.
        /// </summary>
        private void RestoreMenuStatus()
        {
            if (_enabled == null || _checked == null) return;

            var i = 0;
            foreach (var eachButton in _menuButtons)
            {
                eachButton.IsEnabled = _enabled[i];
                eachButton.IsChecked = _checked[i];
                i++;
            }
        }

        /// <summary>
        /// Disables every menu button except the given one; with null, all are disabled. Nothing
        /// here re-enables them, so RestoreMenuStatus or RecordingStatus must do it.
        /// </summary>
        private void AllMenuDisableWithout(UniversalButton button)
        {
            foreach (var eachButton in _menuButtons)
            {
                if (eachButton != button)
                    eachButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Pages that lock the menu call this to return. Non-null arguments replace the stored
        /// snapshot and page, and null keeps the current ones. The header frame steps back one
        /// entry when asked and able, the previous page is put directly into mainFrame, and the
        /// menu and ECG header buttons are restored. Any exception falls back to the configured
        /// start page.
        /// </summary>
        public void GoBack(bool[] enabled, bool[] check, object page, bool backAnnuciator = true)
        {
            try
            {
                if (enabled != null)
                    _enabled = enabled;
                if (check != null)
                    _checked = check;
                if (page != null)
                    _prevPage = page;

                if (backAnnuciator && annucicator.CanGoBack)
                    annucicator.GoBack();

                mainFrame.Content = _prevPage;
                RestoreMenuStatus();
                _ecgAnnuciator.SetButtonEnabled(true);
            }
            catch (Exception)
            {
                GotoStartOption(ECGSettings.StartOption);
            }
        }

        /// <summary>
        /// The retry queue is reachable from any page's retryQueue event; it has no menu button, so
        /// all checks are cleared and Print is disabled.
        /// </summary>
        private void GotoRetryQueuePage()
        {
            var retryQueuePage = new RetryQueuePage(App.IsVet);
            foreach (var button in _menuButtons)
                button.IsChecked = false;

            annucicator.Navigate(new TitleOnlyAnnuciator(Properties.Resources.RETRYQUEUE));
            mainFrame.Navigate(retryQueuePage);

            SetPrintMenuEnable(false);
        }

        /// <summary>
        /// The button is checked before Menu_Click runs so that the click is not taken as an
        /// uncheck.
        /// </summary>
        private void GotoWorklistPage()
        {
            TBWorklist.IsChecked = true;
            Menu_Click(TBWorklist, null);
        }

        /// <summary>
        /// Hanlder for LoginWindow selected user account leave or enter that window.
        /// </summary>
        private void EnterOrLeave(bool flag)
        {
            // On successful login, an account expiring within 31 days triggers a notice. TotalDays
            // is cut to a whole number: 10.7 days shows 10, and any negative value shows the
            // expired text instead. The notice is modal with a 7000 ms timeout, and the start page
            // opens after it. A false flag closes the window and so the application.
            if (flag)
            {
                var date = ECGModule.User.ExpireDate - DateTime.Now;
                if (date.TotalDays < 31)
                {
                    var text = string.Format(Properties.Resources.EXPIREDACCOUNT, (int)date.TotalDays);
                    if (date.TotalDays < 0)
                        text = Properties.Resources.EXPIRED;
                    var message = new MessageWindow
                    {
                        Topmost = true,
                        TimeOutMs = 7000,
                        Title = Properties.Resources.SYSTEM,
                        Image = MessageBoxImage.Information,
                        Button = MessageWindowButton.OK,
                        Message = text
                    };
                    message.ShowDialog();
                }
                GotoStartOption(ECGSettings.StartOption);
            }
            else
                Close();
        }
        /// <summary>
        /// Maps a start option to its menu action. Any other value, 0 included, shows the home
        /// window, whose choice comes back into this method through Selected.
        /// </summary>
        private void GotoStartOption(int feature)
        {
            switch (feature)
            {
                case StartOptionECG:
                    TBEcg.IsChecked = true;
                    Menu_Click(TBEcg, null);
                    break;
                case StartOptionFileList:
                    TBFile.IsChecked = true;
                    Menu_Click(TBFile, null);
                    break;
                case StartOptionPatient:
                    TBPatient.IsChecked = true;
                    Menu_Click(TBPatient, null);
                    break;
                case StartOptionWorkList:
                    GotoWorklistPage();
                    break;
                default:
                    var home = new HomeWindow();
                    home.Selected += GotoStartOption;
                    home.Show();
                    break;
            }
        }

        /// <summary>
        /// Runs on the window's dispatcher. Unless the recorder is booked, the lock window
        /// singleton is shown when the standby time elapses.
        /// </summary>
        private void ElapsedStandbyTime()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (ECGModule.Recorder.IsBooked)
                    return;

                Window lockWindow = LockWindow.GetInstance();
                lockWindow.Show();
            }));
        }

        /// <summary>
        /// Skipped while the recorder is booked. Otherwise the main window is made visible and its
        /// opacity is faded to 0 over 1.5 s with quartic easing. When the fade-out completes, the
        /// window is hidden, the shutdown is logged and this window closes, which ends the
        /// application.
        /// </summary>
        private void ElapesedShutDownTime()
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (ECGModule.Recorder.IsBooked)
                    return;

                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Visibility = Visibility.Visible;

                    var fadeIn = new DoubleAnimation
                    {
                        From = 1,
                        To = 0.5,
                        Duration = TimeSpan.FromMilliseconds(1500),
                        EasingFunction = new QuarticEase()
                    };

                    var fadeOut = new DoubleAnimation
                    {
                        From = 0.5,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(1500),
                        EasingFunction = new QuarticEase()
                    };
                    fadeOut.Completed += new EventHandler((s, a) =>
                    {
                        Application.Current.MainWindow.Visibility = Visibility.Hidden;

                        Log.Write(SHUTDOWN_TIMER);
                        Close();
                    });

                    Application.Current.MainWindow.BeginAnimation(OpacityProperty, fadeIn);
                    Application.Current.MainWindow.BeginAnimation(OpacityProperty, fadeOut);
                }
            }));
        }

        /// <summary>
        /// Maximizing the window writes the saved menu snapshot back onto the buttons.
        /// </summary>
        private void mainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                RestoreMenuStatus();
        }

        private void mainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Function keys are routed by the checked menu button. The ECG button uses
            // _ecgViewMode to choose between the ECG and disclosure pages, regular or vet, and
            // each call runs only on whichever cast matches the current page.
            if (TBEcg.IsChecked)
            {
                if (_ecgViewMode == ECGViewMode.ECGMode)
                {
                    var page = mainFrame.Content as ECGPage;
                    var vetPage = mainFrame.Content as VetECGPage;
                    switch (e.Key)
                    {
                        case Key.F8: page?.ProcessF8Key(); vetPage?.ProcessF8Key(); break;
                        case Key.F9: page?.ProcessF9Key(); vetPage?.ProcessF9Key(); break;
                        case Key.F10: page?.ProcessF10Key(); vetPage?.ProcessF10Key(); break;
                        case Key.F11: page?.ProcessF11Key(); vetPage?.ProcessF11Key(); break;
                        case Key.F12: page?.ProcessF12Key(); vetPage?.ProcessF12Key(); break;
                        // WPF reports F10 as Key.System, with the real key in SystemKey, so F10 is
                        // handled in both forms.
                        case Key.System:
                            if (e.SystemKey == Key.F10)
                            {
                                page?.ProcessF10Key();
                                vetPage?.ProcessF10Key();
                            }
                            break;
                        default: break;
                    }
                }
                else
                {
                    var vetPage = mainFrame.Content as VetDisclosurePage;
                    switch (e.Key)
                    {
                        case Key.F8:    (mainFrame.Content as DisclosurePage)?.ProcessF8Key();  vetPage?.ProcessF8Key();  break;
                        case Key.F9:    (mainFrame.Content as DisclosurePage)?.ProcessF9Key();  vetPage?.ProcessF9Key();  break;
                        case Key.F10:   (mainFrame.Content as DisclosurePage)?.ProcessF10Key(); vetPage?.ProcessF10Key(); break;
                        case Key.F11:   (mainFrame.Content as DisclosurePage)?.ProcessF11Key(); vetPage?.ProcessF11Key(); break;
                        case Key.F12:   (mainFrame.Content as DisclosurePage)?.ProcessF12Key(); vetPage?.ProcessF12Key(); break;
                        case Key.System: if (e.SystemKey == Key.F10) { (mainFrame.Content as DisclosurePage)?.ProcessF10Key(); vetPage?.ProcessF10Key(); } break;
                        default: break;
                    }
                }
            }
            else if (TBFile.IsChecked)
            {
                // The file and patient list pages react to F11 and F12 only.
                if (e.Key == Key.F11)
                    (mainFrame.Content as FileListPage)?.ProcessF11Key();
                else if (e.Key == Key.F12)
                    (mainFrame.Content as FileListPage)?.ProcessF12Key();
            }
            else if (TBPatient.IsChecked)
            {
                if (e.Key == Key.F11)
                    (mainFrame.Content as PatientListPage)?.ProcessF11Key();
                else if (e.Key == Key.F12)
                    (mainFrame.Content as PatientListPage)?.ProcessF12Key();
            }
        }
#endregion
    }
}
