/*
 * Gives the test run its own data location: a module initializer creates a fresh temporary root
 * and points the XDG config and data variables at it, so the program's files and database end up
 * there. Tests run one at a time because they share that root and its database. NewFolder hands
 * out empty subfolders, WaitFor polls a condition, and Rows reads the database file directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALRINIX.Tests
{
    /// <summary>
    /// Points the program's data folder (ApplicationData) at a temporary folder before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Root { get; private set; }

        /// <summary>
        /// A module initializer runs before other code in the assembly, so the variables are set
        /// before the program first resolves its folders.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "zalrinix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME and LocalApplicationData
            // from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // Checks every 20 ms, at least once; it returns false only after the deadline has
            // passed.
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Rows of a table of the program's database, read directly from its file.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(string sql)
        {
            var rows = new List<Dictionary<string, object>>();
            // Each call opens its own connection, which is closed when the method returns.
            using var connection = new SqliteConnection($"Data Source={Database.SecureSQLite3Interface.FilePath}");
            connection.Open();
            using var reader = new SqliteCommand(sql, connection).ExecuteReader();
            while (reader.Read())
            {
                var row = new Dictionary<string, object>();
                for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }
    }
}
