using CommonLibs;
using Database;
using ECG.FileFormat;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ECG.Patient
{
    /// <summary>
    /// Interaction logic for PatientControl.xaml
    /// </summary>
    public partial class PatientControl : UserControl
    {
        /// <summary>
        /// Informations sur le patient.
        /// </summary>
        public PatientInfo Patient { get; set; }

        /// <summary>
        /// Evénément indiquant que l'affichage doit être réintialisé
        /// </summary>
        /// <param name="isClear"></param>
        public delegate void ClearDisclosureHandler(bool isClear);
        public event ClearDisclosureHandler ClearDisclosure;

        public PatientControl()
        {
            InitializeComponent();
            InitializeTheme();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
        }

        /// <summary>
        /// Le contrôle est chargé.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the control is re-attached to the tree, and each time
            // it redraws from Patient.
            UpdatePatientTitle(Patient);
        }
        
        /// <summary>
        /// Clic sur le controle patient
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void EventMouseDown(object sender, MouseButtonEventArgs e)
        {
            PatientWindow aWindow = new PatientWindow { Patient = Patient };
            aWindow.ShowDialog();
            if (aWindow.Result == MessageBoxResult.OK)
            {
                // The edits are copied into the existing Patient instance rather than replacing
                // it, so anyone holding this reference sees the new values.
                aWindow.Patient.CopyTo(Patient);
                ECGModule.Dispatcher.IsEnabledPacemaker = aWindow.Patient.Pacemaker;
                ECGModule.Patient = Patient;

                // Si le patient est déjà enregistré dans un fichier,
                // la modification doit être propagée dans le fichier
                if (!string.IsNullOrEmpty(Patient.PatientId) && !aWindow.IsNewButtonClicked)
                {
                    if (aWindow.IsModifiedMandatory || aWindow.IsModifiedComplementary)
                    {
                        FileUtils.UpdateFilePatientInfo(aWindow.Patient, Properties.Resources.APPLYALL);
                    }
                }

                // Mise à jour de l'affichage
                UpdatePatientTitle(aWindow.Patient);
                // Subscribers receive IsNewDisclosureData and decide for themselves whether to
                // clear the display.
                ClearDisclosure?.Invoke(aWindow.IsNewDisclosureData);
            }
        }

        /// <summary>
        /// Met à jour l'affichage du titre de la carete patient.
        /// </summary>
        /// <param name="patient"></param>
        public void UpdatePatientTitle(PatientInfo patient)
        {
            // A null patient, a null ID or an empty ID all fall through to the "not occupied"
            // display.
            if (patient?.PatientId?.Length > 0)
            {
                // The ID goes on the first line and the localized name on the second.
                patientTextBlock.Text = patient.PatientId + "\r\n";
                patientTextBlock.Text += Utils.GetLocalizedFullName(patient.FirstName, patient.LastName, ECGSettings.Language);
                // Every gender other than FEMALE gets the man icon.
                patientImage.Source = new BitmapImage(new Uri(patient.Gender == GenderEnum.FEMALE ? @"../Resources/woman-icon.png" : @"../Resources/man-icon.png", UriKind.Relative));
            }
            else
            {
                patientTextBlock.Text = Properties.Resources.NOTOCCUPIED;
                patientImage.Source = new BitmapImage(new Uri(@"../Resources/patient-info-icon.png", UriKind.Relative));
            }
        }

        private void InitializeTheme()
        {
            // The brush is added after InitializeComponent, which works only because the XAML
            // binds it as a DynamicResource. Dark mode is read once, at construction.
            this.Resources.Add("TxTBrush", new BrushConverter().ConvertFrom(Utils.IsDarkMode() ? "#cbd2e6" : "#758fa9"));
        }

    }
}
