using System;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// A recorded study: a row of the study table pointing at its study file.
    /// </summary>
    public class Study
    {
        public int Id { get; set; }
        public int PatientKey { get; set; }
        public StudyEnum Type { get; set; }
        public RecordPeriodEnum Period { get; set; }
        public string RecordFile { get; set; }
        public DateTime RecordTime { get; set; }
        public int Status { get; set; }
        public string AccessNum { get; set; }
        public string Physician { get; set; }
        public string StudyDescription { get; set; }
        public string StudyUId { get; set; }
    }
}
