/*
 * Holds an ECG file's header as a dictionary of named sections and reads and writes the whole file
 * in one binary layout. For writing, callers fill the typed section objects through the Set
 * methods and the Wave and PaceMaker arrays, then call WriteStream. WriteStream writes a text
 * prefix, a flag byte with the study type, a length-prefixed header (JSON, then Base64, then
 * passed through AES256), the wave ints, the pacemaker bytes and subclass data. ReadStream
 * reverses this and replaces the dictionary, so every section becomes a JsonElement, the form most
 * Get methods expect; GetPatientInfo and GetPetInfo accept either form. Subclasses supply
 * diagnosis, event and extra wave handling through the abstract hooks, and the static IsSecured
 * flag carries the encryption bit from ReadHeader to ReadStream.
 */
using Database;
using NAudio.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommonLibs;
using System.Collections.Concurrent;

namespace ECG.FileFormat
{
    public abstract class FileCommons
    {
        /// <summary>
        /// Keys of the JsonHeader sections, which also become the top-level property names of the
        /// serialized header JSON. kFile and kDiagnosisInfo are protected so subclasses can reach
        /// those sections.
        /// </summary>
        protected const string kFile = "File";
        private const string kPatient = "Patient";
        private const string kPet = "Pet";
        private const string kHospitalInfo = "HospitalInfo";
        private const string kDeviceInfo = "DeviceInfo";
        private const string kFilter = "Filter";
        private const string kSetting = "Setting";
        private const string kWaveData = "WaveData";
        protected const string kDiagnosisInfo = "DiagnosisInfo";

        /// <summary>
        /// Called by ReadStream right after JsonHeader has been replaced with the deserialized
        /// header, and followed by ParseEventData; an exception from either makes ReadStream return
        /// false.
        /// </summary>
        public abstract void ParseDiagnosisInfo();

        public abstract void ParseEventData();

        /// <summary>
        /// Called last by ReadStream with the same reader, positioned just after the pacemaker
        /// block, so it must consume exactly what WriteAdditionalWaveData writes at the end of
        /// WriteStream.
        /// </summary>
        public abstract void ReadAdditionalWaveData(BinaryReader reader);

        public abstract void WriteAdditionalWaveData(BinaryWriter writer);

        /// <summary>
        /// WriteHeader puts this into the low four bits of the flag byte, so its value must fit in
        /// 0 to 15; only subclasses can set it.
        /// </summary>
        public StudyEnum StudyType
        {
            get; protected set;
        }
        /// <summary>
        /// Flat sample array laid out lead after lead, as GetWaveData indexes it; WriteStream
        /// stores it as raw bytes, four per sample, and needs it non-null.
        /// </summary>
        public int[] Wave
        {
            get; set;
        }
        /// <summary>
        /// One byte per position holding 0 or 1, as SetPaceMakers fills it; GetPaceMakers copies
        /// these bytes straight into bool arrays.
        /// </summary>
        public byte[] PaceMaker
        {
            get; set;
        }

        // 헤더(File, Patient/Pet, HospitalInfo, DeviceInfo, Filter, Setting, WaveData) 구조체.
        protected Dictionary<string, object> JsonHeader = new Dictionary<string, object> {
            { kFile, new FileHeader() },
            { kPatient, new JsonPatient() },
            { kPet, new JsonPet() },
            { kHospitalInfo, new HospitalInfo() },
            { kDeviceInfo, new DeviceInfo() },
            { kFilter, new Filter() },
            { kSetting, new JsonSetting() },
            { kWaveData, new WaveData() }
        };

        /// <summary>
        /// Only the DeviceInfo entry is filled here, with fixed Model and Company strings that
        /// WriteStream then stores in every header written from this instance.
        /// </summary>
        public FileCommons()
        {
            DeviceInfo deviceInfo = JsonHeader[kDeviceInfo] as DeviceInfo;
            deviceInfo.Model = "CardioSync";
            deviceInfo.Company = "FENMETRA Co.,Ltd.";
        }

