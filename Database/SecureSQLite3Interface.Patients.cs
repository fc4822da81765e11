using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// Patients, pets and their studies.
    /// </summary>
    public partial class SecureSQLite3Interface
    {
        /// <summary>
        /// Adds a patient; with updateKey the patient takes the new row's key.
        /// </summary>
        public bool CreateRecord(PatientInfo info, bool updateKey)
        {
            int key = Insert("PatientTable", info, "Key");
            if (updateKey)
            {
                info.Key = key;
            }
            return key > 0;
        }

        /// <summary>
        /// Adds a pet; with updateKey the pet takes the new row's key.
        /// </summary>
        public bool CreateRecord(PetInfo info, bool updateKey)
        {
            int key = Insert("PetTable", info, "Key");
            if (updateKey)
            {
                info.Key = key;
            }
            return key > 0;
        }

        public bool UpdateRecord(PatientInfo info)
        {
            return Update("PatientTable", info, "Key");
        }

        public bool UpdateRecord(PetInfo info)
        {
            return Update("PetTable", info, "Key");
        }

        /// <summary>
        /// The patient of a key; an empty patient when there is none.
        /// </summary>
        public PatientInfo ReadPatientInfo(int key)
        {
            return ReadItems<PatientInfo>("SELECT * FROM PatientTable WHERE Key=@Key", ("@Key", key)).FirstOrDefault() ?? new PatientInfo();
        }

        /// <summary>
        /// The patient of an ID; an empty patient when there is none.
        /// </summary>
        public PatientInfo ReadPatientInfo(string patientId)
        {
            return ReadItems<PatientInfo>("SELECT * FROM PatientTable WHERE PatientId=@PatientId", ("@PatientId", patientId)).FirstOrDefault() ?? new PatientInfo();
        }

        /// <summary>
        /// The pet of a key; an empty pet when there is none.
        /// </summary>
        public PetInfo ReadPetInfo(int key)
        {
            return ReadItems<PetInfo>("SELECT * FROM PetTable WHERE Key=@Key", ("@Key", key)).FirstOrDefault() ?? new PetInfo();
        }

        /// <summary>
        /// The pet of an ID; an empty pet when there is none.
        /// </summary>
        public PetInfo ReadPetInfo(string petId)
        {
            return ReadItems<PetInfo>("SELECT * FROM PetTable WHERE PetId=@PetId", ("@PetId", petId)).FirstOrDefault() ?? new PetInfo();
        }

        /// <summary>
        /// Whether a patient or a pet holds the ID.
        /// </summary>
        public bool IsExistSameID(string id)
        {
            return Run("SELECT (SELECT COUNT(*) FROM PatientTable WHERE PatientId=@Id) + (SELECT COUNT(*) FROM PetTable WHERE PetId=@Id)",
                c => Convert.ToInt32(c.ExecuteScalar()), ("@Id", id)) > 0;
        }

        /// <summary>
        /// Deletes each patient with its studies' rows.
        /// </summary>
        public void DeleteRecord(List<PatientInfo> patients)
        {
            foreach (var patient in patients)
            {
                Execute("DELETE FROM StudyTable WHERE PatientKey=@Key; DELETE FROM PatientTable WHERE Key=@Key", ("@Key", patient.Key));
            }
        }

        /// <summary>
        /// Deletes every patient and pet.
        /// </summary>
        public void DeletePatientTable()
        {
            Execute("DELETE FROM PatientTable; DELETE FROM PetTable");
        }

        /// <summary>
        /// Adds a page of patients to the list, newest first, with the caller's WHERE clause when given; birth dates in the
        /// given date format. A patient has no record time, so Util's date terms match its birthday only.
        /// </summary>
        public void ReadPatientCollection(string whereClause, int offset, int count, DateFormatEnum dateFormat, PatientCollection collection)
        {
            foreach (var info in ReadItems<PatientInfo>($"SELECT *, NULL AS RecordTime FROM PatientTable {whereClause} ORDER BY Key DESC LIMIT @Count OFFSET @Offset",
                ("@Count", count), ("@Offset", offset)))
            {
                collection.Add(new PatientListItem
                {
                    Key = info.Key,
                    ID = info.PatientId,
                    FirstName = info.FirstName,
                    LastName = info.LastName,
                    BirthDate = info.Birthday.ToString(Utils.GetDateFormat(dateFormat)),
                    Sex = Utils.GenderLabelFrom(info.Gender),
                });
            }
        }

        /// <summary>
        /// A page of studies with their patients (alias p, its key as Key), newest first. The caller's condition is joined
        /// to the match of study and patient, so it starts with AND.
        /// </summary>
        public DataSet ReadPatientStudyRecord(string condition, int offset, int count)
        {
            return ReadStudyRecord("PatientTable", "p.PatientId, p.FirstName, p.LastName", condition, offset, count);
        }

        /// <summary>
        /// A page of studies with their pets (alias p; name as FirstName, client as LastName), as ReadPatientStudyRecord.
        /// </summary>
        public DataSet ReadPetStudyRecord(string condition, int offset, int count)
        {
            return ReadStudyRecord("PetTable", "p.PetId, p.Name AS FirstName, p.Client AS LastName", condition, offset, count);
        }

        private DataSet ReadStudyRecord(string table, string names, string condition, int offset, int count)
        {
            return ReadDataSet("SELECT s.Id, s.Type, s.Period, s.RecordFile, s.RecordTime, s.Status, s.AccessNum, p.Key, " + names + ", p.Birthday, p.Gender, p.Age " +
                $"FROM StudyTable s JOIN {table} p ON p.Key = s.PatientKey {condition} ORDER BY s.RecordTime DESC, s.Id DESC LIMIT @Count OFFSET @Offset",
                ("@Count", count), ("@Offset", offset));
        }

        /// <summary>
        /// Sets the transfer status of a study, found by its id or its record file; its other columns stay.
        /// </summary>
        public bool UpdateRecord(Study study)
        {
            return Execute("UPDATE StudyTable SET Status=@Status WHERE Id=@Id OR RecordFile=@RecordFile",
                ("@Status", study.Status), ("@Id", study.Id), ("@RecordFile", study.RecordFile)) > 0;
        }
    }
}
