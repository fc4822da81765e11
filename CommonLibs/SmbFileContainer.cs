using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLibs
{
    /// <summary>
    /// A shared folder (a UNC share or a local folder) that files are listed in, fetched from and copied to.
    /// </summary>
    public class SmbFileContainer
    {
        public string NetworkPath { get; }

        public SmbFileContainer(string networkPath, string id, string passwd)
        {
            NetworkPath = networkPath;
        }

        public Task<bool> IsValidConnectionAsync()
        {
            return Task.Run(() => Directory.Exists(NetworkPath));
        }

        /// <summary>
        /// Full paths of the files whose names match the filter, case-insensitively, sorted by name.
        /// </summary>
        public List<string> ListFiles(string filter)
        {
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            return Directory.GetFiles(NetworkPath, filter, options).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void FetchFile(string localPath, string remoteFile)
        {
            File.Copy(Path.Combine(NetworkPath, Path.GetFileName(remoteFile)), localPath, true);
        }

        /// <summary>
        /// Deletes the file of the same name in the folder.
        /// </summary>
        public void DeleteFile(string file)
        {
            File.Delete(Path.Combine(NetworkPath, Path.GetFileName(file)));
        }

        public StudyStatusEnum CopyFile(string localPath, CancellationToken token)
        {
            try
            {
                File.Copy(localPath, Path.Combine(NetworkPath, Path.GetFileName(localPath)), true);
                return StudyStatusEnum.COMPLETED;
            }
            catch (Exception ex)
            {
                Log.Write($"SmbFileContainer.CopyFile: {ex.Message}");
                return StudyStatusEnum.ABORTED;
            }
        }
    }
}