        /// <summary>
        /// GetStudyInfo reads this string back through Convert.ToDateTime, so the format must stay
        /// parseable.
        /// </summary>
        public void SetRecordTime(DateTime time)
        {
            (JsonHeader[kFile] as FileHeader).RecordTime = time.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Replaces the Patient entry with a new object rather than editing it, so it works both on
        /// a fresh instance and after ReadStream. The name is stored as first^last, e.g. first name
        /// A and last name B become "A^B", which SetPatientStringValue splits again on '^'. Null
        /// text fields become empty strings, and Smoke is kept only as a bool.
        /// </summary>
        public void SetPatientInfo(PatientInfo patient, string uid)
        {
            JsonPatient JsonPatient = new JsonPatient()
            {
                ID = patient.PatientId,
                Name = $"{patient.FirstName}^{patient.LastName}",
                Age = patient.Age,
                AgeUnit = patient.AgeUnit,
                Gender = patient.Gender,
                Birth = patient.Birthday,
                Height = patient.Height,
                Weight = patient.Weight,
                Race = patient.Race,
                Smoke = patient.Smoke == SmokeEnum.Smoker,
                Pacemaker = patient.Pacemaker,
                Department = patient.Department ?? "",
                RoomNum = patient.RoomNum ?? "",
                AccessNum = patient.AccessNum ?? "",
                StudyUId = uid ?? "",
                Description = patient.Description ?? "",
                Physician = patient.Physician ?? "",
                Comment = patient.Comment ?? "",
                History = patient.History ?? "",
            };
            JsonPatient.Pacemaker = patient.Pacemaker;
            // Urgent has no slot in the initializer above and reaches the stored object only
            // through this assignment.
            JsonPatient.Urgent = patient.Urgent;
            JsonHeader[kPatient] = JsonPatient;
        }

        /// <summary>
        /// Same replace-not-edit approach as SetPatientInfo, but Name is stored as given with no
        /// '^' joining, and height and weight carry their own unit values.
        /// </summary>
        public void SetPetInfo(PetInfo pet, string uid)
        {
            JsonPet JsonPet = new JsonPet()
            {
                ID = pet.PetId,
                Name = pet.Name,
                Client = pet.Client,
                Birth = pet.Birthday,
                Age = pet.Age,
                AgeUnit = pet.AgeUnit,
                Gender = pet.Gender,
                Neutered = pet.Neutered,
                Species = pet.Species,
                BodyType = pet.BodyType,
                Breeds = pet.Breeds,
                Height = pet.Height,
                HeightUnit = pet.HeightUnit,
                Weight = pet.Weight,
                WeightUnit = pet.WeightUnit,
                Pacemaker = pet.Pacemaker,
                Department = pet.Department ?? "",
                RoomNum = pet.RoomNum ?? "",
                AccessNum = pet.AccessNum ?? "",
                StudyUId = uid ?? "",
                Description = pet.Description ?? "",
                Physician = pet.Physician ?? "",
                Comment = pet.Comment ?? "",
                History = pet.History ?? "",
            };           
            JsonPet.Pacemaker = pet.Pacemaker;
            JsonPet.Urgent = pet.Urgent;
            JsonHeader[kPet] = JsonPet;
        }

        /// <summary>
        /// Keeps the stored Comment and History and takes every other field from info, writing the
        /// kept values into the caller's object too; passing null as uid leaves StudyUId empty in
        /// the new entry.
        /// </summary>
        public void UpdatePatientInfo(PatientInfo info)
        {
            var org = GetPatientInfo();
            info.Comment = org.Comment ?? "";
            info.History = org.History ?? "";
            SetPatientInfo(info, null);
        }

        public void UpdatePetInfo(PetInfo info)
        {
            var org = GetPetInfo();
            info.Comment = org.Comment ?? "";
            info.History = org.History ?? "";
            SetPetInfo(info, null);
        }

        /// <summary>
        /// Only ID, first and last name and Birthday come from the caller here. Every other field,
        /// Comment and History included, is copied from the stored entry into info before the entry
        /// is rebuilt, and StudyUId again becomes empty.
        /// </summary>
        public void UpdatePatientMandatory(PatientInfo info)
        {
            var org = GetPatientInfo();

            info.Age = org.Age;
            info.AgeUnit = org.AgeUnit;
            info.Gender = org.Gender;
            info.Race = org.Race;
            info.Weight = org.Weight;
            info.Height = org.Height;
            info.Smoke = org.Smoke;
            info.Pacemaker = org.Pacemaker;
            info.Department = org.Department ?? "";
            info.RoomNum = org.RoomNum ?? "";
            info.Description = org.Description ?? "";
            info.AccessNum = org.AccessNum ?? "";
            info.Physician = org.Physician ?? "";
            info.Urgent = org.Urgent;
            info.Comment = org.Comment ?? "";
            info.History = org.History ?? "";
            SetPatientInfo(info, null);
        }

        /// <summary>
        /// Unlike the patient variant this also keeps the stored Birthday, so only ID, Name and
        /// Client come from the caller.
        /// </summary>
        public void UpdatePetMandatory(PetInfo info)
        {
            var org = GetPetInfo();
            info.Birthday = org.Birthday;
            info.Age = org.Age;
            info.AgeUnit = org.AgeUnit;
            info.Gender = org.Gender;
            info.Neutered = org.Neutered;
            info.Species = org.Species;
            info.BodyType = org.BodyType;
            info.Breeds = org.Breeds;
            info.Weight = org.Weight;
            info.WeightUnit = org.WeightUnit;
            info.Height = org.Height;
            info.HeightUnit = org.HeightUnit;
            info.Pacemaker = org.Pacemaker;
            info.Department = org.Department ?? "";
            info.RoomNum = org.RoomNum ?? "";
            info.Description = org.Description ?? "";
            info.AccessNum = org.AccessNum ?? "";
            info.Physician = org.Physician ?? "";
            info.Urgent = org.Urgent;
            info.Comment = org.Comment ?? "";
            info.History = org.History ?? "";
            SetPetInfo(info, null);
        }

        /// <summary>
        /// This reads and rewrites the Pet section of a vet file and the Patient section of a
        /// human file. StudyUId is reset to empty.
        /// </summary>
        public void UpdateDoctorComment(string comment)
        {
            // On a freshly constructed instance both the Patient and the Pet entries exist, so
            // this branch is taken until WriteStream removes the Pet entry or ReadStream loads a
            // header without it.
            if (IsVet())
            {
                var pet = GetPetInfo();
                pet.Comment = comment ?? "";
                SetPetInfo(pet, null);
                return;
            }
            var info = GetPatientInfo();
            info.Comment = comment ?? "";
            SetPatientInfo(info, null);
        }

        /// <summary>
        /// Copies into the existing entry through an as-cast. After ReadStream the entry is a
        /// JsonElement, the cast gives null and the first assignment throws, so this works only
        /// before a file has been read into the instance. The same holds for SetFilter, SetSetting
        /// and SetWaveData.
        /// </summary>
        public void SetHospitalInfo(HospitalInfo hospitalInfo)
        {
            HospitalInfo hi = JsonHeader[kHospitalInfo] as HospitalInfo;
            hi.Hospital = hospitalInfo.Hospital;
            hi.Doctor = hospitalInfo.Doctor;
            hi.Location = hospitalInfo.Location;
            hi.DeviceID = hospitalInfo.DeviceID;
        }

        public void SetFilter(Filter filter)
        {
            Filter fs = JsonHeader[kFilter] as Filter;
            fs.Base = filter.Base;
            fs.Ac = filter.Ac;
            fs.Lpf = filter.Lpf;
            fs.Muscle = filter.Muscle;
        }

        public void SetSetting(bool demo)
        {
            (JsonHeader[kSetting] as JsonSetting).Demo = demo;
        }

        public void SetWaveData(WaveData waveData)
        {
            WaveData wd = JsonHeader[kWaveData] as WaveData;
            wd.Channels = waveData.Channels;
            wd.Sampling = waveData.Sampling;
            wd.Resolution = waveData.Resolution;
            wd.Duration = waveData.Duration;
            wd.PaceMakerSampling = waveData.PaceMakerSampling;
        }

        /// <summary>
        /// Packs the boolean arrays into PaceMaker at 25 bytes per array and always uses Count - 2
        /// arrays starting at list[offset]. Each array must hold at most 25 entries, shorter ones
        /// leave trailing zeros, and offset can be at most 2. Example: 12 arrays with offset 1 give
        /// count 10, a 250-byte buffer, and list[1] through list[10] copied, leaving out the first
        /// and the last. With fewer than 2 arrays the count is negative and the allocation throws
        /// OverflowException.
        /// </summary>
        public void SetPaceMakers(List<bool[]> list, int offset = 1)
        {
            int idx = 0;
            int count = list.Count - 2;
            PaceMaker = new byte[count * 25];
            for (int i = 0; i < count; i++)
            {
                foreach (var item in Array.ConvertAll(list[i + offset], p => (byte)(p ? 1 : 0)))
                {
                    PaceMaker[idx++] = item;
                }
            }
        }

        /// <summary>
        /// The cast needs the File entry to be a JsonElement, as it is after ReadStream; on a fresh
        /// instance the entry is a FileHeader and the cast throws. The section is turned back into
        /// text and parsed into a dictionary to pull out RecordTime.
        /// </summary>
        public FileHeader GetFileHeader()
        {
            return new FileHeader()
            {
                RecordTime = ((JsonElement)JsonSerializer.Deserialize<Dictionary<string, object>>(((JsonElement)JsonHeader[kFile]).ToString())["RecordTime"]).GetString()
            };
        }

        /// <summary>
        /// Builds a PatientInfo from whichever section is present, trying Patient first. A typed
        /// JsonPatient is serialized to a JsonElement so that typed entries and entries from a read
        /// file go through the same key-by-key setters. Any exception is swallowed and the partly
        /// filled info is returned, so an empty PatientInfo can also mean the header could not be
        /// read.
        /// </summary>
        public PatientInfo GetPatientInfo()
        {
            var info = new PatientInfo();
            try
            {
                if (JsonHeader.ContainsKey(kPatient))
                {
                    JsonElement jsonPatientElement = JsonHeader[kPatient] is JsonPatient typedPatient
                        ? JsonSerializer.SerializeToElement(typedPatient)
                        : (JsonElement)JsonHeader[kPatient];
                    var dic = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonPatientElement.ToString());
                    foreach (var item in dic)
                    {
                        // A JSON null arrives as a null object; casting the empty-string fallback
                        // to JsonElement then throws, the outer catch ends the loop, and the
                        // fields after it keep their defaults.
                        JsonElement jsonValue = (JsonElement)(item.Value ?? "");
                        switch(jsonValue.ValueKind)
                        {
                            case JsonValueKind.String:
                                SetPatientStringValue(item.Key, jsonValue.GetString(), ref info);
                                break;
                            case JsonValueKind.Number:
                                SetPatientNumberValue(item.Key, jsonValue, ref info);
                                break;
                            case JsonValueKind.True:
                                SetPatientBooleanValue(item.Key, true, ref info);
                                break;
                            case JsonValueKind.False:
                                SetPatientBooleanValue(item.Key, false, ref info);
                                break;
                            case JsonValueKind.Null:
                            case JsonValueKind.Undefined:
                            case JsonValueKind.Object:
                            case JsonValueKind.Array:
                                break;
                        }
                    }
                    return info;
                }
                // Reached for a vet file after ReadStream, since WriteStream removed the Patient
                // entry. Pet fields are mapped with the patient setters, so keys with no patient
                // meaning, such as Client or Species, are ignored, and a pet name without '^'
                // lands wholly in FirstName.
                if (JsonHeader.ContainsKey(kPet))
                {
                    if (JsonHeader[kPet].GetType() == typeof(JsonPatient))
                    {
                        var jp = (JsonHeader[kPet] as JsonPatient);
                        info.PatientId = jp.ID;
                        // A name without '^' gives one part, and LastName is then left unset.
                        var names = jp.Name.Split(new[] { '^' });
                        info.FirstName = names[0];
                        if (names.Length > 1) info.LastName = names[1];
                        info.Birthday = jp.Birth;
                        info.Age = jp.Age;
                        info.AgeUnit = jp.AgeUnit;
                        info.Gender = jp.Gender;
                        info.Height = jp.Height;
                        info.Weight = jp.Weight;
                        info.Pacemaker = jp.Pacemaker;
                        info.Department = jp.Department ?? "";
                        info.RoomNum = jp.RoomNum ?? "";
                        info.AccessNum = jp.AccessNum ?? "";
                        info.Description = jp.Description ?? "";
                        info.Physician = jp.Physician ?? "";
                        info.Comment = jp.Comment ?? "";
                        info.History = jp.History ?? "";
                        return info;
                    }
                    else
                    {
                        JsonElement jsonPetElement = (JsonElement)JsonHeader[kPet];
                        foreach (var item in JsonSerializer.Deserialize<Dictionary<string, object>>(jsonPetElement.ToString()))
                        {
                            JsonElement jsonValue = (JsonElement)(item.Value ?? "");
                            switch (jsonValue.ValueKind)
                            {
                                case JsonValueKind.String:
                                    SetPatientStringValue(item.Key, jsonValue.GetString(), ref info);
                                    break;
                                case JsonValueKind.Number:
                                    SetPatientNumberValue(item.Key, jsonValue, ref info);
                                    break;
                                case JsonValueKind.True:
                                    SetPatientBooleanValue(item.Key, true, ref info);
                                    break;
                                case JsonValueKind.False:
                                    SetPatientBooleanValue(item.Key, false, ref info);
                                    break;
                                case JsonValueKind.Null:
                                case JsonValueKind.Undefined:
                                case JsonValueKind.Object:
                                case JsonValueKind.Array:
                                    break;
                            }
                        }
                        return info;
                    }
                }
            }
            catch (Exception) { }
            return info;
        }

