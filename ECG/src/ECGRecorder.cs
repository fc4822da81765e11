/*
 * Turns a booked recording into a saved ECG study. Booking stores the patient or pet, the time
 * window and any order details in fields that the save path reads later. DoJob is polled until the
 * data store's newest timestamp reaches the booked end; it then runs SaveRecord, which writes the
 * study file, makes room on the disk and adds the database record. Resting studies filter all 12
 * channels sample by sample and are analysed by the native Shuma_main routine. Long-term studies
 * filter one configured lead, are diagnosed by either the BAL real-time library or the veterinary
 * diagnosis, and gather their events from the event store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using Database;
using CommonLibs;
using ECG.BAL;
using ECG.FileFormat;

namespace ECG
{
    public class ECGRecorder
    {
        /// <summary>
        /// Native analysis entry point that takes pointers to unmanaged input and output buffers;
        /// DignosisRestEcg allocates, fills and frees both around the call.
        /// </summary>
        [DllImport("libshuma.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Shuma_main(IntPtr input, IntPtr output);

        public delegate void RecordCallback(Study study);
        /// <summary>
        /// Raised last in the save path, after the study row has been written to the database.
        /// </summary>
        public event RecordCallback? RecordCompleted;
        public delegate void StorageInformCallback();
        /// <summary>
        /// Raised when free space is below the minimum and automatic removal is turned off in the
        /// settings.
        /// </summary>
        public event StorageInformCallback? StorageMightbeFull;
        /// <summary>
        /// Raised just before the background deletion of the oldest studies starts.
        /// </summary>
        public event StorageInformCallback? DeleteOldFiles;

        private PatientInfo? _patient = null;
        private PetInfo? _pet = null;
        private int _patientKey;
        private DateTime _startTime;
        private DateTime _endTime;
        private RecordPeriodEnum _period;
        /// <summary>
        /// Kept as an int rather than a bool so that Interlocked.Exchange can set and clear it; 1
        /// means a booking is pending.
        /// </summary>
        private int _isBooked = 0;
        private StudyEnum _studyType;
        private string? _accessNo = null;
        private string? _uid = null;
        private string? _description = null;
        private string? _physician = null;

        public bool IsBooked
        {
            get { return _isBooked == 1; }
        }

        /// <summary>
        /// Lock that keeps two deletion jobs from walking the oldest studies at the same time.
        /// </summary>
        private object _objDeletion = new object();

        /// <summary>
        /// When an order is given, its access number, description and physician are written onto
        /// the patient object as well as into this recorder's fields. Without an order the
        /// recorder's fields become null, and the patient keeps whatever values it already had.
        /// </summary>
        public void Booking(PatientInfo patinet, DateTime time, RecordPeriodEnum period, WorklistItem? order)
        {
            _patient = patinet;
            _patientKey = _patient.Key;
            if (order != null)
            {
                _patient.AccessNum = order?.AccessNumber;
                _patient.Description = order?.StudyDescription;
                _patient.Physician = order?.Physician;
            }
            // Example: with a period of 10 seconds and a truncated start of 12:00:00, the end
            // becomes 12:00:10, and DoJob waits until stored data reaches that time.
            _startTime = Utils.Truncate(time);
            _endTime = _startTime.AddSeconds(Utils.SecondsFrom(period));
            _period = period;
            _studyType = Utils.StudyTypeFrom(period);
            _accessNo = order?.AccessNumber;
            _uid = order?.StudyUid;
            _description = order?.StudyDescription;
            _physician = order?.Physician;
            // The flag is set last, so a caller that sees it set finds every booking field already
            // filled.
            Interlocked.Exchange(ref _isBooked, 1);
        }

        /// <summary>
        /// Same as the patient overload, but fills _pet; _patient keeps its earlier value, so later
        /// steps pick the subject by the isVet flag.
        /// </summary>
        public void Booking(PetInfo pet, DateTime time, RecordPeriodEnum period, PetWorklistItem? order)
        {
            _pet = pet;
            _patientKey = _pet.Key;
            if (order != null)
            {
                _pet.AccessNum = order?.AccessNumber;
                _pet.Description = order?.StudyDescription;
                _pet.Physician = order?.Physician;
            }
            _startTime = Utils.Truncate(time);
            _endTime = _startTime.AddSeconds(Utils.SecondsFrom(period));
            _period = period;
            _studyType = Utils.StudyTypeFrom(period);
            _accessNo = order?.AccessNumber;
            _uid = order?.StudyUid;
            _description = order?.StudyDescription;
            _physician = order?.Physician;
            Interlocked.Exchange(ref _isBooked, 1);
        }

        /// <summary>
        /// Only the flag is cleared; the stored subject and times stay until the next Booking
        /// overwrites them.
        /// </summary>
        public void DiscardBooking()
        {
            Interlocked.Exchange(ref _isBooked, 0);
        }

        /// <summary>
        /// Meant to be called repeatedly, for example from a timer tick. It returns true only when
        /// a study was saved on this call.
        /// </summary>
        public async Task<bool> DoJob(DispatcherTimer? timer, bool isVet = false)
        {
            // The study can be saved only once the store holds data up to the booked end time.
            if (_isBooked > 0 && ECGModule.DStore.GetLastTimeStamp() >= _endTime)
            {
                // The timer is stopped before the await, so further ticks cannot start a second
                // save of the same booking.
                timer?.Stop();

                var waitWnd = new ProgressWindow { Title = Properties.Resources.RECORD, Message = Properties.Resources.PLEASEWAIT};
                waitWnd.Show();

                await SaveRecord(isVet);

                waitWnd.Close();

                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the booked study from the stored data: the study file, then room on the disk, then
        /// the study record. It is apart from DoJob so that the recording needs no window.
        /// </summary>
        internal async Task SaveRecord(bool isVet)
        {
            // The path depends only on the subject key and the study type.
            string filename = Utils.GetStudyFilePath(_patientKey, _studyType);
            // The file is written first, so the disk-space check below sees its size and the
            // database row points at a file that already exists.
            await MakeRecordFile(filename, isVet);
            await RemoveOldFiles(filename);
            MakeStudyRecord(filename);

            // The flag is cleared only after the record exists, so DoJob keeps returning false
            // from then until the next Booking.
            Interlocked.Exchange(ref _isBooked, 0);
        }

        private async Task RemoveOldFiles(string path)
        {
            // Free space is checked on the drive that holds the new study file.
            DriveInfo d = new DriveInfo(Path.GetPathRoot(path));
            long minimumSize = Utils.GetStorageMinimumSize();
            if (d.AvailableFreeSpace < minimumSize)
            {
                if (Properties.Settings.Default.generalRemoveOldFile > 0)
                {
                    DeleteOldFiles?.Invoke();

                    // The deletion runs on the thread pool, and the await holds back the study
                    // record until enough space is freed or the list of old studies runs out.
                    await Task.Run(() => { FileDeleteJob(d, minimumSize); });
                }

                else
                    StorageMightbeFull?.Invoke();
            }
        }

        /// <summary>
        /// Deletes the oldest studies one by one until the drive's free space reaches the minimum.
        /// Free space is checked again before each deletion, so it stops as soon as enough has been
        /// freed. The database row is removed before the file, and any error while deleting the
        /// file is swallowed, so the row is gone even if the file stays.
        /// </summary>
        private void FileDeleteJob(DriveInfo d, long minimumSize)
        {
            lock (_objDeletion)
            {
                foreach (var s in ECGModule.DB.ReadOldestStudy())
                {
                    if (d.AvailableFreeSpace >= minimumSize)
                        break;
                    ECGModule.DB.DeleteRecord([s]);
                    try
                    {
                        var fi = new FileInfo(s.RecordFile);
                        fi.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void MakeStudyRecord(string filename)
        {
            // Builds the row from the booking fields; the order fields are null when the booking
            // had no order.
            var newStudy = new Study
            {
                PatientKey = _patientKey,
                Type = _studyType,
                RecordTime = _startTime,
                Period = _period,
                RecordFile = filename,
                Status = 0,
                AccessNum = _accessNo,
                StudyUId = _uid,
                StudyDescription = _description,
                Physician = _physician
            };
            ECGModule.DB.CreateRecord(newStudy);
            RecordCompleted?.Invoke(newStudy);
        }

        private async Task MakeRecordFile(string filename, bool isVet)
        {
            // The file is built on the thread pool; a study type other than Resting or Long writes
            // no file.
            await Task.Run(() =>
            {
                switch (_studyType)
                {
                    case StudyEnum.Resting:
                        MakeRestingFile(filename, isVet);
                        break;
                    case StudyEnum.Long:
                        MakeLongTermFile(filename, isVet);
                        break;
                }
            });
        }

        /// <summary>
        /// Reads 12 seconds of data starting one second before the booked start, but never earlier
        /// than the first stored timestamp. Example: a start of 12:00:00 asks for 11:59:59; if the
        /// store begins at 12:00:00, the read starts there instead.
        /// </summary>
        private void MakeRestingFile(string filename, bool isVet)
        {
            var firstTime = ECGModule.DStore.GetFirstTimeStamp().Item2;
            var startTime = _startTime.AddSeconds(-1d);
            List<ECGWaveData> list = ECGModule.DStore.GetWaveData(startTime < firstTime ? firstTime : startTime, 12);
            var waveList = MultiChannelFiltering(list);
            var waveListRaw = GetRawWaveData(list);
            var paceList = GetPaceDetectedList(list);
            var paceData = GetPacemakerIndexes(list);
            var resultDiag = DignosisRestEcg(waveList, paceData, isVet);
            // DignosisRestEcg always returns true as its first item, so a file is written whenever
            // this method gets this far.
            if (resultDiag.Item1)
                SaveRestingFile(filename, resultDiag.Item2, resultDiag.Item3, resultDiag.Item4, waveList, waveListRaw, paceList, isVet);
        }

        /// <summary>
        /// Sizes each of the 12 output channels at 500 samples per block read. One DSP500 instance
        /// handles the whole run, so whatever filter state it keeps carries over from one block to
        /// the next. The counter c runs on across blocks: 12 full blocks fill indexes 0 to 5999.
        /// </summary>
        private List<int[]> MultiChannelFiltering(List<ECGWaveData> waveList)
        {
            var result = new List<int[]>();
            for (int i = 0; i < 12; i++)
            {
                result.Add(new int[waveList.Count * 500]);
            }

            var settings = new FilterSettings
            {
                BaseFilter = (DspBaseFilterEnum)Properties.Settings.Default.filterBase,
                ACFilter = (DspACFilterEnum)Properties.Settings.Default.filterAC,
                LPFilter = (DspLowPassFilterEnum)Properties.Settings.Default.filterLPF,
                MuscleFilter = Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.ON_Muscle
            };
            var filter = new DSP500();
            int c = 0;
            foreach (var item in waveList)
            {
                int i = 0;
                while(i < item.SampleCount)
                {
                    int[] values = new int[12];
                    for (int j = 0; j < 12; j++)
                    {
                        values[j] = item.Values[j][i];
                    }
                    // The filter works on the array in place, so the loop below reads the filtered
                    // values back from the same array.
                    filter.MultiChannel(values, settings);
                    for (int j = 0; j < 12; j++)
                    {
                        result[j][c] = values[j];
                    }
                    i++;
                    c++;
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the unfiltered channels end to end. A block's offset is its index times its
        /// sample count, so with 500 samples per block the fourth block starts at 1500.
        /// </summary>
        private List<int[]> GetRawWaveData(List<ECGWaveData> waveList)
        {
            List<int[]> result = new List<int[]>();
            for (int i = 0; i < 12; i++)
            {
                result.Add(new int[waveList.Count * 500]);
            }
            int startIndex = 0;
            foreach (var item in waveList)
            {
                for (int i = 0; i < 12; i++)
                {
                    Array.Copy(item.Values[i], 0, result[i], startIndex * item.SampleCount, item.SampleCount);
                }
                startIndex++;
            }
            return result;
        }

        /// <summary>
        /// Turns pace flags into sample indexes. Block j starts at j*500, and flag i covers 20
        /// samples, which matches 25 pace flags per 500 samples. Example: flag 3 of block 2 gives
        /// 1000 + 60 = 1060. With 12 blocks the largest index is 5980, which fits in a short.
        /// </summary>
        private short[] GetPacemakerIndexes(List<ECGWaveData> waveList)
        {
            List<short> result = [];

            for(int j=0; j<waveList.Count; j++)
            {
                ECGWaveData? wave = waveList[j];
                for (int i=0; i<wave.IsPaceDetected.Length; i++)
                {
                    if (wave.IsPaceDetected[i])
                        result.Add((short)(j*500+i*20));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds the analysis settings from the saved settings and the subject's age, and passes
        /// the filtered waves and pace indexes to Shuma_main through unmanaged memory. The output
        /// buffer is then parsed into rhythm, morphology and diagnosis results.
        /// </summary>
        private (bool, RhythmParameter?, MorphologyParameter?, DiagnosisName?) DignosisRestEcg(List<int[]> waveList, short[] paceData, bool isVet)
        {
            var result = true;
            // isVet picks the subject, so the matching Booking overload must have run; the other
            // field may be null or stale.
            int age = isVet ? _pet!.Age : _patient!.Age;
            AgeEnum agetype = isVet ? _pet!.AgeUnit : _patient!.AgeUnit;
            var analysisSettings = new AnalysisSettings
            {
                LevelDA = (ushort)(Properties.Settings.Default.analysisLevel + 1),
                LevelST = (ushort)(Properties.Settings.Default.analysisSTAnalysis),
                ParamAge = PatientInfo.GetAgeLevelForShuma(age, agetype)
            };
            var InputData = Utils.MakeShumaInputData(_startTime.Second, analysisSettings, waveList, paceData);
            var OutputBufferOriginal = Utils.AllocateShumaOutputBuffer();
            IntPtr OutputBuff = Marshal.AllocHGlobal(OutputBufferOriginal.Length);
            IntPtr InputBuff = Marshal.AllocHGlobal(InputData.Length);
            Marshal.Copy(InputData, 0, InputBuff, InputData.Length);
            Shuma_main(InputBuff, OutputBuff);
            // The output is copied back into the managed buffer before the unmanaged memory is
            // freed.
            Marshal.Copy(OutputBuff, OutputBufferOriginal, 0, OutputBufferOriginal.Length);

            Marshal.FreeHGlobal(InputBuff);
            Marshal.FreeHGlobal(OutputBuff);

            (RhythmParameter? r, MorphologyParameter? m, DiagnosisName? d) = RestingFile.GetResultFromShuma(OutputBufferOriginal);

            return (result, r, m, d);
        }

        /// <summary>
        /// Filtered data and pace flags go in at index 1 and the raw data at index 0. The same pace
        /// list is used for both.
        /// </summary>
        private void SaveRestingFile(string filename, RhythmParameter? r, MorphologyParameter? m, DiagnosisName? d,
            List<int[]> filteredWaveData, List<int[]> rawWaveData, List<bool[]> paceList, bool isVet)
        {
            using (FileStream fileStream = File.Create(filename))
            {
                var file = new RestingFile();
                // The ref parameter of SaveCommonInfo needs a variable declared as FileCommons,
                // hence this local.
                FileCommons common = file;
                SaveCommonInfo(ref common, isVet);
                file.SetRhythmParameter(r);
                file.SetMorphologyParameter(m);
                file.SetDiagnosisName(d);
                file.SetWaveData(filteredWaveData, 1);
                file.SetPaceMakers(paceList, 1);
                file.SetRawWaveData(rawWaveData, 0);
                file.SetRawPaceMakers(paceList, 0);
                file.WriteStream(fileStream, isVet);
                Log.Write("Saved resting record - " + filename);
            }
        }

        /// <summary>
        /// Reads the whole booked period from the exact start time and filters only one lead. A
        /// veterinary booking is diagnosed with the BEV analysis, which alone yields a
        /// BEVResult1ch; otherwise the BAL real-time diagnosis is used and bev stays null.
        /// </summary>
        private void MakeLongTermFile(string filename, bool isVet)
        {
            var waveList = ECGModule.DStore.GetWaveData(_startTime, Utils.SecondsFrom(_period));
            var waveData = SingleChannelFiltering(waveList);
            var paceList = GetPaceDetectedList(waveList);

            // HRV results are requested only when at least 180 blocks were read.
            var isHRVDiag = waveList.Count >= 180;
            var isPaceDetected = IsPaceDetected(waveList);
            ECGDiagnosis? dignosis = null;
            HRVParameter? hrv = null;
            BEVResult1ch? bev = null;
            if (isVet)
            {
                (dignosis, hrv, bev) = DignosisBEV(waveData, isHRVDiag);
            }
            else
            {
                (dignosis, hrv) = DignosisBALRealTime(waveData, isHRVDiag, isPaceDetected);
            }

            (var user, var arrhythmia) = GetLongtermEvent(_startTime, Utils.SecondsFrom(_period) + 2);
            // All 12 raw channels are kept as the stored wave data of the long-term file; the
            // filtered lead is used only for diagnosis.
            var waveDataBackup = GetRawWaveList(waveList);

            SaveLongtermFile(filename, dignosis, hrv, bev, user, arrhythmia, waveDataBackup, paceList, isVet);
        }

        /// <summary>
        /// Joins the lead picked by the longtermLead setting into one array and filters it in
        /// place. Buffer.BlockCopy counts in bytes, hence sizeof(int): after one 500-sample block,
        /// the next copy starts at byte 2000, which is sample 500.
        /// </summary>
        private int[] SingleChannelFiltering(List<ECGWaveData> list)
        {
            int[] waveData = new int[list.Count * 500];
            int sampleIndex = 0;
            foreach (var wave in list)
            {
                Buffer.BlockCopy(wave.Values[Properties.Settings.Default.longtermLead], 0, waveData, sampleIndex * sizeof(int), wave.SampleCount * sizeof(int));
                sampleIndex += wave.SampleCount;
            }
            var settings = new FilterSettings
            {
                BaseFilter = (DspBaseFilterEnum)Properties.Settings.Default.filterBase,
                ACFilter = (DspACFilterEnum)Properties.Settings.Default.filterAC,
                LPFilter = (DspLowPassFilterEnum)Properties.Settings.Default.filterLPF,
                MuscleFilter = Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.ON_Muscle
            };
            var filter = new DSP500();
            filter.SingleChannel(waveData, settings);
            return waveData;
        }

        /// <summary>
        /// Returns true at the first block that holds any pace flag.
        /// </summary>
        private bool IsPaceDetected(List<ECGWaveData> list)
        {
            foreach (var w in list)
            {
                if (w.IsPaceDetected.Where(b => b == true).Count() > 0)
                    return true;
            }
            return false;
        }

        private List<bool[]> GetPaceDetectedList(List<ECGWaveData> waveList)
        {
            List<bool[]> result = new ();
            foreach(var w in waveList)
            {
                result.Add(w.IsPaceDetected);
            }
            return result;
        }

        /// <summary>
        /// Pins the filtered array so the native library can read it through a pointer; an empty
        /// array would throw when its first element is pinned. Results come back through byte
        /// buffers supplied by the result objects and are parsed by ReadFrom. When isHRVDiag is
        /// false, the HRV object is returned as newly constructed.
        /// </summary>
        private unsafe (ECGDiagnosis, HRVParameter) DignosisBALRealTime(int[] filteredWaveData, bool isHRVDiag, bool isPaceDetected)
        {
            var balDiag = new BALLib.RTDiag();

            fixed(int* waveData = &filteredWaveData[0])
            {
                balDiag.process(waveData, filteredWaveData.Length, isHRVDiag, isPaceDetected);
            }

            ECGDiagnosis result = new ECGDiagnosis();
            var buffer = result.AllocateBuffer();
            fixed(byte* arrDiag = &buffer[0])
            {
                balDiag.getArrhythmiaAll(arrDiag);
                // The VE count and heart rate are read from the library directly, not parsed from
                // the arrhythmia buffer.
                result.VECount = balDiag.getVEcount();
                result.HeartRate = balDiag.getHeartRate();
            }
            result.ReadFrom(buffer);

            HRVParameter hrv = new ();
            var hrvBuffer = hrv.AllocateBuffer();
            if (isHRVDiag)
            {
                fixed (byte* arrDiag = &hrvBuffer[0])
                {
                    balDiag.getHRVResult(arrDiag);
                }
                hrv.ReadFrom(hrvBuffer);
            }
            return (result, hrv);
        }

        private (ECGDiagnosis, HRVParameter, BEVResult1ch) DignosisBEV(int[] filteredWaveData, bool isHRVDiag)
        {
            var diag = new VetEcgDiagnosis();
            // Uses _pet, so this path needs a pet booking.
            diag.Initialize(_pet!);
            diag.Diagnose(filteredWaveData);

            (ECGDiagnosis eDiag, BEVResult1ch eBev) = diag.GetECGDiagnosis();
            HRVParameter eHrv = diag.GetHRVParameter(isHRVDiag);

            return (eDiag, eHrv, eBev);
        }

        /// <summary>
        /// Splits stored events by code: codes below USR are arrhythmias, and USR marks user
        /// events. Codes above USR land in neither list. Each event time becomes a sample index
        /// from the start time, and user comments are cloned into the result.
        /// </summary>
        private (LongtermUserEvent?, LongtermArrythmiaEvent?) GetLongtermEvent(DateTime startTime, int duration)
        {
            ECGModule.EStore.GetEvents(startTime, duration, (Event) => { return Event < (int)ArrhythmiaEnum.USR; }, out var arrhythmiaList);
            ECGModule.EStore.GetEvents(startTime, duration, (Event) => { return Event == (int)ArrhythmiaEnum.USR; }, out var eventList);
            var userEvents = new LongtermUserEvent
            {
                Count = eventList.Count
            };
            userEvents.Index = new int[userEvents.Count];
            userEvents.Comment = new string[userEvents.Count];
            for (int i = 0; i < userEvents.Count; i++)
            {
                userEvents.Index[i] = GetSampleIndexFrom(startTime, eventList[i].TimeStamp);
                userEvents.Comment[i] = eventList[i].UserEvent.Clone() as string;
            }

            var arrhythmia = new LongtermArrythmiaEvent
            {
                Count = arrhythmiaList.Count,
            };
            arrhythmia.Index = new int[arrhythmia.Count];
            arrhythmia.Code = new int[arrhythmia.Count];
            arrhythmia.Name = new string[arrhythmia.Count];
            for (int i = 0; i < arrhythmia.Count; i++)
            {
                arrhythmia.Index[i] = GetSampleIndexFrom(startTime, arrhythmiaList[i].TimeStamp);
                arrhythmia.Code[i] = arrhythmiaList[i].ArrythmiaEvent;
                arrhythmia.Name[i] = Utils.DiagnosisLabelFrom((ArrhythmiaEnum)arrhythmia.Code[i]);
            }

            return (userEvents, arrhythmia);
        }

        private int GetSampleIndexFrom(DateTime start, DateTime to)
        {
            // The cast applies to TotalSeconds before the multiplication, so fractions are
            // dropped: 2.7 seconds becomes 2, which gives 1000.
            return (int)(to - start).TotalSeconds * 500;
        }

        /// <summary>
        /// Sized by the booked period, not by the number of blocks read. It copies 500 samples from
        /// each of the first period-seconds blocks, so the list must hold at least that many full
        /// blocks or Array.Copy throws.
        /// </summary>
        private List<int[]> GetRawWaveList(List<ECGWaveData> waveList)
        {
            List<int[]> result = new List<int[]>();
            int seconds = Utils.SecondsFrom(_period);
            for (int i = 0; i < 12; i++)
            {
                result.Add(new int[seconds * 500]);
                for (int j = 0; j < seconds; j++)
                {
                    Array.Copy(waveList[j].Values[i], 0, result[i], j * 500, 500);
                }
            }
            return result;
        }

        private void SaveLongtermFile(string filename, ECGDiagnosis? e, HRVParameter? h, BEVResult1ch? r, LongtermUserEvent? u, LongtermArrythmiaEvent? a, List<int[]> wave, List<bool[]> paceList, bool isVet)
        {
            using (FileStream fileStream = File.Create(filename))
            {
                var file = new LongtermFile();
                FileCommons common = file;
                SaveCommonInfo(ref common, isVet);
                file.SetECGDiagnosis(e);
                file.SetHRVParameter(h);
                file.SetBEVResult1ch(r);
                file.SetUserEvent(u);
                file.SetArrythmiaEvent(a);
                file.SetWaveData(wave);
                file.SetPaceMakers(paceList,0);
                file.WriteStream(fileStream, isVet);
                Log.Write("Saved longterm record - " + filename);
            }
        }

        /// <summary>
        /// Writes the header fields that resting and long-term files share: the record time, the
        /// subject with the order UID, the hospital and device settings, the filter settings and
        /// the wave layout.
        /// </summary>
        private void SaveCommonInfo(ref FileCommons file, bool isVet)
        {
            file.SetRecordTime(_startTime);
            if (isVet)
            {
                file.SetPetInfo(_pet!, _uid);
            }
            else
            {
                file.SetPatientInfo(_patient!, _uid);
            }
            file.SetHospitalInfo(new HospitalInfo
            {
                Hospital = Properties.Settings.Default.hospitalName,
                Doctor = Properties.Settings.Default.doctorName,
                Location = Properties.Settings.Default.location,
                DeviceID = Properties.Settings.Default.deviceID
            });
            file.SetFilter(new Filter
            {
                Base = (DspBaseFilterEnum)Properties.Settings.Default.filterBase,
                Ac =(DspACFilterEnum) Properties.Settings.Default.filterAC,
                Lpf = (DspLowPassFilterEnum)Properties.Settings.Default.filterLPF,
                Muscle = Properties.Settings.Default.filterMuscle == (int)FilterMuscleEnum.ON_Muscle
            });
            file.SetSetting(Properties.Settings.Default.displayDemo);
            file.SetWaveData(new WaveData
            {
                Channels = isVet ? 7 : 12,
                Sampling = 500,
                Resolution = 0.01,
                Duration = Utils.SecondsFrom(_period),
                PaceMakerSampling = 25
            });
        }
    }
}
