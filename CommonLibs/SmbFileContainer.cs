using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace CommonLibs
{
    /// <summary>
    /// A shared folder that files are listed in, fetched from and copied to: a \\host\share[\folder] path is reached
    /// over SMB 2 with the ID and password, any other path is a plain folder.
    /// </summary>
    public class SmbFileContainer
    {
        public string NetworkPath { get; }

        private readonly string _id;
        private readonly string _passwd;

        private bool IsShare => NetworkPath.StartsWith(@"\\");

        public SmbFileContainer(string networkPath, string id, string passwd)
        {
            NetworkPath = networkPath;
            _id = id;
            _passwd = passwd;
        }

        public Task<bool> IsValidConnectionAsync()
        {
            if (IsShare)
            {
                return Task.Run(() =>
                {
                    try
                    {
                        return Share((store, folder) => store.CloseFile(OpenFolder(store, folder))) == NTStatus.STATUS_SUCCESS;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
            }
            return Task.Run(() => Directory.Exists(NetworkPath));
        }

        /// <summary>
        /// Full paths of the files whose names match the filter, case-insensitively, sorted by name.
        /// </summary>
        public List<string> ListFiles(string filter)
        {
            if (IsShare)
            {
                return Share((store, folder) =>
                {
                    var handle = OpenFolder(store, folder);
                    store.QueryDirectory(out List<QueryDirectoryFileInformation> entries, handle, filter, FileInformationClass.FileDirectoryInformation);
                    store.CloseFile(handle);
                    return entries.Cast<FileDirectoryInformation>().Where(e => !e.FileAttributes.HasFlag(FileAttributes.Directory))
                        .Select(e => NetworkPath.TrimEnd('\\') + "\\" + e.FileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                });
            }
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            return Directory.GetFiles(NetworkPath, filter, options).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void FetchFile(string localPath, string remoteFile)
        {
            if (IsShare)
            {
                Share((store, folder) =>
                {
                    var handle = OpenFile(store, folder, remoteFile, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, 0);
                    using (var local = File.Create(localPath))
                    {
                        while (true)
                        {
                            var status = store.ReadFile(out byte[] data, handle, local.Length, (int)store.MaxReadSize);
                            if (status == NTStatus.STATUS_END_OF_FILE || data?.Length == 0)
                            {
                                break;
                            }
                            Check(status, remoteFile);
                            local.Write(data, 0, data.Length);
                        }
                    }
                    return store.CloseFile(handle);
                });
                return;
            }
            File.Copy(Path.Combine(NetworkPath, Path.GetFileName(remoteFile)), localPath, true);
        }

        /// <summary>
        /// Deletes the file of the same name in the folder.
        /// </summary>
        public void DeleteFile(string file)
        {
            if (IsShare)
            {
                Share((store, folder) => store.CloseFile(OpenFile(store, folder, file, AccessMask.DELETE, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DELETE_ON_CLOSE)));
                return;
            }
            File.Delete(Path.Combine(NetworkPath, Path.GetFileName(file)));
        }

        public StudyStatusEnum CopyFile(string localPath, CancellationToken token)
        {
            try
            {
                if (IsShare)
                {
                    Share((store, folder) =>
                    {
                        var handle = OpenFile(store, folder, localPath, AccessMask.GENERIC_WRITE, CreateDisposition.FILE_OVERWRITE_IF, 0);
                        var data = File.ReadAllBytes(localPath);
                        for (int offset = 0; offset < data.Length; offset += (int)store.MaxWriteSize)
                        {
                            var chunk = data.AsSpan(offset, Math.Min((int)store.MaxWriteSize, data.Length - offset)).ToArray();
                            Check(store.WriteFile(out int _, handle, offset, chunk), localPath);
                        }
                        return store.CloseFile(handle);
                    });
                    return StudyStatusEnum.COMPLETED;
                }
                File.Copy(localPath, Path.Combine(NetworkPath, Path.GetFileName(localPath)), true);
                return StudyStatusEnum.COMPLETED;
            }
            catch (Exception ex)
            {
                Log.Write($"SmbFileContainer.CopyFile: {ex.Message}");
                return StudyStatusEnum.ABORTED;
            }
        }

        /// <summary>
        /// Runs the conversation on a task of its own and waits for it: an interrupt of the calling thread (the GDT
        /// session's Close) does not cut it short, as it does not cut short a plain folder's file calls. The thread waits
        /// on until the conversation has ended, then takes the interrupt again for its next wait or sleep.
        /// </summary>
        private T Share<T>(Func<ISMBFileStore, string, T> job)
        {
            var conversation = Task.Run(() => Converse(job));
            bool interrupted = false;
            while (!conversation.IsCompleted)
            {
                try
                {
                    ((IAsyncResult)conversation).AsyncWaitHandle.WaitOne();
                }
                catch (ThreadInterruptedException)
                {
                    interrupted = true;
                }
            }
            if (interrupted)
            {
                Thread.CurrentThread.Interrupt();
            }
            return conversation.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Connects to the host, logs in with the ID and password, connects the share and runs the job on it with the
        /// folder's path inside the share; a failed step throws.
        /// </summary>
        private T Converse<T>(Func<ISMBFileStore, string, T> job)
        {
            var parts = NetworkPath.Substring(2).TrimEnd('\\').Split('\\', 3);
            var client = new SMB2Client();
            if (!client.Connect(parts[0], SMBTransportType.DirectTCPTransport))
            {
                throw new IOException($"No connection to {parts[0]}");
            }
            try
            {
                Check(client.Login(string.Empty, _id, _passwd), "Login");
                var store = client.TreeConnect(parts[1], out NTStatus status);
                Check(status, parts[1]);
                try
                {
                    return job(store, parts.Length > 2 ? parts[2] : string.Empty);
                }
                finally
                {
                    store.Disconnect();
                }
            }
            finally
            {
                client.Disconnect();
            }
        }

        private static object OpenFolder(ISMBFileStore store, string folder)
        {
            Check(store.CreateFile(out object handle, out FileStatus _, folder, AccessMask.GENERIC_READ, FileAttributes.Directory,
                ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null), folder);
            return handle;
        }

        /// <summary>
        /// Opens the file of the same name (local or remote path) in the folder of the share.
        /// </summary>
        private static object OpenFile(ISMBFileStore store, string folder, string file, AccessMask access, CreateDisposition disposition, CreateOptions options)
        {
            var name = file.Substring(file.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var path = folder.Length > 0 ? folder + "\\" + name : name;
            Check(store.CreateFile(out object handle, out FileStatus _, path, access | AccessMask.SYNCHRONIZE, FileAttributes.Normal, ShareAccess.Read,
                disposition, options | CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null), path);
            return handle;
        }

        private static void Check(NTStatus status, string what)
        {
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw new IOException($"{what}: {status}");
            }
        }
    }
}