        /// <summary>
        /// Reads the Pet section directly for a typed JsonPet and key by key for a JsonElement from
        /// a read file. A missing Pet key throws KeyNotFoundException, which the catch turns into a
        /// default PetInfo, so a human file yields an empty result.
        /// </summary>
        public PetInfo GetPetInfo()
        {
            var info = new PetInfo();
            try
            {
                if (JsonHeader[kPet].GetType() == typeof(JsonPet))
                {
                    var jp = (JsonHeader[kPet] as JsonPet);
                    info.PetId = jp.ID;
                    info.Name = jp.Name;
                    info.Client = jp.Client;
                    info.Birthday = jp.Birth;
                    info.Age = jp.Age;
                    info.AgeUnit = jp.AgeUnit;
                    info.Gender = jp.Gender;
                    info.Neutered = jp.Neutered;
                    info.Species = jp.Species;
                    info.BodyType = jp.BodyType;
                    info.Breeds = jp.Breeds;
                    info.Height = jp.Height;
                    info.HeightUnit = jp.HeightUnit;
                    info.Weight = jp.Weight;
                    info.WeightUnit = jp.WeightUnit;
                    info.Pacemaker = jp.Pacemaker;
                    info.Department = jp.Department ?? "";
                    info.RoomNum = jp.RoomNum ?? "";
                    info.AccessNum = jp.AccessNum ?? "";
                    info.Description = jp.Description ?? "";
                    info.Physician = jp.Physician ?? "";
                    info.Comment = jp.Comment ?? "";
                    info.History = jp.History ?? "";
                }
                else
                {
                    JsonElement jsonPetElement = (JsonElement)JsonHeader[kPet];
                    var dic = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonPetElement.ToString());
                    foreach (var item in dic)
                    {
                        JsonElement jsonValue = (JsonElement)(item.Value ?? "");
                        switch (jsonValue.ValueKind)
                        {
                            case JsonValueKind.String:
                                SetPetStringValue(item.Key, jsonValue.GetString(), ref info);
                                break;
                            case JsonValueKind.Number:
                                SetPetNumberValue(item.Key, jsonValue, ref info);
                                break;
                            case JsonValueKind.True:
                                SetPetBooleanValue(item.Key, true, ref info);
                                break;
                            case JsonValueKind.False:
                                SetPetBooleanValue(item.Key, false, ref info);
                                break;
                            case JsonValueKind.Null:
                            case JsonValueKind.Undefined:
                            case JsonValueKind.Object:
                            case JsonValueKind.Array:
                                break;
                        }
                    }
                }
            }
            catch (Exception) { }
            return info;
        }

