/*
 * Plain data holders for the sections of a study file's JSON header, with no logic or checks. A
 * value is kept exactly as it is set, including a null string, a zero count or an enum number that
 * names no member. Patient studies use JsonPatient and vet studies use JsonPet; the other classes
 * describe the hospital, device, filters, demo flag and wave layout.
 */
using System;
using CommonLibs;

namespace ECG.FileFormat
{
    /// <summary>
    /// The "File" section of a study file's JSON header.
    /// </summary>
    public class FileHeader
    {
        /// <summary>
        /// RecordTime, Version and AppVersion are plain strings, so nothing here parses or checks
        /// their format.
        /// </summary>
        public string RecordTime { get; set; }
        public string Version { get; set; }
        public string AppVersion { get; set; }
    }

    /// <summary>
    /// The "Patient" section of a study file's JSON header; Name is "First^Last".
    /// </summary>
    public class JsonPatient
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        /// <summary>
        /// AgeUnit gives the unit of Age. Age and Birth are separate values, and nothing here keeps
        /// them consistent.
        /// </summary>
        public AgeEnum AgeUnit { get; set; }
        public GenderEnum Gender { get; set; }
        public DateTime Birth { get; set; }
        /// <summary>
        /// Height and Weight have no unit field here, unlike JsonPet, which pairs each of them with
        /// HeightUnit and WeightUnit.
        /// </summary>
        public double Height { get; set; }
        public double Weight { get; set; }
        public RaceEnum Race { get; set; }
        public bool Smoke { get; set; }
        public bool Pacemaker { get; set; }
        public string Department { get; set; }
        public string RoomNum { get; set; }
        public string AccessNum { get; set; }
        public string StudyUId { get; set; }
        public string Description { get; set; }
        public string Physician { get; set; }
        public string Comment { get; set; }
        public string History { get; set; }
        public bool Urgent { get; set; }
    }

    /// <summary>
    /// The "Pet" section of a vet study file's JSON header.
    /// </summary>
    public class JsonPet
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Client { get; set; }
        public DateTime Birth { get; set; }
        public int Age { get; set; }
        public AgeEnum AgeUnit { get; set; }
        public GenderEnum Gender { get; set; }
        public NeuteredEnum Neutered { get; set; }
        public SpeciesEnum Species { get; set; }
        public PetBodyTypeEnum BodyType { get; set; }
        public BreedsEnum Breeds { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// HeightUnit and WeightUnit say how to read Height and Weight, so change a value and its
        /// unit together.
        /// </summary>
        public HeightEnum HeightUnit { get; set; }
        public double Weight { get; set; }
        public WeightEnum WeightUnit { get; set; }
        public bool Pacemaker { get; set; }
        public string Department { get; set; }
        public string RoomNum { get; set; }
        public string AccessNum { get; set; }
        public string StudyUId { get; set; }
        public string Description { get; set; }
        public string Physician { get; set; }
        public string Comment { get; set; }
        public string History { get; set; }
        public bool Urgent { get; set; }
    }

    public class HospitalInfo
    {
        public string Hospital { get; set; }
        public string Doctor { get; set; }
        public string Location { get; set; }
        public string DeviceID { get; set; }
    }

    public class DeviceInfo
    {
        public string Model { get; set; }
        public string Company { get; set; }
    }

    public class Filter
    {
        /// <summary>
        /// Base, Ac and Lpf are enum choices. Muscle switches only the muscle filter on or off.
        /// </summary>
        public DspBaseFilterEnum Base { get; set; }
        public DspACFilterEnum Ac { get; set; }
        public DspLowPassFilterEnum Lpf { get; set; }
        public bool Muscle { get; set; }
    }

    public class JsonSetting
    {
        public bool Demo { get; set; }
    }

    /// <summary>
    /// The "WaveData" section: channel count, sampling rate (per second), resolution, duration (s) and pacemaker flag rate.
    /// </summary>
    public class WaveData
    {
        /// <summary>
        /// Channels and Sampling are not checked here, so a header can hold zero channels.
        /// </summary>
        public int Channels { get; set; }
        public int Sampling { get; set; }
        public double Resolution { get; set; }
        /// <summary>
        /// Duration is in whole seconds, so it cannot hold a fraction of a second. At a Sampling of
        /// 500, a Duration of 10 spans about 5000 samples per channel.
        /// </summary>
        public int Duration { get; set; }
        public int PaceMakerSampling { get; set; }
    }
}
