/*
 * Shows the current pet's ID, name and client with a species icon, and lets the user edit that pet
 * by clicking. On OK in the modal PetWindow, the edited data is copied back into Pet and pushed to
 * ECGModule. Files are updated when an existing pet was changed, the title is redrawn and
 * ClearDisclosure is raised. The title is first drawn on Loaded, so Pet should be set before the
 * control loads.
 */
using Database;
using ECG.FileFormat;
using System.Windows;
using System.Windows.Input;

namespace ECG.Patient
{
    /// <summary>
    /// PetControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PetControl
    {
        /// <summary>
        /// Set by the owner; read on Loaded, handed to the dialog, and receives the accepted edits.
        /// </summary>
        public PetInfo Pet { get; set; }

        /// <summary>
        /// Raised after each accepted edit with the dialog's IsNewDisclosureData flag.
        /// </summary>
        public delegate void ClearDisclosureHandler(bool isClear);
        public event ClearDisclosureHandler ClearDisclosure;


        public PetControl()
        {
            InitializeComponent();

            InitializeTheme();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePetTitle(Pet);
        }

        public void EventMouseDown(object sender, MouseButtonEventArgs e)
        {
            // ShowDialog blocks until the dialog closes, so Result and the flags read below are
            // final.
            PetWindow dlg = new PetWindow();
            dlg.Pet = this.Pet;
            dlg.ShowDialog();

            if (dlg.Result == MessageBoxResult.OK)
            {
                dlg.Pet.CopyTo(this.Pet);
                // Pacemaker flag and pet reach ECGModule on every OK, even when nothing changed.
                ECGModule.Dispatcher.IsEnabledPacemaker = dlg.Pet.Pacemaker;
                ECGModule.Pet = Pet;

                // Files are rewritten only for a pet that has an ID, was not made with the
                // dialog's new button, and had fields modified.
                if (this.Pet.PetId != null && this.Pet.PetId.Length > 0 && !dlg.IsNewButtonClicked)
                {
                    if (dlg.IsModifiedMandatory || dlg.IsModifiedComplementary)//수정했으면
                    {
                        FileUtils.UpdateFilePetInfo(dlg.Pet, Properties.Resources.APPLYALL);
                    }
                }

                UpdatePetTitle(dlg.Pet);

                ClearDisclosure?.Invoke(dlg.IsNewDisclosureData);
            }
        }

        public void UpdatePetTitle(PetInfo pet)
        {
            // A null pet, a null ID or an empty ID all make this false and fall to the placeholder
            // branch.
            if(pet?.PetId?.Length > 0)
            {
                petTextBlock.Text = pet.PetId + "\r\n" + pet.Name + " / " + pet.Client;

                string imgPath;
                // Horse, dog and cat have their own icons; any other species reuses the dog icon.
                if (pet.Species == CommonLibs.SpeciesEnum.Horse)
                    imgPath = @"../Resources/v-4-horse-icon.png";
                else if (pet.Species == CommonLibs.SpeciesEnum.Dog)
                    imgPath = @"../Resources/v-1-dog-icon.png";
                else if (pet.Species == CommonLibs.SpeciesEnum.Cat)
                    imgPath = @"../Resources/v-2-cat-icon.png";
                else
                    imgPath = @"../Resources/v-1-dog-icon.png";

                petImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(imgPath, System.UriKind.Relative));
            }
            else
            {
                petTextBlock.Text = Properties.Resources.NOTOCCUPIED;
                petImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"../Resources/v-patient-info-icon.png", System.UriKind.Relative));
            }
        }

        private void InitializeTheme()
        {
            // Runs once from the constructor; the chosen color is stored as a brush under the key
            // TxTBrush.
            var theme = CommonLibs.Utils.IsDarkMode() ? "#cbd2e6" : "#758fa9";
            this.Resources.Add("TxTBrush", new System.Windows.Media.BrushConverter().ConvertFrom(theme));
        }
    }
}