        /// <summary>
        /// A vet file is recognised only by the presence of the Pet key, because WriteStream
        /// removes the other section before serializing.
        /// </summary>
        public bool IsVet()
        {
            return JsonHeader.ContainsKey(kPet);
        }

        /// <summary>
        /// Keys are matched exactly and unknown keys are ignored, so "ID" and "Id" are both
        /// accepted, and so are "Birth" and "Birthday". An empty birth string leaves Birthday
        /// unchanged, while a non-empty one that Convert.ToDateTime cannot parse throws into the
        /// caller's catch.
        /// </summary>
        private void SetPatientStringValue(string key, string value, ref PatientInfo patient)
        {
            if (value == null) return;
            switch(key)
            {
                case "ID":
                case "Id":
                    patient.PatientId = value;
                    break;
                case "Name":
                    // Splitting "A^B^C" gives three parts, and only the first two are used; a name
                    // without '^' sets FirstName alone and leaves LastName empty.
                    var names = Regex.Split(value, "[\\^]");
                    patient.FirstName = string.Empty;
                    patient.LastName = string.Empty;
                    if (names.Length > 0)
                    {
                        patient.FirstName = names[0];
                        if (names.Length > 1) patient.LastName = names[1];
                    }
                    break;
                case "Department":
                    patient.Department = value;
                    break;
                case "RoomNum":
                    patient.RoomNum = value;
                    break;
                case "AccessNum":
                    patient.AccessNum = value;
                    break;
                case "Description":
                    patient.Description = value;
                    break;
                case "Physician":
                    patient.Physician = value;
                    break;
                case "Comment":
                    patient.Comment = value;
                    break;
                case "History":
                    patient.History = value;
                    break;
                case "FirstName":
                    patient.FirstName = value;
                    break;
                case "LastName":
                    patient.LastName = value;
                    break;
                case "Birthday":
                case "Birth":
                    if (value.Length > 0) patient.Birthday = Convert.ToDateTime(value);
                    break;
            }
        }

