using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using CommonLibs;
using Database;
using ECG;
using ECG.FileFormat;
using ECG.Properties;
using GDT;
using Xunit;

namespace ZALRINIX.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// A resting study file with its study row, as the recorder leaves it.
        /// </summary>
        static FileListItem Study(string name)
        {
            // The study file is moved to a path built from the name, so the exported files are
            // named after it: first.ekgx gives first.xml.
            var path = Path.Combine(TestEnvironment.NewFolder(), name + ".ekgx");
            File.Move(StudyFileTests.WriteResting(TestEnvironment.NewFolder()), path);
            var time = new DateTime(2026, 12, 1, 9, 30, 0);
            var patient = StudyFileTests.Patient();
            // The row gets the name as its PatientId, yet the exports are asserted to carry P-7,
            // so they do not take the patient id from this row.
            patient.PatientId = name;
            ECGModule.DB.CreateRecord(patient, true);
            ECGModule.DB.CreateRecord(new Study { PatientKey = patient.Key, Type = StudyEnum.Resting, Period = RecordPeriodEnum.Q10Sec, RecordFile = path, RecordTime = time });
            // The list item points at the moved file and the patient's Key, with the same record
            // time as the row.
            return new FileListItem { Key = patient.Key, ID = name, FileName = path, CreationTime = time, Period = RecordPeriodEnum.Q10Sec };
        }

        static List<StudyStatusEnum> Export(StudySendTriggerEnum trigger, params FileListItem[] items)
        {
            var results = new List<StudyStatusEnum>();
            var exporter = new FileExporter { FileList = new FileCollection() };
            foreach (var item in items) exporter.FileList.Add(item);
            // The handler appends each reported status in the order the exporter reports it.
            exporter.SendStatusHandler += (item, status) => results.Add(status);
            // Waiting on Start's task means every status is in results by the time this returns.
            exporter.Start(trigger).Wait();
            return results;
        }

        static void Target(FileformatType server, int fileExport = 0)
        {
            // fileServer selects the destination, and fileExport stays 0 unless a test passes a
            // transfer type.
            Settings.Default.fileServer = (int)server;
            Settings.Default.fileExport = fileExport;
        }

        static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port, which is read and then
            // released for a server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Run(string file, string arguments, int port)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Waits until the port accepts a TCP connection, so an export never starts before the
            // server listens; the test fails if it never does.
            Assert.True(TestEnvironment.WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }));
            return process;
        }

        /// <summary>
        /// Runs the test with the web server stand-in on 127.0.0.1 (Basic auth user and password), given its root folder and URL.
        /// </summary>
        static void WithWebServer(string user, string password, Action<string, string> test)
        {
            var root = TestEnvironment.NewFolder();
            int port = FreePort();
            // Climbs five folders from the build output to reach the stubs folder at the
            // repository root.
            var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/web-server/web_server.py"));
            using var server = Run("python3", $"\"{script}\" --port {port} --root \"{root}\" --user {user} --password {password}", port);
            try
            {
                test(root, $"http://127.0.0.1:{port}/");
            }
            finally
            {
                // Kill runs even when the test body throws, so the server never outlives the test.
                server.Kill();
            }
        }

        [Fact]
        public void ExportsStudiesToTheFolderInTheFormatOfTheSetting()
        {
            var folder = TestEnvironment.NewFolder();
            // The GDT_SERVER target with Export_USB makes the exporter write to fileExportPath in
            // fileExportFormat.
            Target(FileformatType.GDT_SERVER, (int)DataTransferType.Export_USB);
            Settings.Default.fileExportPath = folder;
            Settings.Default.fileExportFormat = (int)FileFormatEnum.HDD_XMLCLOUD;

            // Two items yield two COMPLETED statuses, one per item.
            Assert.Equal(new[] { StudyStatusEnum.COMPLETED, StudyStatusEnum.COMPLETED }, Export(StudySendTriggerEnum.Manual, Study("first"), Study("second")));
            Assert.Equal("P-7", XDocument.Load(Path.Combine(folder, "first.xml")).Descendants("PatientInfo").Elements("Id").Single().Value);
            Assert.True(File.Exists(Path.Combine(folder, "second.xml")));

            // DICOM gives the waveform object that the PACS store sends
            Settings.Default.fileExportFormat = (int)FileFormatEnum.HDD_DICOM;
            Export(StudySendTriggerEnum.Manual, Study("third"));
            // dcmdump prints the file's DICOM elements, and exit code 0 shows that the file
            // parses.
            using var dump = Process.Start(new ProcessStartInfo("dcmdump", $"\"{Path.Combine(folder, "third.dcm")}\"") { RedirectStandardOutput = true });
            var text = dump.StandardOutput.ReadToEnd();
            dump.WaitForExit();
            Assert.Equal(0, dump.ExitCode);
            // (0010,0010) is the patient name element and (5400,1010) is the waveform data.
            Assert.Contains("(0010,0010) PN [Berg^Anna]", text);
            Assert.Contains("(5400,1010) OW", text);
        }

        [Fact]
        public async Task SendsAResultRecordWithItsStudyToTheGdtFolder()
        {
            var folder = TestEnvironment.NewFolder();
            Target(FileformatType.GDT_SERVER);
            Settings.Default.gdtPath = folder;
            // The record file is named from the EMR short id and the device short id, which is why
            // it is read back as PRAXEKG1.GDT.
            Settings.Default.gdtEMRShort = "PRAX";
            Settings.Default.gdtDeviceShort = "EKG1";
            Settings.Default.gdtWorkType = 1;
            Settings.Default.gdtFormat = (int)FileFormatEnum.HDD_KOSMOS;
            // The GDT session is opened before the export, and the finally closes it again so that
            // it does not stay open for other tests.
            await ECGModule.GdtSessionOpen(0);
            try
            {
                // The item reports one COMPLETED status.
                Assert.Equal(StudyStatusEnum.COMPLETED, Assert.Single(Export(StudySendTriggerEnum.AUTO_TRIGGER, Study("gdt"))));
                var record = new GdtRecordReader();
                Assert.True(record.Load(Path.Combine(folder, "PRAXEKG1.GDT")));
                record.ParseRecord(DateFormatEnum.DDMMYYYY);
                Assert.Equal(GDT_RECORD_ID.TRANSMISSION_EXAM_DATA, record.Id);
                Assert.Equal("P-7", record.PatientId);
                // The annex block names the study file written beside the record, gdt.xml in XML
                // form, as produced under the KOSMOS format setting.
                var annex = record.FindBlock(GDT_BLOCK_ID.OBJ_ANNEX);
                Assert.Equal("gdt.xml", annex.FindLine(GDT_FIELD_ID.FIELD_ARCHIVE_PATH).Content);
                Assert.Equal("XML", annex.FindLine(GDT_FIELD_ID.FIELD_ARCHIVE_FORMAT).Content);
                Assert.Equal("P-7", XDocument.Load(Path.Combine(folder, "gdt.xml")).Descendants("PatientInfo").Elements("Id").Single().Value);
            }
            finally
            {
                await ECGModule.GDTSession.Close();
            }
        }

        [Fact]
        public void CopiesTheStudyToTheEmrShareInItsFormat()
        {
            var share = TestEnvironment.NewFolder();
            Target(FileformatType.EMR_HIS_SERVER);
            // emrIP is a plain local folder and emrSharedFolder is empty, so the target is the
            // folder itself.
            Settings.Default.emrIP = share;
            Settings.Default.emrSharedFolder = "";
            Settings.Default.emrID = "emr";
            // The password is kept encrypted with AES256, which is the form the exporter reads.
            Settings.Default.emrPassword = AES256.Instance.EncryptText("pw");
            Settings.Default.emrFormat = (int)FileFormatEnum.HDD_KOSMOS;

            Assert.Equal(StudyStatusEnum.COMPLETED, Assert.Single(Export(StudySendTriggerEnum.Manual, Study("emr"))));
            Assert.True(File.Exists(Path.Combine(share, "emr.xml")));
        }

        [Fact]
        public void FailedUploadWaitsInTheRetryQueueUntilSentAgain()
        {
            WithWebServer("ID", "PW", (root, url) =>
            {
                Target(FileformatType.WEB_SERVER);
                Settings.Default.webServerURL = url;
                Settings.Default.webServerSharedFolder = "studies";
                Settings.Default.webServerID = "ID";
                // A wrong password makes the upload fail, so the study has to go to the retry
                // queue.
                Settings.Default.webServerPassword = AES256.Instance.EncryptText("wrong");
                var item = Study("web");
                int queued = ECGModule.DB.ReadRecordCountFrom("StudyTable", "WHERE Status > 0");

                // The failed send reports ABORTED and adds exactly one queued study.
                Assert.Equal(StudyStatusEnum.ABORTED, Assert.Single(Export(StudySendTriggerEnum.Manual, item)));
                Assert.Equal(queued + 1, ECGModule.DB.ReadRecordCountFrom("StudyTable", "WHERE Status > 0"));
                var row = ECGModule.DB.ReadPatientStudyRecord("AND (Status > 0)", 0, 76).Tables[0].Rows.Cast<System.Data.DataRow>().Single(r => (string)r["RecordFile"] == item.FileName);
                Assert.True(Convert.ToInt32(row["Status"]) > 20);

                // the retry queue's handler decides on deleting by the status the study was queued with
                Settings.Default.webServerPassword = AES256.Instance.EncryptText("PW");
                var seen = new List<(StudyStatusEnum, int)>();
                var resend = new FileExporter { FileList = new FileCollection { item } };
                // The handler records the status together with the item's SendStatus, which still
                // holds the value the study was queued with.
                resend.SendStatusHandler += (sent, status) => seen.Add((status, sent.SendStatus));
                resend.Start(StudySendTriggerEnum.Manual).Wait();
                Assert.Equal((StudyStatusEnum.COMPLETED, Convert.ToInt32(row["Status"])), Assert.Single(seen));
                Assert.True(File.Exists(Path.Combine(root, "studies", "web.xml")));
                // A completed resend sets the row's Status back to 0, which takes it off the
                // queue.
                Assert.Equal(0, ECGModule.DB.ReadOldestStudy().Single(s => s.RecordFile == item.FileName).Status);
            });
        }

        [Fact]
        public void UploadsTheStudyToTheOpenCardioIqServerWithItsClientIdAndSecret()
        {
            WithWebServer("client", "secret", (root, url) =>
            {
                Target(FileformatType.OPEN_CARDIO_IQ_SERVER);
                Settings.Default.bimServerAddr = url;
                Settings.Default.bimHospitalCode = "H1";
                Settings.Default.bimGatewayId = "G1";
                Settings.Default.bimClientId = "client";
                Settings.Default.bimSecret = "secret";
                var item = Study("cardio");

                Assert.Equal(StudyStatusEnum.COMPLETED, Assert.Single(Export(StudySendTriggerEnum.Manual, item)));
                // The upload lands under folders named after the hospital code and then the
                // gateway id.
                Assert.Equal("P-7", XDocument.Load(Path.Combine(root, "H1", "G1", "cardio.xml")).Descendants("PatientInfo").Elements("Id").Single().Value);
                Assert.Equal(0, ECGModule.DB.ReadOldestStudy().Single(s => s.RecordFile == item.FileName).Status);
            });
        }

        [Fact]
        public void StoresTheStudyToThePacs()
        {
            var received = TestEnvironment.NewFolder();
            int port = FreePort();
            // storescp accepts stores under the AE title STORE and writes what it receives into
            // the received folder.
            using var peer = Run("storescp", $"-aet STORE -od \"{received}\" {port}", port);
            try
            {
                Target(FileformatType.PACS_SERVER);
                Settings.Default.pacsDeviceAETitle = "ECGDEV";
                Settings.Default.pacsStoreAETitle = "STORE";
                Settings.Default.pacsStoreIP = "127.0.0.1";
                Settings.Default.pacsStorePort = port.ToString();
                // The retry count is set to 0 for both stores, including the one to the closed
                // port below.
                Settings.Default.pacsStoreRetryCount = 0;

                Assert.Equal(StudyStatusEnum.COMPLETED, Assert.Single(Export(StudySendTriggerEnum.Manual, Study("pacs"))));
                // One received file means one object was stored.
                Assert.Single(Directory.GetFiles(received));

                // A freshly freed port has no listener, so the store cannot reach a peer and
                // reports ABORTED.
                Settings.Default.pacsStorePort = FreePort().ToString();
                Assert.Equal(StudyStatusEnum.ABORTED, Assert.Single(Export(StudySendTriggerEnum.Manual, Study("closed"))));
            }
            finally
            {
                peer.Kill();
            }
        }
    }
}
