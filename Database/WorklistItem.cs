namespace Database
{
    /// <summary>
    /// A worklist order as the worklist pages show it.
    /// </summary>
    public class WorklistItem
    {
        public string AccessNumber { get; set; }
        public string StudyUid { get; set; }
        public string StudyDescription { get; set; }
        public string Physician { get; set; }
    }

    /// <summary>
    /// A pet worklist order as the vet worklist page shows it.
    /// </summary>
    public class PetWorklistItem
    {
        public string AccessNumber { get; set; }
        public string StudyUid { get; set; }
        public string StudyDescription { get; set; }
        public string Physician { get; set; }
    }
}