        /// <summary>
        /// GetInt32 throws on a fractional or out-of-range number, which ends GetPatientInfo's loop
        /// through its catch. The enum casts accept any integer without checking that it is a
        /// defined value.
        /// </summary>
        private void SetPatientNumberValue(string key, JsonElement value, ref PatientInfo patient)
        {
            switch (key)
            {
                case "Age":
                    patient.Age = value.GetInt32();
                    break;
                case "AgeUnit":
                    patient.AgeUnit = (AgeEnum)value.GetInt32();
                    break;
                case "Height":
                    patient.Height = value.GetDouble();
                    break;
                case "Weight":
                    patient.Weight = value.GetDouble();
                    break;
                case "Race":
                    patient.Race = (RaceEnum)value.GetInt32();
                    break;
                case "Gender":
                    patient.Gender = (GenderEnum)value.GetInt32();
                    break;
            }
        }

        /// <summary>
        /// Smoke maps true to Smoker and false to Nonsmoke. This is the inverse of SetPatientInfo,
        /// which stores true only for Smoker, so any other SmokeEnum value comes back as Nonsmoke.
        /// </summary>
        private void SetPatientBooleanValue(string key, bool yesNo, ref PatientInfo patient)
        {
            switch (key)
            {
                case "Pacemaker":
                    patient.Pacemaker = yesNo;
                    break;
                case "Smoke":
                    patient.Smoke = yesNo ? SmokeEnum.Smoker : SmokeEnum.Nonsmoke;
                    break;
                case "Urgent":
                    patient.Urgent = yesNo;
                    break;
            }
        }

        /// <summary>
        /// Mirrors the patient string setter but does no name splitting; PetId takes either "ID" or
        /// "Id".
        /// </summary>
        private void SetPetStringValue(string key, string value, ref PetInfo patient)
        {
            if (value == null) return;
            switch (key)
            {
                case "ID":
                case "Id":
                    patient.PetId = value;
                    break;
                case "Name":
                    patient.Name = value;
                    break;
                case "Client":
                    patient.Client = value;
                    break;
                case "Birthday":
                case "Birth":
                    if (value.Length > 0) patient.Birthday = Convert.ToDateTime(value);
                    break;
                case "Department":
                    patient.Department = value;
                    break;
                case "RoomNum":
                    patient.RoomNum = value;
                    break;
                case "AccessNum":
                    patient.AccessNum = value;
                    break;
                case "Description":
                    patient.Description = value;
                    break;
                case "Physician":
                    patient.Physician = value;
                    break;
                case "Comment":
                    patient.Comment = value;
                    break;
                case "History":
                    patient.History = value;
                    break;
            }
        }

        /// <summary>
        /// Besides the keys the patient setter reads, this also reads the unit and animal enums. As
        /// there, a non-integer value throws, and the caller's catch leaves later fields unset.
        /// </summary>
        private void SetPetNumberValue(string key, JsonElement value, ref PetInfo pet)
        {
            switch (key)
            {
                case "Age":
                    pet.Age = value.GetInt32();
                    break;
                case "AgeUnit":
                    pet.AgeUnit = (AgeEnum)value.GetInt32();
                    break;
                case "Height":
                    pet.Height = value.GetDouble();
                    break;
                case "HeightUnit":
                    pet.HeightUnit = (HeightEnum)value.GetInt32();
                    break;
                case "Weight":
                    pet.Weight = value.GetDouble();
                    break;
                case "WeightUnit":
                    pet.WeightUnit = (WeightEnum)value.GetInt32();
                    break;
                case "Gender":
                    pet.Gender = (GenderEnum)value.GetInt32();
                    break;
                case "Neutered":
                    pet.Neutered = (NeuteredEnum)value.GetInt32();
                    break;
                case "Species":
                    pet.Species = (SpeciesEnum)value.GetInt32();
                    break;
                case "BodyType":
                    pet.BodyType = (PetBodyTypeEnum)value.GetInt32();
                    break;
                case "Breeds":
                    pet.Breeds = (BreedsEnum)value.GetInt32();
                    break;
            }
        }

        /// <summary>
        /// Only Pacemaker and Urgent are read, because pets have no smoking field.
        /// </summary>
        private void SetPetBooleanValue(string key, bool yesNo, ref PetInfo pet)
        {
            switch (key)
            {
                case "Pacemaker":
                    pet.Pacemaker = yesNo;
                    break;
                case "Urgent":
                    pet.Urgent = yesNo;
                    break;
            }
        }

        /// <summary>
        /// Both the File and WaveData sections must be JsonElement entries, as after ReadStream.
        /// RecordTime goes back through Convert.ToDateTime from the string SetRecordTime wrote, and
        /// the Duration integer is handed to CommonLibs.Utils.RecordPeriodFrom.
        /// </summary>
        public Study GetStudyInfo()
        {
            return new Study()
            {
                RecordTime = Convert.ToDateTime(((JsonElement)JsonSerializer.Deserialize<Dictionary<string, object>>(((JsonElement)JsonHeader[kFile]).ToString())["RecordTime"]).GetString()),
                Period = CommonLibs.Utils.RecordPeriodFrom(((JsonElement)JsonSerializer.Deserialize<Dictionary<string, object>>(((JsonElement)JsonHeader[kWaveData]).ToString())["Duration"]).GetInt32()),
                Type = StudyType,
            };
        }

