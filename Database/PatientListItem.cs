/*
 * Holds one patient row for the patient list, with birth date and sex already turned into display
 * text, and an observable collection that tells bound lists of each row added.
 */
using System.Collections.ObjectModel;

namespace Database
{
    /// <summary>
    /// A patient as the patient list shows it.
    /// </summary>
    public class PatientListItem
    {
        public int Key { get; set; }
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string Sex { get; set; }
        public bool IsChecked { get; set; }
    }

    public class PatientCollection : ObservableCollection<PatientListItem>
    {
    }
}
