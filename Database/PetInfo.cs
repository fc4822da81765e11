using System;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// A pet as the pet table and the vet study files hold it.
    /// </summary>
    public class PetInfo
    {
        public int Key { get; set; }
        public string PetId { get; set; }
        public string Name { get; set; }
        public string Client { get; set; }
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public DateTime Birthday { get; set; }
        public GenderEnum Gender { get; set; }
        public NeuteredEnum Neutered { get; set; }
        public SpeciesEnum Species { get; set; }
        public PetBodyTypeEnum BodyType { get; set; }
        public BreedsEnum Breeds { get; set; }
        public double Height { get; set; }
        public HeightEnum HeightUnit { get; set; }
        public double Weight { get; set; }
        public WeightEnum WeightUnit { get; set; }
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
        /// A copy of this pet.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Copies every value of this pet into the given one.
        /// </summary>
        public void CopyTo(PetInfo target)
        {
            foreach (var property in typeof(PetInfo).GetProperties())
            {
                property.SetValue(target, property.GetValue(this));
            }
        }
    }
}