        /// <summary>
        /// Hospital, Doctor, Location and DeviceID are read in that order. A missing key stops
        /// there, and any fields not yet read become empty strings.
        /// </summary>
        public HospitalInfo GetHospitalInfo()
        {
            var info = new HospitalInfo();
            // This cast and the deserialization sit outside the try, so an entry that is not a
            // JsonElement throws to the caller instead of yielding empty strings.
            JsonElement jsonElement = (JsonElement)JsonHeader[kHospitalInfo];
            var dic = JsonSerializer.Deserialize<Dictionary<string, object>>(jsonElement.ToString());
            try
            {
                JsonElement jsonValue = (JsonElement)(dic["Hospital"]);
                info.Hospital = jsonValue.GetString();

                jsonValue = (JsonElement)(dic["Doctor"]);
                info.Doctor = jsonValue.GetString();

                jsonValue = (JsonElement)(dic["Location"]);
                info.Location = jsonValue.GetString();

                jsonValue = (JsonElement)(dic["DeviceID"]);
                info.DeviceID = jsonValue.GetString();
            }
            catch(Exception)
            {
                info.Hospital = info.Hospital ?? String.Empty;
                info.Doctor = info.Doctor ?? String.Empty;
                info.Location = info.Location ?? String.Empty;
                info.DeviceID = info.DeviceID ?? String.Empty;
            }

            return info;
        }

        /// <summary>
        /// There is no try here: a missing Model or Company key throws KeyNotFoundException, and
        /// the entry must be a JsonElement.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            var info = new DeviceInfo();
            var dic = JsonSerializer.Deserialize<Dictionary<string, object>>(((JsonElement)JsonHeader[kDeviceInfo]).ToString());

            JsonElement jsonValue = (JsonElement)(dic["Model"]);
            info.Model = jsonValue.GetString();

            jsonValue = (JsonElement)(dic["Company"]);
            info.Company = jsonValue.GetString();

