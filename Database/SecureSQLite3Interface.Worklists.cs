using System.Collections.Generic;
using System.Data;

namespace Database
{
    /// <summary>
    /// Worklist orders as the worklist pages list, edit and delete them.
    /// </summary>
    public partial class SecureSQLite3Interface
    {
        public bool CreateRecord(PetWorklist worklist)
        {
            return Insert("PetWorklistTable", worklist, "Id") > 0;
        }

        /// <summary>
        /// A page of orders by schedule time, with the caller's condition (no WHERE keyword) when given. The schedule time
        /// is also named RecordTime, for Util's date terms.
        /// </summary>
        public DataSet ReadWorklistRecord(string condition, int offset, int count)
        {
            return ReadOrders("WorklistTable", condition, offset, count);
        }

        /// <summary>
        /// A page of pet orders, as ReadWorklistRecord.
        /// </summary>
        public DataSet ReadPetWorklistRecord(string condition, int offset, int count)
        {
            return ReadOrders("PetWorklistTable", condition, offset, count);
        }

        private DataSet ReadOrders(string table, string condition, int offset, int count)
        {
            return ReadDataSet($"SELECT *, ScheduleTime AS RecordTime FROM {table} {(string.IsNullOrEmpty(condition) ? "" : "WHERE " + condition)} " +
                "ORDER BY ScheduleTime, Id LIMIT @Count OFFSET @Offset", ("@Count", count), ("@Offset", offset));
        }

        /// <summary>
        /// Writes the patient values of an order (as SetPatientInfo took them) into its row.
        /// </summary>
        public bool UpdateRecord(WorklistItem item)
        {
            return Execute("UPDATE WorklistTable SET PatientId=@PatientId, FirstName=@FirstName, LastName=@LastName, Birthday=@Birthday, Age=@Age, " +
                "AgeUnit=@AgeUnit, Gender=@Gender, Race=@Race, Smoke=@Smoke, Weight=@Weight, Height=@Height, Pacemaker=@Pacemaker, Department=@Department, " +
                "RoomNum=@RoomNum, AccessNum=@AccessNum, Physician=@Physician, StudyDescription=@StudyDescription WHERE Id=@Id",
                ("@PatientId", item.ID), ("@FirstName", item.FirstName), ("@LastName", item.LastName), ("@Birthday", item.Birthday), ("@Age", item.Age),
                ("@AgeUnit", (int)item.AgeUnit), ("@Gender", (int)item.Gender), ("@Race", (int)item.Race), ("@Smoke", (int)item.Smoke),
                ("@Weight", item.Weight), ("@Height", item.Height), ("@Pacemaker", item.Pacemaker), ("@Department", item.Department),
                ("@RoomNum", item.RoomNum), ("@AccessNum", item.AccessNumber), ("@Physician", item.Physician),
                ("@StudyDescription", item.StudyDescription), ("@Id", item.Key)) > 0;
        }

        /// <summary>
        /// Writes the pet values of an order (as SetPetInfo took them) into its row.
        /// </summary>
        public bool UpdateRecord(PetWorklistItem item)
        {
            return Execute("UPDATE PetWorklistTable SET PetId=@PetId, Name=@Name, Client=@Client, Birthday=@Birthday, Age=@Age, AgeUnit=@AgeUnit, " +
                "Gender=@Gender, Species=@Species, Weight=@Weight, Height=@Height, Pacemaker=@Pacemaker, Department=@Department, RoomNum=@RoomNum, " +
                "AccessNum=@AccessNum, Physician=@Physician, StudyDescription=@StudyDescription WHERE Id=@Id",
                ("@PetId", item.ID), ("@Name", item.Name), ("@Client", item.Client), ("@Birthday", item.Birthday), ("@Age", item.Age),
                ("@AgeUnit", (int)item.AgeUnit), ("@Gender", (int)item.Gender), ("@Species", (int)item.Species), ("@Weight", item.Weight),
                ("@Height", item.Height), ("@Pacemaker", item.Pacemaker), ("@Department", item.Department), ("@RoomNum", item.RoomNum),
                ("@AccessNum", item.AccessNumber), ("@Physician", item.Physician), ("@StudyDescription", item.StudyDescription), ("@Id", item.Key)) > 0;
        }

        /// <summary>
        /// Deletes the orders of the given ids.
        /// </summary>
        public void DeleteRecord(List<Worklist> worklists)
        {
            foreach (var worklist in worklists)
            {
                Execute("DELETE FROM WorklistTable WHERE Id=@Id", ("@Id", worklist.Id));
            }
        }

        /// <summary>
        /// Deletes the pet orders of the given ids.
        /// </summary>
        public void DeleteRecord(List<PetWorklist> worklists)
        {
            foreach (var worklist in worklists)
            {
                Execute("DELETE FROM PetWorklistTable WHERE Id=@Id", ("@Id", worklist.Id));
            }
        }
    }
}
