/*
 * Drives the SQLite database singleton the way the program's pages do, creating, reading, paging,
 * searching, updating and deleting users, patients, pets, studies and worklist orders. Each test
 * checks the results through the interface's own readers or through raw SQL. Every test shares the
 * same singleton and its file, so a test either empties its table first or counts rows relative to
 * what was already there. The Search helper builds search conditions the way the list pages do,
 * with a LIKE list over columns plus the date terms that Util derives from date-like text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CommonLibs;
using Database;
using Xunit;

namespace ZALRINIX.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// These are the columns that the patient and worklist searches run LIKE over; the study
        /// search prefixes each of them with p. for the joined patient-study query.
        /// </summary>
        private static readonly string[] _patientColumns = { "PatientId", "FirstName", "LastName", "AccessNum" };

        /// <summary>
        /// Reads only the first table of the returned DataSet and turns its rows into a list, so
        /// tests can count and index them.
        /// </summary>
        private static List<DataRow> RowsOf(DataSet dataSet)
        {
            return dataSet.Tables[0].Rows.Cast<DataRow>().ToList();
        }

        /// <summary>
        /// A search page's condition: its prefix, the LIKE list over its columns, the date terms when the text is a date, its close.
        /// </summary>
        private static string Search(string text, string prefix, string close, params string[] columns)
        {
            // Doubles single quotes so that text such as O'Hara stays inside the SQL literal; the
            // date helper below gets the raw text instead.
            string keyword = text.Replace("'", "''");
            // For the text min with the prefix WHERE, this gives WHERE PatientId LIKE '%min%' OR
            // FirstName LIKE '%min%' OR LastName LIKE '%min%' OR AccessNum LIKE '%min%', followed
            // by a space before any date terms.
            string condition = prefix + string.Join(" OR ", columns.Select(column => column + " LIKE '%" + keyword + "%'")) + " ";
            try
            {
                // For text that is not a date, the helper throws FormatException, as the patients
                // test asserts; the catch keeps the condition to the LIKE list alone.
                condition += Util.GetDateSearchConditionStatement(text);
            }
            catch
            {
            }
            // close ends a parenthesis that the prefix opened, or is empty when the prefix is a
            // bare WHERE.
            return condition + close;
        }

        [Fact]
        public void UsersAreAddedCheckedPagedUpdatedAndDeleted()
        {
            var db = SecureSQLite3Interface.GetInstance();
            // Emptying UserTable first makes the counts and page contents below exact.
            db.DeleteTable("UserTable");
            // The password is stored as the lowercase hex SHA-1 of the text; the test only checks
            // that this value comes back unchanged.
            string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("Secret#2024"))).ToLowerInvariant();
            // The expiry is the last second of the day six months ahead, and it must come back to
            // the second.
            var expiry = DateTime.Today.AddMonths(6).Add(new TimeSpan(23, 59, 59));
            for (int i = 0; i < 9; i++)
            {
                Assert.True(db.CreateRecord(new User { Name = "user" + i, Password = hash, Role = UserRoleEnum.Doctor, CreationDate = DateTime.Today, ExpireDate = expiry }));
            }
            Assert.True(db.IsExistSameUserName("user3"));
            Assert.False(db.IsExistSameUserName("nobody"));
            // An unknown name still yields a User object, with a null Password, rather than null.
            Assert.Null(db.ReadUserInfo("nobody").Password);

            var user = db.ReadUserInfo("user3");
            Assert.Equal((hash, UserRoleEnum.Doctor, expiry, 0), (user.Password, user.Role, user.ExpireDate, user.LockCount));
            // A lock count and a past expiry are written back to check that UpdateRecord persists
            // both columns.
            user.LockCount = 5;
            user.ExpireDate = DateTime.Today.AddDays(-1);
            Assert.True(db.UpdateRecord(user));
            user = db.ReadUserInfo("user3");
            Assert.Equal((5, DateTime.Today.AddDays(-1)), (user.LockCount, user.ExpireDate));

            // SystemSetupPage's pages of 7, newest first
            var page1 = RowsOf(db.ReadRecordFrom("UserTable", null, "ORDER BY Id DESC", 0, 7));
            // With offset 7 and limit 7, the nine users in descending Id fill the first page with
            // user8 to user2, which leaves user1 and user0 for the second page.
            var page2 = RowsOf(db.ReadRecordFrom("UserTable", null, "ORDER BY Id DESC", 7, 7));
            Assert.Equal(7, page1.Count);
            Assert.Equal(new[] { "user1", "user0" }, page2.Select(r => r.Field<string>("Name")));
            Assert.Equal("user8", page1[0].Field<string>("Name"));
            Assert.True(page1[0].Field<int>("Id") > page1[1].Field<int>("Id"));
            // Role comes back in the raw DataRow as its integer value.
            Assert.Equal((int)UserRoleEnum.Doctor, page1[0].Field<int>("Role"));
            Assert.Equal((DateTime.Today, expiry), (page1[0].Field<DateTime>("CreationDate"), page1[0].Field<DateTime>("ExpireDate")));

            // SystemSetupPage deletes by the list item's values, without id
            db.DeleteRecord(new List<User> { new User { Name = "user3", Password = hash, Role = UserRoleEnum.Doctor } });
            // The item's Id is left unset, yet the row is still found from the item's other
            // values.
            Assert.False(db.IsExistSameUserName("user3"));
            // Nine users minus user3 leaves 8.
            Assert.Equal(8, db.ReadRecordCountFrom("UserTable", null));

            // No user so far has the Admin role, so the check flips only after the admin row below
            // is added.
            Assert.False(db.IsExistAdminUser());
            db.CreateRecord(new User { Name = "admin", Password = hash, Role = UserRoleEnum.Admin, CreationDate = DateTime.Today, ExpireDate = expiry });
            Assert.True(db.IsExistAdminUser());
        }

        [Fact]
        public void PatientsAndPetsAreKeptSearchedAndDeletedWithTheirStudies()
        {
            var db = SecureSQLite3Interface.GetInstance();
            // Birthday, gender, height and pacemaker are set so that the read-back covers typed
            // columns, and the apostrophe exercises quoting.
            var patient = new PatientInfo { PatientId = "DB-P1", FirstName = "Mina", LastName = "O'Hara", Birthday = new DateTime(1980, 4, 3), Age = 44, Gender = GenderEnum.Female, Height = 165.5, Pacemaker = true };
            // Passing true is seen to fill patient.Key, which the later reads, the study rows and
            // the delete all depend on.
            Assert.True(db.CreateRecord(patient, true));
            Assert.True(patient.Key > 0);
            Assert.True(db.IsExistSameID("DB-P1"));
            // Changing the last name and smoking status checks that UpdateRecord rewrites the row
            // with this Key.
            patient.LastName = "Lee";
            patient.Smoke = SmokeEnum.Smoker;
            Assert.True(db.UpdateRecord(patient));
            var read = db.ReadPatientInfo(patient.Key);
            Assert.Equal(("DB-P1", "Lee", new DateTime(1980, 4, 3), GenderEnum.Female, SmokeEnum.Smoker, 165.5, true),
                (read.PatientId, read.LastName, read.Birthday, read.Gender, read.Smoke, read.Height, read.Pacemaker));
            // Reading by patient id and by Key must find the same row.
            Assert.Equal(patient.Key, db.ReadPatientInfo("DB-P1").Key);

            // PatientListPage's search: by name, by a date typed as the program shows or asks for it, and a text that is no date
            Assert.Throws<FormatException>(() => Util.GetDateSearchConditionStatement("Mina"));
            // min matches Mina through LIKE, which SQLite compares case-insensitively for ASCII;
            // the two dates are the birthday, 3 April 1980, in DDMMYYYY form and in plain yyyyMMdd
            // form.
            foreach (var text in new[] { "min", "03/04/1980", "19800403" })
            {
                var list = new PatientCollection();
                db.ReadPatientCollection(Search(text, "WHERE ", "", _patientColumns), 0, 100, DateFormatEnum.DDMMYYYY, list);
                var item = Assert.Single(list, p => p.Key == patient.Key);
                // The list item carries the birthday as text in the DDMMYYYY pattern, so it is
                // compared with the same formatting.
                Assert.Equal(("DB-P1", new DateTime(1980, 4, 3).ToString(Utils.GetDateFormat(DateFormatEnum.DDMMYYYY))), (item.ID, item.BirthDate));
            }
            var none = new PatientCollection();
            // The next day's date must not find the patient, so the date terms pin the exact
            // birthday.
            db.ReadPatientCollection(Search("04/04/1980", "WHERE ", "", _patientColumns), 0, 100, DateFormatEnum.DDMMYYYY, none);
            Assert.DoesNotContain(none, p => p.Key == patient.Key);

            // FileListPage's search over studies and their patients finds the study of that record day
            var recordTime = new DateTime(2023, 11, 20, 8, 15, 0);
            // The two studies are one day apart, and only the first one falls on the day searched
            // below.
            db.CreateRecord(new Study { PatientKey = patient.Key, Type = StudyEnum.Resting, RecordFile = "/tmp/db-p1-a.ekgx", RecordTime = recordTime });
            db.CreateRecord(new Study { PatientKey = patient.Key, Type = StudyEnum.Resting, RecordFile = "/tmp/db-p1-b.ekgx", RecordTime = recordTime.AddDays(1) });
            // The prefix AND ( and the close ) nest the LIKE and date terms inside the reader's
            // own condition; Single shows that the date terms pick the study by its record day,
            // since no patient column holds that date.
            var found = Assert.Single(RowsOf(db.ReadPatientStudyRecord(Search("20/11/2023", "AND ( ", ")", _patientColumns.Select(column => "p." + column).ToArray()), 0, 100)));
            // The joined row exposes the patient's Key and current LastName next to the study's
            // file and time.
            Assert.Equal(("/tmp/db-p1-a.ekgx", patient.Key, "Lee", recordTime), (found.Field<string>("RecordFile"), found.Field<int>("Key"), found.Field<string>("LastName"), found.Field<DateTime>("RecordTime")));

            // A delete with only Key set removes the patient and, as the count below shows, its
            // studies too.
            db.DeleteRecord(new List<PatientInfo> { new PatientInfo { Key = patient.Key } });
            Assert.False(db.IsExistSameID("DB-P1"));
            // A patient that no longer exists reads back as an object with a null PatientId.
            Assert.Null(db.ReadPatientInfo(patient.Key).PatientId);
            Assert.Equal(0, db.ReadRecordCountFrom("StudyTable", $"WHERE PatientKey={patient.Key}"));

            var pet = new PetInfo { PetId = "DB-V1", Name = "Bella", Client = "Cho", Birthday = new DateTime(2020, 5, 1), Species = SpeciesEnum.Cat, Weight = 4.2 };
            Assert.True(db.CreateRecord(pet, true));
            // IsExistSameID also finds pet ids.
            Assert.True(db.IsExistSameID("DB-V1"));
            pet.Client = "Choi";
            Assert.True(db.UpdateRecord(pet));
            var readPet = db.ReadPetInfo(pet.Key);
            Assert.Equal(("DB-V1", "Bella", "Choi", SpeciesEnum.Cat, 4.2), (readPet.PetId, readPet.Name, readPet.Client, readPet.Species, readPet.Weight));
            Assert.Equal(pet.Key, db.ReadPetInfo("DB-V1").Key);
            // DeletePatientTable clears the pet as well, so its id is gone afterwards.
            db.DeletePatientTable();
            Assert.False(db.IsExistSameID("DB-V1"));
        }

        [Fact]
        public void RetryQueueListsFailedStudiesUntilCleared()
        {
            var db = SecureSQLite3Interface.GetInstance();
            var patient = new PatientInfo { PatientId = "DB-R1", FirstName = "Retry", LastName = "Queue", Birthday = new DateTime(1970, 1, 2), Gender = GenderEnum.Male };
            db.CreateRecord(patient, true);
            // Other tests' studies stay in the table, so queued studies are counted first and
            // every check is relative to that count.
            int before = db.ReadRecordCountFrom("StudyTable", "WHERE Status > 0");
            var time = new DateTime(2024, 3, 15, 10, 0, 0);
            // A nonzero Status queues a study for retry: 25 and 12 queue these two, while the
            // third study below, with 0, is not queued.
            var export = new Study { PatientKey = patient.Key, Type = StudyEnum.Resting, Period = RecordPeriodEnum.Q10Sec, RecordFile = "/tmp/db-r1-a.ekgx", RecordTime = time, Status = 25, AccessNum = "A1", Physician = "Dr. Han" };
            var save = new Study { PatientKey = patient.Key, Type = StudyEnum.LongTerm, Period = RecordPeriodEnum.Q1Min, RecordFile = "/tmp/db-r1-b.ltecg", RecordTime = time.AddMinutes(5), Status = 12 };
            db.CreateRecord(export);
            db.CreateRecord(save);
            db.CreateRecord(new Study { PatientKey = patient.Key, Type = StudyEnum.Resting, RecordFile = "/tmp/db-r1-c.ekgx", RecordTime = time.AddMinutes(9), Status = 0 });
            Assert.Equal(before + 2, db.ReadRecordCountFrom("StudyTable", "WHERE Status > 0"));

            // RetryQueuePage's list query and the columns it reads
            var rows = RowsOf(db.ReadPatientStudyRecord("AND (Status > 0)", 0, 76)).Where(r => r.Field<int>("Key") == patient.Key).ToList();
            // The query used offset 0 and limit 76, as the retry page does, and was narrowed to
            // this patient because other tests' studies share the table.
            Assert.Equal(2, rows.Count);
            var row = rows.Single(r => r.Field<string>("RecordFile") == "/tmp/db-r1-a.ekgx");
            Assert.Equal(("DB-R1", "Retry", "Queue", new DateTime(1970, 1, 2), (int)GenderEnum.Male, time, (int)RecordPeriodEnum.Q10Sec, "A1", 25),
                (row.Field<string>("PatientId"), row.Field<string>("FirstName"), row.Field<string>("LastName"), row.Field<DateTime>("Birthday"),
                row.Field<int>("Gender"), row.Field<DateTime>("RecordTime"), row.Field<int>("Period"), row.Field<string>("AccessNum"), row.Field<int>("Status")));

            // the page's "remove from queue" names the study by its list item, without id; other columns stay
            Assert.True(db.UpdateRecord(new Study { PatientKey = patient.Key, RecordFile = "/tmp/db-r1-a.ekgx", RecordTime = time, AccessNum = "A1", Status = 0 }));
            Assert.Equal(before + 1, db.ReadRecordCountFrom("StudyTable", "WHERE Status > 0"));
            // TestEnvironment.Rows returns raw SQLite values, so integer columns compare as long.
            var kept = Assert.Single(TestEnvironment.Rows("SELECT * FROM StudyTable WHERE RecordFile='/tmp/db-r1-a.ekgx'"));
            // Physician, type and patient key survive, which shows the update changed Status
            // without blanking the columns the item left unset.
            Assert.Equal(("Dr. Han", (long)StudyEnum.Resting, (long)patient.Key), (kept["Physician"], kept["Type"], kept["PatientKey"]));
            // The second form, by Id alone, clears the other queued study; save.Id must have been
            // filled when its row was created for this to match.
            Assert.True(db.UpdateRecord(new Study { Id = save.Id, Status = 0 }));
            Assert.Equal(before, db.ReadRecordCountFrom("StudyTable", "WHERE Status > 0"));

            // after a successful send the page deletes the study by its list item too
            db.DeleteRecord(new List<Study> { new Study { PatientKey = patient.Key, RecordTime = time, RecordFile = "/tmp/db-r1-a.ekgx", AccessNum = "A1" } });
            // Three studies minus the deleted one leaves 2 for this patient.
            Assert.Equal(2, db.ReadRecordCountFrom("StudyTable", $"WHERE PatientKey={patient.Key}"));

            // vet mode lists pets' studies, the name and client as first and last name
            var pet = new PetInfo { PetId = "DB-RV1", Name = "Coco", Client = "Park" };
            // The pet's study below is queued with Status 21, and ReadPetStudyRecord takes the
            // same condition, offset and limit as the patient query.
            db.CreateRecord(pet, true);
            db.CreateRecord(new Study { PatientKey = pet.Key, Type = StudyEnum.Resting, RecordFile = "/tmp/db-rv1.ekgx", RecordTime = time, Status = 21 });
            var petRow = Assert.Single(RowsOf(db.ReadPetStudyRecord("AND (Status > 0)", 0, 76)), r => r.Field<string>("RecordFile") == "/tmp/db-rv1.ekgx");
            // The pet row maps Name to FirstName and Client to LastName, and its Key is the pet's
            // Key.
            Assert.Equal(("DB-RV1", "Coco", "Park", pet.Key), (petRow.Field<string>("PetId"), petRow.Field<string>("FirstName"), petRow.Field<string>("LastName"), petRow.Field<int>("Key")));
        }

        [Fact]
        public void WorklistOrdersAreSearchedEditedAndCleared()
        {
            var db = SecureSQLite3Interface.GetInstance();
            // Emptying the table makes the two orders below the only rows.
            db.DeleteTable("WorklistTable");
            // The first order carries every patient field, while the second has other dates and
            // names, so each search below can hit only the first.
            db.CreateRecord(new Worklist { Type = StudyEnum.ECG, ScheduleTime = new DateTime(2024, 3, 15, 9, 30, 0), PatientId = "DB-W1", FirstName = "Jae", LastName = "Kim", Birthday = new DateTime(1990, 6, 1), Age = 33, Gender = GenderEnum.Male, Height = 170, Weight = 70, AccessNum = "ACC9" });
            db.CreateRecord(new Worklist { Type = StudyEnum.ECG, ScheduleTime = new DateTime(2024, 3, 16, 9, 30, 0), PatientId = "DB-W2", FirstName = "Ara", LastName = "Yoon", Birthday = new DateTime(1985, 1, 1) });
            Assert.Equal(2, RowsOf(db.ReadWorklistRecord(null, 0, 76)).Count);

            // WorklistPage's search: name, schedule day, birthday
            foreach (var text in new[] { "kim", "15/03/2024", "01/06/1990" })
            {
                // kim hits LastName, 15/03/2024 hits the schedule day and 01/06/1990 hits the
                // birthday, all in DDMMYYYY form, wrapped in parentheses as the page nests them.
                var row = Assert.Single(RowsOf(db.ReadWorklistRecord(Search(text, "(", ")", _patientColumns), 0, 76)));
                // Smoke and Pacemaker were never set, and they read back as 0.
                Assert.Equal(("DB-W1", new DateTime(2024, 3, 15, 9, 30, 0), "ACC9", 70.0, 0, 0),
                    (row.Field<string>("PatientId"), row.Field<DateTime>("ScheduleTime"), row.Field<string>("AccessNum"), row.Field<double>("Weight"), row.Field<int>("Smoke"), row.Field<int>("Pacemaker")));
            }

            // the patient button edits the order's patient through its list item
            var first = RowsOf(db.ReadWorklistRecord(Search("DB-W1", "(", ")", _patientColumns), 0, 76))[0];
            // The order's Id becomes the list item's Key, which UpdateRecord uses to find the row.
            var item = new WorklistItem { Key = first.Field<int>("Id"), ID = "DB-W1", BirthDate = "01/06/1990", AccessNumber = "ACC9" };
            // GetPatientInfo parses the item's text birthday with the dd/MM/yyyy pattern, and
            // SetPatientInfo writes it back the same way.
            var info = item.GetPatientInfo("dd/MM/yyyy");
            info.LastName = "Kang";
            info.Pacemaker = true;
            item.SetPatientInfo(info, "dd/MM/yyyy");
            Assert.True(db.UpdateRecord(item));
            var edited = Assert.Single(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='DB-W1'"));
            // Pacemaker true is stored as 1, and the access number set on the item is kept.
            Assert.Equal(("Kang", 1L, "ACC9"), (edited["LastName"], edited["Pacemaker"], edited["AccessNum"]));
            // The birthday is stored as text that starts with the ISO date.
            Assert.StartsWith("1990-06-01", (string)edited["Birthday"]);

            // A delete by Id, type and patient id removes only this order and leaves the other
            // one.
            db.DeleteRecord(new List<Worklist> { new Worklist { Id = item.Key, Type = StudyEnum.ECG, PatientId = "DB-W1" } });
            Assert.Equal(1, db.ReadRecordCountFrom("WorklistTable", null));
            db.DeleteTable("WorklistTable");
            Assert.Equal(0, db.ReadRecordCountFrom("WorklistTable", null));

            // the vet worklist's PACS orders and search
            db.DeleteTable("PetWorklistTable");
            // The pet worklist uses its own table and searches its own columns: PetId, Name,
            // Client and AccessNum.
            db.CreateRecord(new PetWorklist { Type = StudyEnum.WORKLIST, ScheduleTime = new DateTime(2024, 3, 15, 11, 0, 0), PetId = "DB-PW1", Name = "Max", Client = "Lim", Birthday = new DateTime(2019, 2, 3), AccessNum = "PACC1" });
            // lim matches the Client column, and no date terms are added because the text is not a
            // date.
            var petRow = Assert.Single(RowsOf(db.ReadPetWorklistRecord(Search("lim", "(", ")", "PetId", "Name", "Client", "AccessNum"), 0, 76)));
            // Species, race and smoke were not set, so they read as 0.
            Assert.Equal(("DB-PW1", "Max", 0, 0, 0), (petRow.Field<string>("PetId"), petRow.Field<string>("Name"), petRow.Field<int>("Species"), petRow.Field<int>("Race"), petRow.Field<int>("Smoke")));
            db.DeleteRecord(new List<PetWorklist> { new PetWorklist { Id = petRow.Field<int>("Id"), PetId = "DB-PW1" } });
            Assert.Equal(0, db.ReadRecordCountFrom("PetWorklistTable"));
        }
    }
}
