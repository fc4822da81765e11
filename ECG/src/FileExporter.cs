using CommonLibs;
using Database;
using ECG.FileFormat;
using ECG.Print;
using ECG.Properties;
using GDT;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ECG
{
    /// <summary>
    /// Sends study files to the export target of the settings: the export folder (fileExport, or no file server),
    /// PACS, GDT, the web server, the EMR/HIS share or the OpenCardio IQ server (fileServer). Each item's result is
    /// raised with SendStatusHandler and kept in the study's Status, so that failed studies wait in the retry queue.
    /// </summary>
    public class FileExporter
    {
        public delegate void StudySendStatus(FileListItem item, StudyStatusEnum status);

        public event StudySendStatus SendStatusHandler;

        public FileCollection FileList { get; set; }

        /// <summary>
        /// Kept as an object, so that sending without a retry queue loads no screen type.
        /// </summary>
        private object _retryQueue;

        public RetryQueueControl RetryQueueControl
        {
            get { return (RetryQueueControl)_retryQueue; }
            set { _retryQueue = value; }
        }

        [DllImport("PACS.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int StorePACSStudy(ref tPACSServerInfo serverInfo, ref tPACSStudyInfo study, short[] wave, int channels, int samples, int sampling);

        [DllImport("PACS.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteDicomStudy(string path, ref tPACSStudyInfo study, short[] wave, int channels, int samples, int sampling);

        /// <summary>
        /// Sends every file of FileList in the background; the task ends when all are sent or have failed.
        /// </summary>
        public Task Start(StudySendTriggerEnum trigger, bool isVet = false)
        {
            var files = FileList.ToList();
            return Task.Run(() =>
            {
                foreach (var item in files)
                {
                    StudyStatusEnum status;
                    try
                    {
                        status = Send(item, isVet);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"Export of {item.FileName} failed: {ex.Message}");
                        status = StudyStatusEnum.ABORTED;
                    }
                    // A failed study stays in the retry queue: 11 to 20 after a recording, 21 and up on request. The item
                    // keeps the status it came with until the handlers have run: the retry queue reads it to decide on deleting.
                    int sendStatus = status == StudyStatusEnum.COMPLETED ? 0 : (int)trigger * 10 + 1;
                    ECGModule.DB.UpdateRecord(new Study { PatientKey = item.Key, RecordFile = item.FileName, RecordTime = item.CreationTime, AccessNum = item.AccessNumber, Status = sendStatus });
                    SendStatusHandler?.Invoke(item, status);
                    item.SendStatus = sendStatus;
                }
                if (_retryQueue != null)
                {
                    UpdateRetryQueue();
                }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateRetryQueue()
        {
            RetryQueueControl.Dispatcher.Invoke(RetryQueueControl.UpdateStatus);
        }

        private static StudyStatusEnum Send(FileListItem item, bool isVet)
        {
            var settings = Settings.Default;
            var server = settings.fileExport == (int)DataTransferType.Export_USB ? FileformatType.NO_SERVER : (FileformatType)settings.fileServer;
            switch (server)
            {
                case FileformatType.NO_SERVER:
                    Convert(item.FileName, settings.fileExportPath, (FileFormatEnum)settings.fileExportFormat);
                    return StudyStatusEnum.COMPLETED;
                case FileformatType.PACS_SERVER:
                    return StoreToPACS(item.FileName);
                case FileformatType.GDT_SERVER:
                    return SendToGDT(item.FileName, isVet);
                case FileformatType.WEB_SERVER:
                    return Upload(item.FileName, settings.webServerURL, settings.webServerSharedFolder, settings.webServerID, AES256.Instance.DecryptText(settings.webServerPassword), FileFormatEnum.HDD_KOSMOS);
                case FileformatType.EMR_HIS_SERVER:
                    var emr = new SmbFileContainer(settings.emrIP + settings.emrSharedFolder, settings.emrID, AES256.Instance.DecryptText(settings.emrPassword));
                    return CopyConverted(item.FileName, (FileFormatEnum)settings.emrFormat, emr.CopyFile);
                case FileformatType.OPEN_CARDIO_IQ_SERVER:
                    return Upload(item.FileName, settings.bimServerAddr, settings.bimHospitalCode + "/" + settings.bimGatewayId, settings.bimClientId, settings.bimSecret, FileFormatEnum.HDD_XMLCLOUD);
                default:
                    return StudyStatusEnum.ABORTED;
            }
        }

        private static FileCommons Open(string path)
        {
            return PrintService.ReadStudy(path) ?? throw new IOException($"{path} not read");
        }

        /// <summary>
        /// Writes the study into the folder in the format: XML through the study's ConvertXML, MFER through OBFWriter
        /// (resting studies), DICOM as the waveform object that the PACS store sends, the study file itself where the
        /// code has no writer for the format.
        /// </summary>
        private static string Convert(string path, string folder, FileFormatEnum format)
        {
            Directory.CreateDirectory(folder);
            var name = Path.Combine(folder, Path.GetFileNameWithoutExtension(path));
            var file = Open(path);
            if (format == FileFormatEnum.HDD_KOSMOS || format == FileFormatEnum.HDD_XMLCLOUD)
            {
                bool done = file is RestingFile resting ? resting.ConvertXML(name + ".xml") : ((LongtermFile)file).ConvertXML(name + ".xml");
                return done ? name + ".xml" : throw new IOException("XML conversion failed");
            }
            if (format == FileFormatEnum.HDD_MFER && file is RestingFile rest)
            {
                new OBFWriter { TargetPath = name + ".mwf" }.WriteFrom(rest);
                return name + ".mwf";
            }
            if (format == FileFormatEnum.HDD_DICOM)
            {
                var (study, samples, channels, sampling) = DicomStudy(file, path);
                return WriteDicomStudy(name + ".dcm", ref study, samples, channels, samples.Length / channels, sampling) == 0 ? name + ".dcm" : throw new IOException("DICOM conversion failed");
            }
            var copy = Path.Combine(folder, Path.GetFileName(path));
            File.Copy(path, copy, true);
            return copy;
        }

        /// <summary>
        /// Converts the study into a temporary folder and hands the result on to a copy.
        /// </summary>
        private static StudyStatusEnum CopyConverted(string path, FileFormatEnum format, Func<string, CancellationToken, StudyStatusEnum> copy)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                return copy(Convert(path, folder, format), CancellationToken.None);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A result record (6310) for the patient of the study, with the study in gdtFormat as its annex.
        /// </summary>
        private static StudyStatusEnum SendToGDT(string path, bool isVet)
        {
            var settings = Settings.Default;
            var file = Open(path);
            var record = new GdtRecordWriter();
            record.SetRecordType(GDT_RECORD_ID.TRANSMISSION_EXAM_DATA);
            record.SetRecordHeader(settings.gdtEMRShort, settings.gdtDeviceShort);
            if (isVet)
            {
                var pet = file.GetPetInfo();
                record.SetPatient(pet.PetId, pet.Name, pet.Client, pet.Birthday, (DateFormatEnum)settings.gdtDate, (int)pet.Gender);
            }
            else
            {
                var patient = file.GetPatientInfo();
                record.SetPatient(patient.PatientId, patient.FirstName, patient.LastName, patient.Birthday, (DateFormatEnum)settings.gdtDate, (int)patient.Gender);
            }
            // The session sends annexes from the temporary folder and deletes them there.
            var annex = Path.GetFileName(Convert(path, Path.GetTempPath(), (FileFormatEnum)settings.gdtFormat));
            record.AddAnnexFile(annex, Path.GetExtension(annex));
            return ECGModule.GDTSession.SendRecord(record, CancellationToken.None);
        }

        /// <summary>
        /// PUTs the study, converted to the format, under the folder of the URL, with Basic auth as the web server
        /// setup checks it (the web server and the OpenCardio IQ server).
        /// </summary>
        private static StudyStatusEnum Upload(string path, string url, string folder, string id, string password, FileFormatEnum format)
        {
            return CopyConverted(path, format, (converted, token) =>
            {
                var target = url.TrimEnd('/') + "/" + folder?.Trim('/') + "/" + Path.GetFileName(converted);
                using (var client = new HttpClient())
                using (var request = new HttpRequestMessage(HttpMethod.Put, target) { Content = new ByteArrayContent(File.ReadAllBytes(converted)) })
                {
                    var credentials = id + ":" + password;
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials)));
                    using (var response = client.SendAsync(request, token).Result)
                    {
                        return response.IsSuccessStatusCode ? StudyStatusEnum.COMPLETED : StudyStatusEnum.ABORTED;
                    }
                }
            });
        }

        /// <summary>
        /// A C-STORE of the study's patient, study and waveform to the PACS store, tried again as the retry settings say.
        /// </summary>
        private static StudyStatusEnum StoreToPACS(string path)
        {
            var settings = Settings.Default;
            var server = new tPACSServerInfo
            {
                ownAE = settings.pacsDeviceAETitle,
                peerAE = settings.pacsStoreAETitle,
                peerIP = settings.pacsStoreIP,
                peerPort = int.Parse(settings.pacsStorePort),
            };
            var (study, samples, channels, sampling) = DicomStudy(Open(path), path);
            for (int attempt = 0; ; attempt++)
            {
                if (StorePACSStudy(ref server, ref study, samples, channels, samples.Length / channels, sampling) == 0)
                {
                    return StudyStatusEnum.COMPLETED;
                }
                if (attempt >= settings.pacsStoreRetryCount)
                {
                    return StudyStatusEnum.ABORTED;
                }
                Thread.Sleep(settings.pacsStoreRetryInterval * 1000);
            }
        }

        /// <summary>
        /// The study's patient (or pet), study and waveform as PACS.dll makes its DICOM waveform object of them.
        /// </summary>
        private static (tPACSStudyInfo, short[], int, int) DicomStudy(FileCommons file, string path)
        {
            var wave = file.GetWaveData();
            var patient = file.IsVet() ? null : file.GetPatientInfo();
            var pet = file.IsVet() ? file.GetPetInfo() : null;
            var time = File.GetCreationTime(path);
            var study = new tPACSStudyInfo
            {
                id = patient?.PatientId ?? pet.PetId,
                name = patient != null ? patient.LastName + "^" + patient.FirstName : pet.Name + "^" + pet.Client,
                birth = (patient?.Birthday ?? pet.Birthday).ToString("yyyyMMdd"),
                gender = (patient?.Gender ?? pet.Gender) == GenderEnum.Male ? "M" : (patient?.Gender ?? pet.Gender) == GenderEnum.Female ? "F" : "O",
                accessNo = patient?.AccessNum ?? pet.AccessNum,
                date = time.ToString("yyyyMMdd"),
                time = time.ToString("HHmmss"),
                description = Path.GetFileName(path),
            };
            var samples = Array.ConvertAll(file.Wave, v => (short)Math.Clamp(v, short.MinValue, short.MaxValue));
            return (study, samples, Math.Max(1, wave.Channels), wave.Sampling);
        }
    }
}
