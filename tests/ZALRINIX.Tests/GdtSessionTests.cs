/*
 * Exercises the GdtSession singleton, which watches a shared folder for GDT order files and turns
 * them into worklist rows. Tests configure it with Session, write order files with Drop, and open
 * it either in auto mode, where it picks files up on its own, or in client mode, where only
 * GetRecord fetches. One test serves the folder over SMB with smbd, which covers the login and the
 * EMR export through the same share. Tests that open the session close it in finally, because
 * every test shares the one instance.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using CommonLibs;
using Database;
using ECG;
using ECG.FileFormat;
using ECG.Properties;
using GDT;
using Xunit;

namespace ZALRINIX.Tests
{
    public class GdtSessionTests
    {
        private static void Drop(string folder, string name, string recordType, string test = "EKG01")
        {
            // The assertions show what these fields become: Max, Muster, 4 May 1970, male, height
            // 180 and weight 80; the record type and the test code come from the arguments.
            string[] fields = { "8000" + recordType, "8315EKG1", "8316PRAX", "921802.10", "30004711", "3101Muster", "3102Max",
                "310304051970", "31101", "3622180", "362380", "8402" + test };
            // Each line starts with its own length in three digits, counting those digits and the
            // CRLF: 8315EKG1 has 8 characters, so its line is 013, then 8315EKG1, then CRLF, 13
            // characters in all.
            var text = string.Concat(System.Array.ConvertAll(fields, f => $"{f.Length + 5:D3}{f}\r\n"));
            // Writing under a tmp_ name and then renaming means the file appears under its watched
            // name only once it is complete.
            File.WriteAllText(Path.Combine(folder, "tmp_" + name), text);
            File.Move(Path.Combine(folder, "tmp_" + name), Path.Combine(folder, name));
        }

        private static GdtSession Session(string folder, bool auto)
        {
            // GetInstance returns the shared session, so every setting is reassigned each time.
            var session = GdtSession.GetInstance();
            session.AutoMode = auto;
            session.RemoteId = "PRAX";
            session.DeviceId = "EKG1";
            session.SharedFolder = folder;
            session.DateFormat = DateFormatEnum.DDMMYYYY;
            // A short cycle lets WaitFor see the file being picked up quickly.
            session.CycleTime = 100;
            return session;
        }

        [Fact]
        public async Task OrderFileBecomesWorklistAndCancelRemovesIt()
        {
            var folder = TestEnvironment.NewFolder();
            var session = Session(folder, true);
            int updates = 0;
            // Counts the Updated callbacks to tell when the worklist changed.
            GdtSession.GdtWorklistUpdateCallback counter = () => updates++;
            session.Updated += counter;
            try
            {
                Assert.True(await session.Open("user", "secret"));
                Drop(folder, "EKG1PRAX.012", "6302");
                // The session deletes the order file after reading it and raises Updated once.
                Assert.True(TestEnvironment.WaitFor(() => !File.Exists(Path.Combine(folder, "EKG1PRAX.012")) && updates == 1));

                var rows = TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='4711'");
                var row = Assert.Single(rows);
                Assert.Equal("Max", row["FirstName"]);
                Assert.Equal("Muster", row["LastName"]);
                Assert.StartsWith("1970-05-04", (string)row["Birthday"]);
                Assert.Equal((long)GenderEnum.Male, row["Gender"]);
                Assert.Equal(180.0, row["Height"]);
                Assert.Equal(80.0, row["Weight"]);
                // The access number is 12, the number in the file's extension .012 without its
                // leading zero.
                Assert.Equal("12", row["AccessNum"]);
                Assert.Equal((long)StudyEnum.ECG, row["Type"]);

                // another device's file and another test are left alone or dropped
                Drop(folder, "EKG1PRAX.013", "6302", "LZBD01");
                // An order with another test code is also removed, but it raises no update.
                Assert.True(TestEnvironment.WaitFor(() => !File.Exists(Path.Combine(folder, "EKG1PRAX.013"))));
                Assert.Equal(1, updates);

                // Record type 6303 cancels the order and removes its row, which raises the second
                // update.
                Drop(folder, "EKG1PRAX.014", "6303");
                Assert.True(TestEnvironment.WaitFor(() => updates == 2));
                Assert.Empty(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='4711'"));
            }
            finally
            {
                session.Updated -= counter;
                await session.Close();
            }
            // After Close, the session reports that it is no longer working.
            Assert.False(session.IsWorking);
        }

        [Fact]
        public async Task ClientModeFetchesOnlyOnGetRecordAndReopens()
        {
            var session = Session(TestEnvironment.NewFolder(), false);
            // Opening, closing and then reopening with a new folder shows that the shared session
            // can be reopened with changed settings.
            Assert.True(await session.Open("user", "secret"));
            await session.Close();

            var folder = TestEnvironment.NewFolder();
            session.SharedFolder = folder;
            Assert.True(await session.Open("user", "secret"));
            try
            {
                Drop(folder, "EKG1PRAX.021", "6302");
                // In client mode nothing picks the file up, so after half a second it is still
                // there.
                await Task.Delay(500);
                Assert.True(File.Exists(Path.Combine(folder, "EKG1PRAX.021")));

                // GetRecord reads and deletes the file and adds the worklist row.
                Assert.True(await session.GetRecord());
                Assert.False(File.Exists(Path.Combine(folder, "EKG1PRAX.021")));
                Assert.Single(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='4711' AND AccessNum='21'"));
            }
            finally
            {
                await session.Close();
                // Removes the 4711 order this test added, since other tests assert a single 4711
                // row.
                Database.SecureSQLite3Interface.GetInstance().DeleteRecords(new() { new() { PatientId = "4711", Type = StudyEnum.ECG, ScheduleTime = System.DateTime.Now } });
            }
        }

        [Fact]
        public async Task EmrExportAndGdtOrdersGoThroughAnSmbShareWithItsLogin()
        {
            // Debian's smbd serves the share on 127.0.0.1:445 (SMBLibrary's client has no other port) to the user root with
            // password "pw", kept in the test's own password database.
            var root = TestEnvironment.NewFolder();
            // The share root holds an emr folder for the export, while orders are dropped into the
            // share root itself.
            var share = Directory.CreateDirectory(Path.Combine(root, "share", "emr")).Parent.FullName;
            var conf = Path.Combine(root, "smb.conf");
            File.WriteAllText(conf, "[global]\ninterfaces = 127.0.0.1\nbind interfaces only = yes\nsmb ports = 445\ndisable netbios = yes\n" +
                $"passdb backend = tdbsam:{root}/passdb.tdb\nprivate dir = {root}\nlock directory = {root}\nstate directory = {root}\n" +
                $"cache directory = {root}\npid directory = {root}\nncalrpc dir = {root}/ncalrpc\nlog file = {root}/log\n[zalrinix]\npath = {share}\nread only = no\n");
            // smbpasswd -s reads the new password twice from standard input, and -a adds root to
            // that password database.
            using (var smbpasswd = Process.Start(new ProcessStartInfo("smbpasswd", $"-c {conf} -s -a root") { RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                smbpasswd.StandardInput.Write("pw\npw\n");
                smbpasswd.StandardInput.Close();
                smbpasswd.WaitForExit();
            }
            // -F keeps smbd in the foreground, and --no-process-group keeps it in this process's
            // tree, so Kill(true) ends it together with its children.
            using var smbd = Process.Start("smbd", $"-F --no-process-group -s {conf}");
            var session = Session(@"\\127.0.0.1\zalrinix", true);
            // polling without a pause, so that Close comes in the middle of a fetch
            session.CycleTime = 0;
            try
            {
                // Waits for smbd to accept connections on port 445 before anything uses the share.
                Assert.True(TestEnvironment.WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", 445); return true; } catch { return false; } }));
                Settings.Default.fileServer = (int)FileformatType.EMR_HIS_SERVER;
                Settings.Default.fileExport = (int)DataTransferType.Export_Server;
                Settings.Default.emrIP = @"\\127.0.0.1";
                Settings.Default.emrSharedFolder = @"\zalrinix\emr";
                Settings.Default.emrID = "root";
                Settings.Default.emrPassword = AES256.Instance.EncryptText("pw");
                Settings.Default.emrFormat = (int)FileFormatEnum.HDD_KOSMOS;
                // the EMR setup's Verify
                Assert.False(await new SmbFileContainer(Settings.Default.emrIP + Settings.Default.emrSharedFolder, "root", "wrong").IsValidConnectionAsync());

                var study = StudyFileTests.WriteResting(TestEnvironment.NewFolder());
                var exporter = new FileExporter { FileList = new FileCollection { new FileListItem { FileName = study } } };
                // sent starts as ABORTED, so the check fails unless the handler reports COMPLETED.
                var sent = StudyStatusEnum.ABORTED;
                exporter.SendStatusHandler += (item, status) => sent = status;
                await exporter.Start(StudySendTriggerEnum.Manual);
                Assert.Equal(StudyStatusEnum.COMPLETED, sent);
                Assert.True(File.Exists(Path.Combine(share, "emr", Path.GetFileNameWithoutExtension(study) + ".xml")));

                // The session logs in to the share with the same root account.
                Assert.True(await session.Open("root", "pw"));
                Drop(share, "EKG1PRAX.031", "6302");
                Assert.True(TestEnvironment.WaitFor(() => !File.Exists(Path.Combine(share, "EKG1PRAX.031"))));
                Assert.Single(TestEnvironment.Rows("SELECT * FROM WorklistTable WHERE PatientId='4711' AND AccessNum='31'"));
            }
            finally
            {
                // Close runs before smbd is killed, so the session ends while the share is still
                // up.
                await session.Close();
                SecureSQLite3Interface.GetInstance().DeleteRecords(new() { new() { PatientId = "4711", Type = StudyEnum.ECG, ScheduleTime = System.DateTime.Now } });
                smbd.Kill(true);
                smbd.WaitForExit();
            }
            Assert.False(session.IsWorking);
        }

        [Fact]
        public async Task OpenRefusesMissingFolder()
        {
            // The folder under the test root is never created, so Open must fail and leave the
            // session idle.
            var session = Session(Path.Combine(TestEnvironment.Root, "missing"), true);
            Assert.False(await session.Open("user", "secret"));
            Assert.False(session.IsWorking);
        }
    }
}
