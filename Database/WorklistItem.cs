using System;
using System.Collections.ObjectModel;
using CommonLibs;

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
        public int Key { get; set; }
        public bool IsChecked { get; set; }
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string Sex { get; set; }
        public string ScheduleTime { get; set; }
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public GenderEnum Gender { get; set; }
        public RaceEnum Race { get; set; }
        public SmokeEnum Smoke { get; set; }
        public double Weight { get; set; }
        public double Height { get; set; }
        public bool Pacemaker { get; set; }
        public string Department { get; set; }
        public string RoomNum { get; set; }

        /// <summary>
        /// The birthday that SetPatientInfo took, for writing the order back.
        /// </summary>
        internal DateTime Birthday { get; set; }

        /// <summary>
        /// The order's patient, its birth date read in the given date pattern.
        /// </summary>
        public PatientInfo GetPatientInfo(string dateFormat)
        {
            return new PatientInfo
            {
                PatientId = ID, FirstName = FirstName, LastName = LastName, Birthday = DateTime.ParseExact(BirthDate, dateFormat, null),
                Age = Age, AgeUnit = AgeUnit, Gender = Gender, Race = Race, Smoke = Smoke, Weight = Weight, Height = Height,
                Pacemaker = Pacemaker, Department = Department, RoomNum = RoomNum, AccessNum = AccessNumber, Physician = Physician,
                Description = StudyDescription,
            };
        }

        /// <summary>
        /// Takes the patient's values into the order, its birth date written in the given date pattern.
        /// </summary>
        public void SetPatientInfo(PatientInfo info, string dateFormat)
        {
            ID = info.PatientId; FirstName = info.FirstName; LastName = info.LastName;
            Birthday = info.Birthday; BirthDate = info.Birthday.ToString(dateFormat);
            Age = info.Age; AgeUnit = info.AgeUnit; Gender = info.Gender; Race = info.Race; Smoke = info.Smoke;
            Weight = info.Weight; Height = info.Height; Pacemaker = info.Pacemaker; Department = info.Department; RoomNum = info.RoomNum;
            AccessNumber = info.AccessNum; Physician = info.Physician; StudyDescription = info.Description;
        }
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
        public int Key { get; set; }
        public bool IsChecked { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string Client { get; set; }
        public string BirthDate { get; set; }
        public string ScheduleTime { get; set; }
        public SpeciesEnum Species { get; set; }
        public string SpeciesStr { get; set; }
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public GenderEnum Gender { get; set; }
        public double Weight { get; set; }
        public double Height { get; set; }
        public bool Pacemaker { get; set; }
        public string Department { get; set; }
        public string RoomNum { get; set; }

        /// <summary>
        /// The birthday that SetPetInfo took, for writing the order back.
        /// </summary>
        internal DateTime Birthday { get; set; }

        /// <summary>
        /// The order's pet, its birth date read in the given date pattern.
        /// </summary>
        public PetInfo GetPetInfo(string dateFormat)
        {
            return new PetInfo
            {
                PetId = ID, Name = Name, Client = Client, Birthday = DateTime.ParseExact(BirthDate, dateFormat, null),
                Age = Age, AgeUnit = AgeUnit, Gender = Gender, Species = Species, Weight = Weight, Height = Height,
                Pacemaker = Pacemaker, Department = Department, RoomNum = RoomNum, AccessNum = AccessNumber, Physician = Physician,
                Description = StudyDescription,
            };
        }

        /// <summary>
        /// Takes the pet's values into the order, its birth date written in the given date pattern.
        /// </summary>
        public void SetPetInfo(PetInfo info, string dateFormat)
        {
            ID = info.PetId; Name = info.Name; Client = info.Client;
            Birthday = info.Birthday; BirthDate = info.Birthday.ToString(dateFormat);
            Age = info.Age; AgeUnit = info.AgeUnit; Gender = info.Gender; Species = info.Species;
            Weight = info.Weight; Height = info.Height; Pacemaker = info.Pacemaker; Department = info.Department; RoomNum = info.RoomNum;
            AccessNumber = info.AccessNum; Physician = info.Physician; StudyDescription = info.Description;
        }
    }

    public class WorklistCollection : ObservableCollection<WorklistItem>
    {
    }

    public class PetWorklistCollection : ObservableCollection<PetWorklistItem>
    {
    }
}
