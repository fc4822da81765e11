using System;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// A patient as the patient table and the study files hold it.
    /// </summary>
    public class PatientInfo
    {
        public int Key { get; set; }
        public string PatientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public DateTime Birthday { get; set; }
        public GenderEnum Gender { get; set; }
        public RaceEnum Race { get; set; }
        public SmokeEnum Smoke { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
        public bool Pacemaker { get; set; }
        public bool Urgent { get; set; }
        public string AccessNum { get; set; }
        public string Department { get; set; }
        public string RoomNum { get; set; }
        public string Physician { get; set; }
        public string Description { get; set; }
        public string Comment { get; set; }
        public string History { get; set; }
        public DateTime RegisterDate { get; set; }

        /// <summary>
        /// A copy of this patient.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Copies every value of this patient into the given one.
        /// </summary>
        public void CopyTo(PatientInfo target)
        {
            foreach (var property in typeof(PatientInfo).GetProperties())
            {
                property.SetValue(target, property.GetValue(this));
            }
        }

        /// <summary>
        /// The age handed to the interpretation engine: whole years.
        /// </summary>
        public static ushort GetAgeLevelForShuma(int age, AgeEnum unit)
        {
            return (ushort)Math.Max(0, age);
        }
    }
}