            return info;
        }

        /// <summary>
        /// Deserializes the raw JSON of the vet or human section into its typed class to pick out
        /// StudyUId; both branches need the entry to be a JsonElement.
        /// </summary>
        public string GetStudyUid()
        {
            string studyUid;

            if (IsVet())
            {
                JsonElement jsonPetElement = (JsonElement)JsonHeader[kPet];
                var jp = JsonSerializer.Deserialize<JsonPet>(jsonPetElement.GetRawText());
                studyUid = jp.StudyUId;
            }
            else
            {
                var jp = JsonSerializer.Deserialize<JsonPatient>(((JsonElement)JsonHeader[kPatient]).GetRawText());
                studyUid = jp.StudyUId;
            }

            return studyUid;
        }
        /// <summary>
        /// Each value is read with GetInt32 or GetBoolean, and a missing key throws; the integers
        /// are cast to the filter enums without range checks.
        /// </summary>
        public Filter GetFilter()
        {
            var filter = new Filter();
            var dic = JsonSerializer.Deserialize<Dictionary<string, Object>>(((JsonElement)JsonHeader[kFilter]).ToString());

            JsonElement jsonValue = (JsonElement)(dic["Base"]);
            filter.Base = (DspBaseFilterEnum)jsonValue.GetInt32();

            jsonValue = (JsonElement)(dic["Ac"]);
            filter.Ac = (DspACFilterEnum)jsonValue.GetInt32();

            jsonValue = (JsonElement)(dic["Lpf"]);
            filter.Lpf = (DspLowPassFilterEnum)jsonValue.GetInt32();

            jsonValue = (JsonElement)(dic["Muscle"]);
            filter.Muscle = jsonValue.GetBoolean();

            return filter;
        }

        /// <summary>
        /// Only Demo is carried over into the returned object, and a missing key or a non-boolean
        /// value throws.
        /// </summary>
        public JsonSetting GetSetting()
        {
            JsonElement jsonElement = (JsonElement)JsonHeader[kSetting];
            return new JsonSetting()
            {
                Demo = ((JsonElement)JsonSerializer.Deserialize<Dictionary<string, Object>>(jsonElement.ToString())["Demo"]).GetBoolean(),
            };
        }
        /// <summary>
        /// All five keys must exist and hold numbers that fit their getters; Resolution is the only
        /// one read as a fraction.
        /// </summary>
        public WaveData GetWaveData()
        {
            var waveData = new WaveData();
            var dic = JsonSerializer.Deserialize<Dictionary<string, Object>>(((JsonElement)JsonHeader[kWaveData]).ToString());

            JsonElement jsonValue = (JsonElement)(dic["Channels"]);
            waveData.Channels = jsonValue.GetInt32();

            jsonValue = (JsonElement)(dic["Sampling"]);
            waveData.Sampling = jsonValue.GetInt32();

            jsonValue = (JsonElement)(dic["Resolution"]);
            waveData.Resolution = jsonValue.GetDouble();

            jsonValue = (JsonElement)(dic["Duration"]);
            waveData.Duration = jsonValue.GetInt32();

            jsonValue = (JsonElement)(dic["PaceMakerSampling"]);
            waveData.PaceMakerSampling = jsonValue.GetInt32();

            return waveData;
        }

        /// <summary>
        /// Written as UTF-8 at the start of every file and compared on read; its length sets how
        /// many bytes ReadHeader takes before the flag byte.
        /// </summary>
        private static readonly string Prefix = "FENMETRA_EKG";
        /// <summary>
        /// After the prefix, one byte carries the study type in bits 0 to 3 and the secured flag in
        /// bit 4, which is always set here because WriteStream always encrypts the header. Example:
        /// a study type of 3 is written as 0b1_0011, i.e. 0x13.
        /// </summary>
        private void WriteHeader(FileStream stream)
        {
            byte[] bufPre = Encoding.UTF8.GetBytes(Prefix);
            stream.Write(bufPre, 0, bufPre.Length);    // 10byte 포멧 구분자
            stream.WriteByte((byte)((byte)StudyType | 0b1_0000));
        }

        /// <summary>
        /// Returns 0 when the prefix does not match, so callers cannot tell a study type of 0 apart
        /// from failure. As a side effect it sets the static IsSecured from bit 4, which ReadStream
        /// uses next to decide whether to decrypt.
        /// </summary>
        public static StudyEnum ReadHeader(FileStream stream)
        {
            byte[] bufPre = new byte[Prefix.Length];
            stream.Read(bufPre, 0, bufPre.Length);
            if (Encoding.Default.GetString(bufPre) != Prefix) return 0;
            var flagNStudyType = (byte)stream.ReadByte();
            IsSecured = (flagNStudyType & 0b1_0000) > 0;
            return (StudyEnum)(flagNStudyType & 0b0_1111);
        }

        /// <summary>
        /// Removes the unused section from JsonHeader for good before serializing, so afterwards
        /// the instance keeps only the chosen one. The header goes from JSON to UTF-8, to Base64,
        /// through AES256.Instance.EncryptText and back to UTF-8 bytes. Wave and PaceMaker must
        /// both be set.
        /// </summary>
        public void WriteStream(FileStream stream, bool isVet = false)
        {
            JsonHeader.Remove(isVet ? kPatient : kPet);
            string jsonString = JsonSerializer.Serialize(JsonHeader);
            string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonString));
            string encryptString = AES256.Instance.EncryptText(base64String);
            byte[] jsonHeaderBytes = Encoding.UTF8.GetBytes(encryptString);

            WriteHeader(stream);

            // Disposing the BinaryWriter also closes the FileStream, as BinaryWriter does by
            // default, so the stream cannot be used after this method.
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Each block is preceded by its byte count as a 4-byte int. ReadStream reads the
                // blocks back in the same order: header, wave, pacemaker, then subclass data.
                writer.Write(jsonHeaderBytes.Length);
                writer.Write(jsonHeaderBytes);

                // wave data
                byte[] bytes = new byte[Wave.Length * sizeof(int)];
                // Copies the ints in the machine's byte order; e.g. 5000 samples become 20000
                // bytes, and the length field reads 20000.
                Buffer.BlockCopy(Wave, 0, bytes, 0, bytes.Length);
                writer.Write(bytes.Length);
                writer.Write(bytes);

                // paceMaker
                writer.Write(PaceMaker.Length);
                writer.Write(PaceMaker);

                // Subclass data goes last and has no length prefix of its own, so
                // ReadAdditionalWaveData must know its own size.
                WriteAdditionalWaveData(writer);
            }
        }

        /// <summary>
        /// Returns false on a bad prefix, or when the header JSON or a Parse hook throws. Errors in
        /// the Base64 decoding or in the later block reads are not caught and reach the caller. On
        /// success every JsonHeader entry is a JsonElement, the form the Get methods rely on.
        /// </summary>
        public bool ReadStream(FileStream stream)
        {
            if (ReadHeader(stream) == 0) return false;

            using (BinaryReader reader = new BinaryReader(stream))
            {
                // 헤더 읽기
                int numBytes = reader.ReadInt32();
                // LimitToRemaining keeps a corrupt or oversized length from asking for more bytes
                // than the file still holds.
                byte[] bufferHeader = reader.ReadBytes(LimitToRemaining(reader, numBytes));
                string encryptString = Encoding.Default.GetString(bufferHeader);
                // IsSecured was just set by ReadHeader; when its flag bit is clear, the header
                // text is taken as plain Base64.
                string base64String = IsSecured ? AES256.Instance.DecryptText(encryptString) : encryptString;
                byte[] jsonBytes = Convert.FromBase64String(base64String);
                try
                {
                    string json = Encoding.UTF8.GetString(jsonBytes);
                    // Replacing the whole dictionary drops the typed objects built in the field
                    // initializer, including the device strings set by the constructor.
                    JsonHeader = JsonSerializer.Deserialize<Dictionary<string, Object>>(json);
                    ParseDiagnosisInfo();
                    ParseEventData();
                }
                catch (Exception)
                {
                    return false;
                }

                // Leads data
                numBytes = reader.ReadInt32();
                byte[] bufferWave = reader.ReadBytes(LimitToRemaining(reader, numBytes));
                // The sample count is the byte count divided by 4, e.g. 20000 bytes give 5000
                // samples.
                Wave = new int[bufferWave.Length / sizeof(int)];
                Buffer.BlockCopy(bufferWave, 0, Wave, 0, bufferWave.Length);

                // Paceamker data
                numBytes = reader.ReadInt32();
                PaceMaker = reader.ReadBytes(LimitToRemaining(reader, numBytes));

                ReadAdditionalWaveData(reader);
            }

            return true;
        }

        /// <summary>
        /// Example: with stream Length 1000 and Position 900, numBytes 500 returns 100, and
        /// numBytes 50 is returned unchanged. A negative numBytes passes through as it is.
        /// </summary>
        private static int LimitToRemaining(BinaryReader reader, int numBytes)
        {
            long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
            if (remaining < 0) remaining = 0;
            return numBytes > remaining ? (int)remaining : numBytes;
        }

        /// <summary>
        /// Treats Wave as lead after lead: each lead spans samplingDuration * samplingCount
        /// samples, and pos counts windows of duration. Example: samplingCount 500,
        /// samplingDuration 10, leadNo 2, duration 2.5 and pos 1 give a byte offset of (20 + 2.5) *
        /// 500 * 4 = 45000, i.e. sample 11250, and 1250 samples are copied. There is no bounds
        /// clamp, so a window past the end makes Buffer.BlockCopy throw ArgumentException.
        /// </summary>
        public int[] GetWaveData(int samplingCount, int samplingDuration, int leadNo, double duration, int pos)
        {
            int[] data = new int[(int)(duration * samplingCount)];
            int byteOffset = (int)(((leadNo * samplingDuration) + pos * duration) * samplingCount * 4);
            Buffer.BlockCopy(Wave, byteOffset, data, 0, (int)(duration * samplingCount) * 4);
            return data;
        }

        /// <summary>
        /// Each byte equal to 1 at index i becomes the value i * 20, e.g. {0,1,0,1} yields {20,
        /// 60}. The cast wraps negative from index 1639, where i * 20 exceeds short.MaxValue. Null
        /// input returns null, not an empty array.
        /// </summary>
        public short[] GetPacemakerPositonData(byte[] src)
        {
            if (src != null)
            {
                List<short> dest = new List<short>();
                for (int i = 0; i < src.Length; i++)
                    if (src[i] == 1) dest.Add((short)(i * 20));     // 20msec
                return dest.ToArray();
            }
            else
                return null;
        }

        /// <summary>
        /// Start and count come from windows of duration: samplingCount 50, duration 2.5 and pos 2
        /// give start 250 and count 125, and if PaceMaker holds 300 bytes the count is clamped to
        /// 50. A start past the end makes the count negative, and the bool array allocation throws.
        /// </summary>
        public bool[] GetPaceMakers(int samplingCount, double duration, int pos)
        {
            int pos_ = (int)(pos * duration * samplingCount * 1.0);
            int count_ = (int)(duration * samplingCount);    
            if (pos_ + count_ > PaceMaker.Length) count_ = PaceMaker.Length - pos_;
            bool[] data = new bool[count_];
            // Buffer.BlockCopy copies raw bytes, so each stored 0 or 1 becomes false or true.
            Buffer.BlockCopy(PaceMaker, pos_, data, 0, count_);
            return data;
        }

        /// <summary>
        /// Same clamping with whole-unit start and length: samplingCount 25, startTime 4 and length
        /// 2 give start 100 and count 50.
        /// </summary>
        public bool[] GetPaceMakers(int samplingCount, int startTime, int length)
        {
            int pos_ = startTime * samplingCount;      
            int count_ = length * samplingCount;    
            if (pos_ + count_ > PaceMaker.Length) count_ = PaceMaker.Length - pos_;
            bool[] data = new bool[count_];
            Buffer.BlockCopy(PaceMaker, pos_, data, 0, count_);
            return data;
        }

        /// <summary>
        /// Static, so one value is shared by every instance and reflects the last ReadHeader call;
        /// it is true before any file has been read.
        /// </summary>
        public static bool IsSecured
        {
            get; private set;
        } = true;

        /// <summary>
        /// Sorts the codes into three kinds. Codes above 990 are option codes, and the last one
        /// wins; 701 to 739 are collected for grouping; every other code becomes one statement via
        /// BIMXMLComposer.GetDiagnosisStatements with isVet. The output holds the single statements
        /// in input order, then the grouped ones, then the option statement looked up with isVet
        /// false. Example: {101, 712, 715, 995} gives the text for 101, then R710 + "(" + text712 +
        /// ", " + text715 + ")", then the text for 995.
        /// </summary>
        public List<string> GetDiagnosisStatements(int[] nameCode, bool isVet = false)
        {
            List<string> statements = new List<string>();

            List<int> codeList = new List<int>();
            int optionCode = 0;
            for(int i = 0; i < nameCode.Length; i++)
            {
                if (nameCode[i] > 990)
                    optionCode = nameCode[i];
                else if (nameCode[i] > 700 && nameCode[i] < 740)
                    codeList.Add(nameCode[i]);
                else
                    statements.Add(BIMXMLComposer.GetDiagnosisStatements(nameCode[i], isVet));
            }

            AddGroupedStatement(ref statements, codeList);

            if (optionCode != 0)
                statements.Add(BIMXMLComposer.GetDiagnosisStatements(optionCode, false));

            return statements;
        }

        /// <summary>
        /// Groups use open ranges, 711 to 719, 721 to 729 and 731 to 739. Codes 701 to 710, 720 and
        /// 730 are routed here by GetDiagnosisStatements but fall in no group and produce no text.
        /// Within a group the texts keep input order and are joined with ", ", and a group is
        /// appended only if it has at least one member.
        /// </summary>
        private void AddGroupedStatement(ref List<string> statements, List<int> codes)
        {
            int[] count = new int[3]; // k710, k720, k730 그룹
            string[] groupStr = { Properties.Resources.R710 + "(", Properties.Resources.R720 + "(",  Properties.Resources.R730 + "(" };
            int[] lIndex = { 710, 720, 730 };
            int[] uIndex = { 720, 730, 740 };

            for (int i = 0; i < 3; i++)
            {
                foreach (var item in codes)
                {
                    if (item > lIndex[i] && item < uIndex[i])
                    {
                        if (count[i] > 0) groupStr[i] += ", ";
                        groupStr[i] += BIMXMLComposer.GetDiagnosisStatements(item, false);
                        ++count[i];
                    }
                }

                if (count[i] > 0) groupStr[i] += ")";
            }

            for (int i = 0; i < 3; i++)
                if (count[i] > 0)
                    statements.Add(groupStr[i]);
        }
    }
}
