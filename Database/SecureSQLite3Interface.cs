/*
 * Keeps the program's SQLite database behind a single shared object whose one connection opens on
 * first use and is guarded by a lock. Every statement goes through Run, which opens the file and
 * creates missing tables when needed, binds the named values as parameters and hands the command
 * to a callback while still holding the lock. Insert, Update and ReadItems map an object's public
 * properties to columns of the same names by reflection, while ReadDataSet returns pages as a
 * DataTable typed from the declared column types. Worklist and study rows are written and read
 * column by column instead. After Close, the next call reopens the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using CommonLibs;
using Microsoft.Data.Sqlite;

namespace Database
{
    /// <summary>
    /// The program's database: one SQLite file in its data folder, its tables created when missing.
    /// </summary>
    public partial class SecureSQLite3Interface
    {
        /// <summary>
        /// Built when the class is first used; with the constructor private, GetInstance hands out
        /// only this object, so all callers share its connection and lock.
        /// </summary>
        private static readonly SecureSQLite3Interface _instance = new SecureSQLite3Interface();

        /// <summary>
        /// Taken by Run and by Close, so statements on the shared connection never overlap and
        /// Close cannot dispose the connection while a statement runs.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Null before the first Run and again after Close; Run opens it whenever it finds it null.
        /// </summary>
        private SqliteConnection _connection = null;

        /// <summary>
        /// Each table is made only if missing, so running this on every opening leaves existing
        /// tables and rows as they are; a column added here does not reach a table that already
        /// exists. The generic Insert, Update and ReadItems need a column named as each public
        /// property of the item, so these column names must follow the properties of PatientInfo,
        /// PetInfo and User.
        /// </summary>
        private const string _schema =
            "CREATE TABLE IF NOT EXISTS WorklistTable (Id INTEGER PRIMARY KEY AUTOINCREMENT, Type INTEGER, ScheduleTime DATETIME, " +
            "AccessNum TEXT, StudyUId TEXT, StudyDescription TEXT, Physician TEXT, PatientId TEXT, FirstName TEXT, LastName TEXT, " +
            "Birthday DATETIME, Age INTEGER, Gender INTEGER, Race INTEGER, Weight REAL, Height REAL, AgeUnit INTEGER, " +
            "Smoke INTEGER DEFAULT 0, Pacemaker INTEGER DEFAULT 0, Department TEXT, RoomNum TEXT);" +
            "CREATE TABLE IF NOT EXISTS StudyTable (Id INTEGER PRIMARY KEY AUTOINCREMENT, PatientKey INTEGER, Type INTEGER, Period INTEGER, " +
            "RecordFile TEXT, RecordTime DATETIME, Status INTEGER, AccessNum TEXT, Physician TEXT, StudyDescription TEXT, StudyUId TEXT);" +
            "CREATE TABLE IF NOT EXISTS PatientTable (Key INTEGER PRIMARY KEY AUTOINCREMENT, PatientId TEXT, FirstName TEXT, LastName TEXT, " +
            "Age INTEGER, AgeUnit INTEGER, Birthday DATETIME, Gender INTEGER, Race INTEGER, Smoke INTEGER, Height REAL, Weight REAL, Pacemaker INTEGER, " +
            "Urgent INTEGER, AccessNum TEXT, Department TEXT, RoomNum TEXT, Physician TEXT, Description TEXT, Comment TEXT, History TEXT, RegisterDate DATETIME);" +
            "CREATE TABLE IF NOT EXISTS PetTable (Key INTEGER PRIMARY KEY AUTOINCREMENT, PetId TEXT, Name TEXT, Client TEXT, Age INTEGER, AgeUnit INTEGER, " +
            "Birthday DATETIME, Gender INTEGER, Neutered INTEGER, Species INTEGER, BodyType INTEGER, Breeds INTEGER, Height REAL, HeightUnit INTEGER, " +
            "Weight REAL, WeightUnit INTEGER, Pacemaker INTEGER, Urgent INTEGER, AccessNum TEXT, Department TEXT, RoomNum TEXT, Physician TEXT, " +
            "Description TEXT, Comment TEXT, History TEXT, RegisterDate DATETIME);" +
            "CREATE TABLE IF NOT EXISTS PetWorklistTable (Id INTEGER PRIMARY KEY AUTOINCREMENT, Type INTEGER, ScheduleTime DATETIME, " +
            "AccessNum TEXT, StudyUId TEXT, StudyDescription TEXT, Physician TEXT, PetId TEXT, Name TEXT, Client TEXT, Birthday DATETIME, Age INTEGER, " +
            "Gender INTEGER, Species INTEGER DEFAULT 0, Race INTEGER DEFAULT 0, Weight REAL, Height REAL, AgeUnit INTEGER, Smoke INTEGER DEFAULT 0, " +
            "Pacemaker INTEGER DEFAULT 0, Department TEXT, RoomNum TEXT);" +
            "CREATE TABLE IF NOT EXISTS UserTable (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Password TEXT, Role INTEGER, " +
            "CreationDate DATETIME, ExpireDate DATETIME, LockCount INTEGER DEFAULT 0);";

        /// <summary>
        /// Opens nothing; the connection waits for the first Run.
        /// </summary>
        private SecureSQLite3Interface()
        { }

        public static SecureSQLite3Interface GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Run creates this folder before opening, so the database file is made on first use in the
        /// user's application data folder.
        /// </summary>
        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENMETRA", "ZALRINIX", "ZALRINIX.db");

        /// <summary>
        /// Runs a statement with its values as parameters, on the open database (opened and its tables made on first use).
        /// </summary>
        private T Run<T>(string sql, Func<SqliteCommand, T> action, params (string Name, object Value)[] values)
        {
            // Opening sits inside the lock, so two first calls cannot both open a connection.
            lock (_lock)
            {
                if (_connection == null)
                {
                    // Does nothing when the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    _connection = new SqliteConnection($"Data Source={FilePath}");
                    _connection.Open();
                    // The schema runs once per opening, which includes the first call after each
                    // Close.
                    using (var create = new SqliteCommand(_schema, _connection))
                    {
                        create.ExecuteNonQuery();
                    }
                }
                using (var command = new SqliteCommand(sql, _connection))
                {
                    foreach (var value in values)
                    {
                        // A null value is bound as SQL NULL through DBNull.Value.
                        command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
                    }
                    // The callback runs while the lock is held and the command is alive, so it
                    // must read everything it needs before returning; ReadItems and ReadDataSet
                    // fill their list or table here.
                    return action(command);
                }
            }
        }

        private int Execute(string sql, params (string, object)[] values)
        {
            // Returns the number of rows changed; callers that return bool treat 0 as failure,
            // such as an update whose key matches no row.
            return Run(sql, c => c.ExecuteNonQuery(), values);
        }

        /// <summary>
        /// Binds every public property, the key included, as "@" plus its name; Update needs the
        /// key's value for its WHERE clause.
        /// </summary>
        private static (string, object)[] ValuesOf(object item)
        {
            return item.GetType().GetProperties().Select(p => ("@" + p.Name, p.GetValue(item))).ToArray();
        }

        /// <summary>
        /// Inserts a row holding every property of the item but its key, one column of the same name each, and returns the new key.
        /// </summary>
        private int Insert(string table, object item, string key)
        {
            // The key is left out so AUTOINCREMENT assigns it. For PatientInfo this gives the 21
            // names after Key, from PatientId to RegisterDate.
            var names = item.GetType().GetProperties().Select(p => p.Name).Where(name => name != key).ToList();
            // Joining with ", @" after a leading "@" turns PatientId, FirstName into @PatientId,
            // @FirstName. The trailing SELECT runs on the same connection under the same lock, so
            // last_insert_rowid is the key of this row, which ExecuteScalar returns.
            return Run($"INSERT INTO {table} ({string.Join(", ", names)}) VALUES (@{string.Join(", @", names)}); SELECT last_insert_rowid()",
                c => Convert.ToInt32(c.ExecuteScalar()), ValuesOf(item));
        }

        /// <summary>
        /// Writes every property of the item into the row of its key.
        /// </summary>
        private bool Update(string table, object item, string key)
        {
            // Sets every property but the key, for example UPDATE PatientTable SET
            // PatientId=@PatientId, ... WHERE Key=@Key; an item whose key matches no row, such as
            // an unsaved one with key 0, returns false.
            var names = item.GetType().GetProperties().Select(p => p.Name).Where(name => name != key);
            return Execute($"UPDATE {table} SET {string.Join(", ", names.Select(name => $"{name}=@{name}"))} WHERE {key}=@{key}", ValuesOf(item)) > 0;
        }

        /// <summary>
        /// Maps NULL to null and leaves it to the caller; DATETIME text is read as DateTime, enums
        /// from the stored integer, and other values are converted, so a stored 1 read for a bool
        /// property becomes true.
        /// </summary>
        private static object ValueAt(SqliteDataReader reader, int ordinal, Type type)
        {
            if (reader.IsDBNull(ordinal)) return null;
            if (type == typeof(DateTime)) return reader.GetDateTime(ordinal);
            if (type.IsEnum) return Enum.ToObject(type, reader.GetInt64(ordinal));
            return Convert.ChangeType(reader.GetValue(ordinal), type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rows of a query as items, each property read from the column of its name.
        /// </summary>
        private List<T> ReadItems<T>(string sql, params (string, object)[] values) where T : new()
        {
            return Run(sql, c =>
            {
                var items = new List<T>();
                using (var reader = c.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new T();
                        foreach (var property in typeof(T).GetProperties())
                        {
                            // GetOrdinal fails for a property without a column of the same name,
                            // so the query must return a column for every public property of T;
                            // extra columns are ignored.
                            property.SetValue(item, ValueAt(reader, reader.GetOrdinal(property.Name), property.PropertyType));
                        }
                        items.Add(item);
                    }
                }
                return items;
            }, values);
        }

        /// <summary>
        /// The rows of a query as one table, its columns typed as declared: INTEGER int, REAL double, DATETIME DateTime, others string.
        /// </summary>
        private DataSet ReadDataSet(string sql, params (string, object)[] values)
        {
            return Run(sql, c =>
            {
                var table = new DataTable();
                using (var reader = c.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // The declared type picks the column type, for example Status INTEGER
                        // becomes int and RecordTime DATETIME becomes DateTime; TEXT and any other
                        // name become string.
                        table.Columns.Add(reader.GetName(i), reader.GetDataTypeName(i) switch
                        {
                            "INTEGER" => typeof(int),
                            "REAL" => typeof(double),
                            "DATETIME" => typeof(DateTime),
                            _ => typeof(string),
                        });
                    }
                    while (reader.Read())
                    {
                        // Each value is converted to its column's type; a NULL becomes DBNull,
                        // which a DataTable needs for an empty cell.
                        table.Rows.Add(table.Columns.Cast<DataColumn>().Select(column => ValueAt(reader, column.Ordinal, column.DataType) ?? DBNull.Value).ToArray());
                    }
                }
                var dataSet = new DataSet();
                dataSet.Tables.Add(table);
                return dataSet;
            }, values);
        }

        /// <summary>
        /// A page of a table's rows, with the caller's WHERE and ORDER BY clauses when given.
        /// </summary>
        public DataSet ReadRecordFrom(string table, string whereClause, string orderByClause, int offset, int count)
        {
            // The clauses go into the text as given, so each must be complete with its keyword or
            // be empty; only count and offset are parameters. With offset 40 and count 20 the page
            // is rows 41 to 60 in the given order.
            return ReadDataSet($"SELECT * FROM {table} {whereClause} {orderByClause} LIMIT @Count OFFSET @Offset", ("@Count", count), ("@Offset", offset));
        }

        /// <summary>
        /// Deletes every row of a table.
        /// </summary>
        public void DeleteTable(string table)
        {
            // Removes the rows but keeps the table; with AUTOINCREMENT, new keys go on from the
            // highest ever used.
            Execute($"DELETE FROM {table}");
        }

        public void Close()
        {
            lock (_lock)
            {
                // Setting the field to null makes the next Run reopen the file and rerun the
                // schema.
                _connection?.Dispose();
                _connection = null;
                // Closes pooled connections as well, so none keeps the database file open after
                // Close.
                SqliteConnection.ClearAllPools();
            }
        }

        /// <summary>
        /// The sixteen values shared by the worklist insert and update, enums as integers; Smoke,
        /// Pacemaker, Department and RoomNum are not among them.
        /// </summary>
        private static (string, object)[] WorklistValues(Worklist w)
        {
            return new (string, object)[]
            {
                ("@Type", (int)w.Type), ("@ScheduleTime", w.ScheduleTime), ("@AccessNum", w.AccessNum), ("@StudyUId", w.StudyUId),
                ("@StudyDescription", w.StudyDescription), ("@Physician", w.Physician), ("@PatientId", w.PatientId),
                ("@FirstName", w.FirstName), ("@LastName", w.LastName), ("@Birthday", w.Birthday), ("@Age", w.Age),
                ("@Gender", (int)w.Gender), ("@Race", (int)w.Race), ("@Weight", w.Weight), ("@Height", w.Height), ("@AgeUnit", (int)w.AgeUnit),
            };
        }

        public bool CreateRecord(Worklist worklist)
        {
            // Rows added here get Smoke and Pacemaker from their default 0, while Department and
            // RoomNum stay NULL.
            return Execute("INSERT INTO WorklistTable (Type, ScheduleTime, AccessNum, StudyUId, StudyDescription, Physician, PatientId, FirstName, " +
                "LastName, Birthday, Age, Gender, Race, Weight, Height, AgeUnit) VALUES (@Type, @ScheduleTime, @AccessNum, @StudyUId, @StudyDescription, " +
                "@Physician, @PatientId, @FirstName, @LastName, @Birthday, @Age, @Gender, @Race, @Weight, @Height, @AgeUnit)", WorklistValues(worklist)) > 0;
        }

        /// <summary>
        /// Replaces the orders of the same patient and study kind with the given one.
        /// </summary>
        public bool UpdateRecord(Worklist worklist)
        {
            // Rows are found by PatientId and Type rather than by Id, so every order of that
            // patient and kind is overwritten; when none matches, the result is false and nothing
            // is added.
            return Execute("UPDATE WorklistTable SET ScheduleTime=@ScheduleTime, AccessNum=@AccessNum, StudyUId=@StudyUId, " +
                "StudyDescription=@StudyDescription, Physician=@Physician, FirstName=@FirstName, LastName=@LastName, Birthday=@Birthday, Age=@Age, " +
                "Gender=@Gender, Race=@Race, Weight=@Weight, Height=@Height, AgeUnit=@AgeUnit WHERE PatientId=@PatientId AND Type=@Type",
                WorklistValues(worklist)) > 0;
        }

        /// <summary>
        /// Deletes the orders of each patient and study kind that are scheduled up to the given time.
        /// </summary>
        public bool DeleteRecords(List<Worklist> worklists)
        {
            // Sums the rows deleted over all given orders.
            int count = 0;
            foreach (var w in worklists)
            {
                // Only orders at or before the given time go: with orders at 9:00 and 11:00 for
                // the same patient and kind, an entry scheduled at 10:00 deletes the 9:00 one.
                count += Execute("DELETE FROM WorklistTable WHERE PatientId=@PatientId AND Type=@Type AND ScheduleTime<=@ScheduleTime",
                    ("@PatientId", w.PatientId), ("@Type", (int)w.Type), ("@ScheduleTime", w.ScheduleTime));
            }
            // True when at least one row went, even if some entries matched nothing.
            return count > 0;
        }

        /// <summary>
        /// Number of rows of a table, with the caller's WHERE clause when one is given.
        /// </summary>
        public int ReadRecordCountFrom(string table, string whereClause = null)
        {
            // A null clause adds nothing to the text, so the whole table is counted.
            return Run($"SELECT COUNT(*) FROM {table} {whereClause}", c => Convert.ToInt32(c.ExecuteScalar()));
        }

        /// <summary>
        /// Adds a study; the study takes the new row's id.
        /// </summary>
        public bool CreateRecord(Study study)
        {
            // Enums are stored as integers, and ExecuteScalar returns the new row's id from the
            // trailing SELECT.
            study.Id = Run("INSERT INTO StudyTable (PatientKey, Type, Period, RecordFile, RecordTime, Status, AccessNum, Physician, StudyDescription, StudyUId) " +
                "VALUES (@PatientKey, @Type, @Period, @RecordFile, @RecordTime, @Status, @AccessNum, @Physician, @StudyDescription, @StudyUId); SELECT last_insert_rowid()",
                c => Convert.ToInt32(c.ExecuteScalar()),
                ("@PatientKey", study.PatientKey), ("@Type", (int)study.Type), ("@Period", (int)study.Period), ("@RecordFile", study.RecordFile),
                ("@RecordTime", study.RecordTime), ("@Status", study.Status), ("@AccessNum", study.AccessNum), ("@Physician", study.Physician),
                ("@StudyDescription", study.StudyDescription), ("@StudyUId", study.StudyUId));
            // A positive id means the row was inserted.
            return study.Id > 0;
        }

        /// <summary>
        /// Deletes each study, found by its id or its record file.
        /// </summary>
        public void DeleteRecord(List<Study> studies)
        {
            foreach (var study in studies)
            {
                // A row matching either value is deleted, so other rows with the same record file
                // go too; a null RecordFile binds as NULL, which never equals, leaving only the id
                // to match.
                Execute("DELETE FROM StudyTable WHERE Id=@Id OR RecordFile=@RecordFile", ("@Id", study.Id), ("@RecordFile", study.RecordFile));
            }
        }

        /// <summary>
        /// All studies, the oldest recording first.
        /// </summary>
        public IEnumerable<Study> ReadOldestStudy()
        {
            // No condition, so every study comes back in the ascending order of ReadStudies.
            return ReadStudies("");
        }

        private List<Study> ReadStudies(string condition, params (string, object)[] values)
        {
            // The condition goes into the text ahead of ORDER BY, with its values bound as
            // parameters; Id breaks ties between equal record times so the order stays the same
            // from call to call.
            return Run($"SELECT * FROM StudyTable {condition} ORDER BY RecordTime, Id", c =>
            {
                var studies = new List<Study>();
                using (var reader = c.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Text columns read through as string, so NULL comes back as null; the
                        // number and time columns are read directly as int and DateTime.
                        studies.Add(new Study
                        {
                            Id = reader.GetInt32(reader.GetOrdinal("Id")),
                            PatientKey = reader.GetInt32(reader.GetOrdinal("PatientKey")),
                            Type = (StudyEnum)reader.GetInt32(reader.GetOrdinal("Type")),
                            Period = (RecordPeriodEnum)reader.GetInt32(reader.GetOrdinal("Period")),
                            RecordFile = reader["RecordFile"] as string,
                            RecordTime = reader.GetDateTime(reader.GetOrdinal("RecordTime")),
                            Status = reader.GetInt32(reader.GetOrdinal("Status")),
                            AccessNum = reader["AccessNum"] as string,
                            Physician = reader["Physician"] as string,
                            StudyDescription = reader["StudyDescription"] as string,
                            StudyUId = reader["StudyUId"] as string,
                        });
                    }
                }
                return studies;
            }, values);
        }

        /// <summary>
        /// The study files of a patient, oldest first, with their times in the given date format.
        /// </summary>
        public StudyCollection ReadStudyCollection(int patientKey, DateFormatEnum dateFormat)
        {
            // A new collection on each call, so a caller that needs a fresh list must read it
            // again.
            var collection = new StudyCollection();
            foreach (var study in ReadStudies("WHERE PatientKey=@PatientKey", ("@PatientKey", patientKey)))
            {
                // CreationTime keeps the raw time for sorting, while RecordTime is the chosen date
                // format followed by 24-hour hours, minutes and seconds.
                collection.Add(new StudyListItem
                {
                    Id = study.Id,
                    CreationTime = study.RecordTime,
                    RecordTime = study.RecordTime.ToString(Utils.GetDateFormat(dateFormat) + " HH:mm:ss"),
                    Period = study.Period,
                    FileName = study.RecordFile,
                });
            }
            return collection;
        }
    }
}
