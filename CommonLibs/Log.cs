using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLibs
{
    /// <summary>
    /// The program's log file, in its data folder.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENMETRA", "ZALRINIX", "ZALRINIX.log");

        public static void Write(string message)
        {
            // One lock serializes writers on all threads and keeps ExportLog from copying a
            // half-written line.
            lock (_lock)
            {
                // CreateDirectory does nothing when the folder exists, so every write may be the
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Copies the log file into the folder, unless cancelled first.
        /// </summary>
        public static Task ExportLog(string folder, CancellationToken token)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                // The copy holds the same lock, so no line is written during it. With no log file
                // yet, only the folder is created.
                lock (_lock)
                {
                    if (File.Exists(FilePath))
                    {
                        File.Copy(FilePath, Path.Combine(folder, Path.GetFileName(FilePath)), true);
                    }
                }
            }, token);
        }
    }
}
