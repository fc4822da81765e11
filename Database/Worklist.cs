/*
 * Holds one scheduled study order as plain properties, in a human form and a pet form. Both share
 * the study fields (type, schedule time, access number, study UID, description, physician) and
 * differ only in whom the order is for.
 */
using System;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// An order for a study, as PACS, GDT and the worklist receiver write it.
    /// </summary>
    public class Worklist
    {
        public int Id { get; set; }
        public StudyEnum Type { get; set; }
        public DateTime ScheduleTime { get; set; }
        public string AccessNum { get; set; }
        public string StudyUId { get; set; }
        public string StudyDescription { get; set; }
        public string Physician { get; set; }
        public string PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime Birthday { get; set; }
        /// <summary>
        /// Age is a count in the unit AgeUnit names, stored beside Birthday rather than derived
        /// from it, so the two can disagree if only one is set.
        /// </summary>
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public GenderEnum Gender { get; set; }
        public RaceEnum Race { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
    }

    /// <summary>
    /// An order for a pet's study, as the vet worklist's PACS query writes it.
    /// </summary>
    public class PetWorklist
    {
        public int Id { get; set; }
        public StudyEnum Type { get; set; }
        public DateTime ScheduleTime { get; set; }
        public string AccessNum { get; set; }
        public string StudyUId { get; set; }
        public string StudyDescription { get; set; }
        public string Physician { get; set; }
        public string PetId { get; set; }
        public string Name { get; set; }
        public string Client { get; set; }
        public DateTime Birthday { get; set; }
        /// <summary>
        /// As in Worklist, Age counts in AgeUnit and is stored apart from Birthday.
        /// </summary>
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public GenderEnum Gender { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
    }
}
