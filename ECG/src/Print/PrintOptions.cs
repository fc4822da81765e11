using CommonLibs;

namespace ECG.Print
{
    /// <summary>
    /// Figure printed beside the representative beats of a resting report, in the order of the formBeat setting.
    /// </summary>
    public enum BeatForm
    {
        None,
        Vector,
        Guide,
        ST_Map,
    }

    /// <summary>
    /// What a printed report shows, as the print setup holds it; PrintService builds it from the settings and hands it
    /// to the Document pages.
    /// </summary>
    public class PrintOptions
    {
        /// <summary>
        /// Paper of the pageSize setting: 0 A4, otherwise Letter, both landscape.
        /// </summary>
        public int PaperSize { get; set; }

        /// <summary>
        /// Layout of a resting report of a patient (formRecord) and of a pet (formRecordVet).
        /// </summary>
        public RecordForm Form { get; set; }
        public RecordForm FormVet { get; set; }

        public SignalGainEnum Gain { get; set; }
        public PaperSpeedEnum Speed { get; set; }

        /// <summary>
        /// Leads of the rhythm strips of a resting report (formRhythm1-3).
        /// </summary>
        public int Rhythm1 { get; set; }
        public int Rhythm2 { get; set; }
        public int Rhythm3 { get; set; }

        /// <summary>
        /// Lead of a long-term report (longtermLead).
        /// </summary>
        public int Lead { get; set; }

        public BeatForm BeatForm { get; set; }

        public bool RhythmParameter { get; set; }
        public bool Interpretation { get; set; }
        public bool Comments { get; set; }
        public bool HRVParameter { get; set; }
        public bool CapitalLetter { get; set; }
        public bool MaskingPatient { get; set; }
        public bool MaskingHospital { get; set; }

        /// <summary>
        /// Copies of each report (pagePrint).
        /// </summary>
        public int Copies { get; set; }
    }
}
