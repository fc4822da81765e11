/*
 * Drives ECGModule as the program starts it and watches it through Dispatcher events, the
 * disclosure store (DStore), the event store (EStore) and Recorder. xUnit builds a new instance
 * for each test. The constructor resets the shared Settings.Default switches, Load starts the
 * module and hooks counters to the dispatcher, and Dispose unloads it. Tests change settings such
 * as selectedPort and displayDemo while the module runs. They then poll with
 * TestEnvironment.WaitFor until the fields or stores show the effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLibs;
using Database;
using ECG;
using ECG.FileFormat;
using ECG.Properties;
using Xunit;

namespace ZALRINIX.Tests
{
    /// <summary>
    /// The ECG module as the program starts it: ECGModule.Load joins acquisition, dispatch, analysis and the stores.
    /// </summary>
    public class EcgModuleTests : IDisposable
    {
        /// <summary>
        /// These start at -1 so that an assertion of 0 passes only after a real heart-rate or
        /// lead-status event has arrived.
        /// </summary>
        private int _heartRate = -1, _leadStatus = -1, _qrs, _waves;
        private bool _started;

        /// <summary>
        /// Settings.Default is shared by every test, so these switches are put back before each
        /// one; tests that change others, such as waveCalFactor, reset those themselves.
        /// </summary>
        public EcgModuleTests()
        {
            Settings.Default.fileServer = 0;
            Settings.Default.displayDemo = false;
            Settings.Default.analysisRealTime = 1;
            Settings.Default.longtermLead = 1;
        }

        /// <summary>
        /// Handlers are added after ECGModule.Load returns, so anything raised before then is not
        /// counted.
        /// </summary>
        private void Load(bool isVet = false)
        {
            ECGModule.Load(isVet);
            ECGModule.Dispatcher.DispatchHeartRate += hr => _heartRate = hr;
            ECGModule.Dispatcher.DispatchLeadStatus += (lead, saturation) => _leadStatus = lead;
            ECGModule.Dispatcher.DispatchQRS += qrs => _qrs++;
            ECGModule.Dispatcher.DispatchWaveData += wave => _waves++;
            // The |= keeps _started true once any start event was true, so a later false does not
            // clear it.
            ECGModule.Dispatcher.DispatchStartEvent += start => _started |= start;
        }

        public void Dispose()
        {
            ECGModule.Unload();
            Settings.Default.displayDemo = false;
        }

        [Fact]
        public void LiveAcquisitionFromModule()
        {
            Settings.Default.waveCalFactor = 0;
            Load();
            // A port whose device goes away before it answers: the greeting written to it again (every 3 s) fails, and
            // acquisition goes on.
            using (var gone = DeviceStandIn.OtherBytes())
            {
                // Selecting the port while the module runs makes the module use it; the using
                // block closes the device 500 ms later.
                Settings.Default.selectedPort = gone.Port;
                Thread.Sleep(500);
            }
            // 3500 ms is longer than one 3 s repeat, so at least one write to the vanished port
            // happens before the next port is chosen.
            Thread.Sleep(3500);

            using var device = DeviceStandIn.Module("--hr 75 --version 3.7 --start-after 1 --pace");
            // Pacemaker handling is on only for the pace checks and is switched off before the
            // lead-off device is selected.
            ECGModule.Dispatcher.IsEnabledPacemaker = true;
            Settings.Default.selectedPort = device.Port;

            // One wait covers the start event, several beats and a rate within 3 of 75, with 30 s
            // allowed; the message prints the last values on timeout.
            Assert.True(TestEnvironment.WaitFor(() => _started && _qrs > 5 && Math.Abs(_heartRate - 75) <= 3, 30000), $"HR {_heartRate}, QRS {_qrs}, start {_started}");
            Assert.Equal("3.7", ECGModule.GetP1Version());
            Assert.Equal(0, _leadStatus);
            Assert.True(_waves > 100);

            // The module flags a pace 25 samples before each R peak: the flag lands in that sample's 20-sample bin.
            var second = ECGModule.DStore.GetWaveData(ECGModule.DStore.GetLastTimeStamp().AddSeconds(-3), 3).First(w => Array.IndexOf(w.Values[1], w.Values[1].Max()) >= 25);
            // The First filter above picks a second whose maximum is at index 25 or later, so peak
            // - 25 is never negative. For example, a peak at 137 puts the flag at sample 112,
            // which is bin 112 / 20 = 5.
            int peak = Array.IndexOf(second.Values[1], second.Values[1].Max());
            Assert.True(second.IsPaceDetected[(peak - 25) / 20]);
            // Flags read from a sample off a flag boundary go on into the next second as read from its start.
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetSize() > 10));
            // The last three seconds are left out of the reads. With 12 seconds stored, end is
            // 4500 and the loop checks the six starts 1500, 2000, ..., 4000.
            long end = (ECGModule.DStore.GetSize() - 3) * 500;
            for (long start = end - 6 * 500; start < end; start += 500)
            {
                ECGModule.DStore.GetPacemakerData(start, 50, out var aligned);
                // Sample 255 falls in bin 12 (samples 240 to 259). The 26 flags read from there
                // must equal aligned bins 12 to 37, which cross the second boundary at bin 25 (500
                // / 20).
                ECGModule.DStore.GetPacemakerData(start + 255, 26, out var offset);
                Assert.Equal(aligned.Skip(12).Take(26), offset);
            }
            ECGModule.Dispatcher.IsEnabledPacemaker = false;

            using var leadOff = DeviceStandIn.Module("--lead-off 0x105");
            Settings.Default.selectedPort = leadOff.Port;
            // Selecting the new port hands acquisition to this device, and its lead-status value
            // must reach the dispatcher unchanged.
            Assert.True(TestEnvironment.WaitFor(() => _leadStatus == 0x105), $"lead status {_leadStatus}");
        }

        [Fact]
        public void DemoModeRunsWithoutPort()
        {
            Settings.Default.displayDemo = true;
            Load();
            // No device is opened here, so the demo data alone must give beats near 60 per minute.
            Assert.True(TestEnvironment.WaitFor(() => _qrs > 2 && Math.Abs(_heartRate - 60) <= 3), $"HR {_heartRate}");
            Assert.Equal("", Settings.Default.selectedPort);
            Assert.Equal(0, _leadStatus);
        }

        [Fact]
        public void DetectorAcceptsOnlyModulePorts()
        {
            // Both ports exist before Load so IsValidPort can probe each one: the port answering
            // as the module passes, and the one sending other bytes fails.
            using var module = DeviceStandIn.Module("");
            using var other = DeviceStandIn.OtherBytes();
            Load();
            Assert.True(ECGModule.Detector.IsValidPort(module.Port));
            Assert.False(ECGModule.Detector.IsValidPort(other.Port));
        }

        [Fact]
        public void DisclosureAndEventStores()
        {
            Load();
            // With no port and demo off, nothing has been stored, and the last time reads as
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, ECGModule.DStore.GetLastTimeStamp());

            Settings.Default.displayDemo = true;
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetSize() > 4));
            var first = ECGModule.DStore.GetFirstTimeStamp().Item2;
            // This asks for two consecutive one-second records from one second after the first
            // stored time; each holds 500 samples in Values[1].
            var waves = ECGModule.DStore.GetWaveData(first.AddSeconds(1), 2);
            Assert.Equal(2, waves.Count);
            Assert.InRange(waves[0].TimeStamp, first.AddSeconds(1), first.AddSeconds(2));
            Assert.True(waves[1].TimeStamp > waves[0].TimeStamp);
            Assert.All(waves, w => Assert.Equal(500, w.Values[1].Length));
            Assert.True(waves[0].Values[1].Max() > 800);

            ECGModule.EStore.Write((int)ArrhythmiaEnum.PVC, waves[0]);
            // AcquireStatus with true as its third argument leads to a USR event, which is polled
            // for below.
            ECGModule.Dispatcher.AcquireStatus(0, 0, true);
            List<ECGEventData> users = null;
            Assert.True(TestEnvironment.WaitFor(() =>
            {
                ECGModule.EStore.GetEvents(first, 600, code => code == (int)ArrhythmiaEnum.USR, out users);
                return users.Count == 1;
            }));
            // Codes below USR are the arrhythmia codes, so this filter sees only the PVC written
            // directly above.
            ECGModule.EStore.GetEvents(first, 600, code => code < (int)ArrhythmiaEnum.USR, out var arrhythmias);
            Assert.Equal((int)ArrhythmiaEnum.PVC, Assert.Single(arrhythmias).ArrythmiaEvent);

            ECGModule.EStore.GetEvents(code => code == (int)ArrhythmiaEnum.USR, first, DateTime.Now, out var labels);
            ECGModule.EStore.DeleteEvent(Assert.Single(labels).Key);
            // With the user event deleted, only the PVC is left among codes above 1, labelled with
            // its full name.
            ECGModule.EStore.GetEvents(code => code > 1, first, DateTime.Now, out labels);
            Assert.Equal("Premature ventricular contraction", Assert.Single(labels).Event);
        }

        [Fact]
        public void CalibrationTakesLeadIISpan()
        {
            // The demo frame interleaves 8 channels over 500 samples; index 8 * i + 1 takes
            // channel 1 of each sample.
            var demo = new int[8 * 500];
            new ECGDemoData().Read(ref demo);
            var leadII = Enumerable.Range(0, 500).Select(i => demo[8 * i + 1]).ToArray();
            Settings.Default.waveCalFactor = 0;
            Settings.Default.displayDemo = true;
            Load();
            double reported = 0;
            ECGModule.Dispatcher.UpdateCalFactor += factor => reported = factor;

            // About 2.5 s of demo data pass between start and stop; the factor then reaches
            // Settings asynchronously, so it is waited for.
            ECGModule.Dispatcher.CalibrationStart();
            Thread.Sleep(2500);
            ECGModule.Dispatcher.CalibrationStop();
            Assert.True(TestEnvironment.WaitFor(() => Settings.Default.waveCalFactor != 0));

            // The expected factor is the peak-to-peak span of one demo second divided by 1000; for
            // example, a span of 1500 gives 1.5. It is compared to six decimals.
            Assert.Equal((leadII.Max() - leadII.Min()) / 1000.0, Settings.Default.waveCalFactor, 6);
            Assert.Equal(reported, Settings.Default.waveCalFactor, 6);
            // The constructor does not reset waveCalFactor, so it is cleared here for the tests
            // that follow.
            Settings.Default.waveCalFactor = 0;
        }

        [Fact]
        public void UnloadStopsAndLoadStartsAgain()
        {
            Settings.Default.displayDemo = true;
            Load();
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetSize() > 2));
            ECGModule.Unload();
            int waves = _waves;
            Thread.Sleep(300);
            // The counter, read right after Unload, must not move over 300 ms, which shows
            // dispatching has stopped.
            Assert.Equal(waves, _waves);

            Load();
            Assert.True(TestEnvironment.WaitFor(() => _waves > waves + 10 && ECGModule.DStore.GetSize() > 2));
            // No study row with PatientKey -1 may be left by the unload and reload.
            Assert.Equal(0, SecureSQLite3Interface.GetInstance().ReadRecordCountFrom("StudyTable", "WHERE PatientKey=-1"));
        }

        private static PatientInfo Patient(int key) => new PatientInfo
        {
            Key = key, PatientId = "R-" + key, FirstName = "Jon", LastName = "Park", Age = 61, AgeUnit = AgeEnum.Year, Gender = GenderEnum.Male,
        };

        /// <summary>
        /// Books a recording from the start time and saves it once the store holds its end (DoJob's condition).
        /// </summary>
        private static void Record(object subject, DateTime start, RecordPeriodEnum period, bool isVet = false)
        {
            if (subject is PetInfo pet) ECGModule.Recorder.Booking(pet, start, period, null);
            else ECGModule.Recorder.Booking((PatientInfo)subject, start, period, null);
            // The recording ends at the start truncated by Utils.Truncate plus the period's length
            // in seconds; the wait allows 30 s beyond that length.
            var end = Utils.Truncate(start).AddSeconds(Utils.SecondsFrom(period));
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetLastTimeStamp() >= end, (Utils.SecondsFrom(period) + 30) * 1000));
            // The booking is still held when the data is complete; saving, awaited through its
            // task, releases it.
            Assert.True(ECGModule.Recorder.IsBooked);
            ECGModule.Recorder.SaveRecord(isVet).Wait();
            Assert.False(ECGModule.Recorder.IsBooked);
        }

        private static T ReadStudy<T>(string path) where T : FileCommons, new()
        {
            var file = new T();
            using (var stream = File.OpenRead(path))
            {
                Assert.True(file.ReadStream(stream));
            }
            return file;
        }

        [Fact]
        public void RecordingsSaveStudiesAndMakeRoom()
        {
            Settings.Default.displayDemo = true;
            Load();
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetSize() > 2));
            // One start time is reused for every booking, so each recording reads data that is
            // already in the store.
            var start = DateTime.Now;
            var db = SecureSQLite3Interface.GetInstance();

            Record(Patient(501), start, RecordPeriodEnum.Q10Sec);
            var resting = Assert.Single(db.ReadStudyCollection(501, DateFormatEnum.YYYYMMDD));
            Assert.Equal(RecordPeriodEnum.Q10Sec, resting.Period);
            Assert.EndsWith(".ekgx", resting.FileName);
            var restingFile = ReadStudy<RestingFile>(resting.FileName);
            Assert.InRange(restingFile.GetRhythmParameter().HeartRate, 57, 63);
            Assert.Equal("Park", restingFile.GetPatientInfo().LastName);
            Assert.True(restingFile.GetSetting().Demo);

            ECGModule.Dispatcher.AcquireStatus(0, 0, true);
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetSize() > 14));
            ECGModule.EStore.Write((int)ArrhythmiaEnum.PVC, ECGModule.DStore.GetWaveData(start.AddSeconds(12), 1)[0]);
            Record(Patient(502), start, RecordPeriodEnum.Q3Min);
            var longterm = Assert.Single(db.ReadStudyCollection(502, DateFormatEnum.YYYYMMDD));
            var longtermFile = ReadStudy<LongtermFile>(longterm.FileName);
            // 3 minutes at 500 samples per second over 12 leads gives 180 × 500 × 12 = 1,080,000
            // samples.
            Assert.Equal(180 * 500 * 12, longtermFile.Wave.Length);
            // Count 1 is the user event raised by AcquireStatus above.
            Assert.Equal(1, longtermFile.GetUserEvent().Count);
            Assert.Contains((int)ArrhythmiaEnum.PVC, longtermFile.GetArrythmiaEvent().Code);
            Assert.InRange(longtermFile.GetECGDiagnosis().HeartRate, 57, 63);
            // An RR of 950 to 1050 brackets 1000, which fits the demo rate of about 60 per minute.
            Assert.InRange(longtermFile.GetHRVParameter().RRinterval, 950, 1050);

            // Short of storage: with removal on, the older studies go before the new one is registered.
            var filler = Path.Combine(TestEnvironment.Root, "filler");
            // The filler size leaves free space 16 MiB (16 << 20 bytes) below the storage minimum.
            // For example, with 10 GiB free and a 2 GiB minimum, the filler is 8 GiB plus 16 MiB.
            long fill = new DriveInfo("/").AvailableFreeSpace - Utils.GetStorageMinimumSize() + (16 << 20);
            using (new FileStream(filler, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, PreallocationSize = fill }))
            {
            }
            try
            {
                Assert.True(new DriveInfo("/").AvailableFreeSpace < Utils.GetStorageMinimumSize());
                bool full = false;
                ECGRecorder.StorageInformCallback warn = () => full = true;
                ECGModule.Recorder.StorageMightbeFull += warn;
                // With removal off, a recording short of space still raises StorageMightbeFull and
                // leaves the older resting file in place.
                Settings.Default.generalRemoveOldFile = 0;
                Record(Patient(503), start, RecordPeriodEnum.Q10Sec);
                Assert.True(full);
                Assert.True(File.Exists(resting.FileName));

                // With removal on, saving study 504 removes the earlier resting and long-term
                // files and the rows for key 501.
                Settings.Default.generalRemoveOldFile = 1;
                Record(Patient(504), start, RecordPeriodEnum.Q10Sec);
                ECGModule.Recorder.StorageMightbeFull -= warn;
            }
            finally
            {
                // The filler is deleted in finally so that a failed assertion cannot leave the
                // disk full for later tests.
                File.Delete(filler);
            }
            Assert.False(File.Exists(resting.FileName));
            Assert.False(File.Exists(longterm.FileName));
            Assert.Empty(db.ReadStudyCollection(501, DateFormatEnum.YYYYMMDD));
            Assert.Single(db.ReadStudyCollection(504, DateFormatEnum.YYYYMMDD));
        }

        [Fact]
        public void PetRecordingInVetMode()
        {
            Settings.Default.displayDemo = true;
            Load(isVet: true);
            Assert.True(TestEnvironment.WaitFor(() => ECGModule.DStore.GetSize() > 2));
            var pet = new PetInfo { Key = 601, PetId = "V-601", Name = "Bella", Client = "Cho", Age = 3, Species = SpeciesEnum.Cat };

            // the module's events are the vet analysis's codes, named as such
            var first = ECGModule.DStore.GetFirstTimeStamp().Item2;
            // A vet code is written as a raw int, and the event store labels it with the vet
            // diagnosis name.
            ECGModule.EStore.Write((int)ArrhythmiaEnumVet.VT, ECGModule.DStore.GetWaveData(first, 1)[0]);
            ECGModule.EStore.GetEvents(code => code > 1 && code != (int)ArrhythmiaEnum.USR, first, DateTime.Now, out var events);
            Assert.Equal(Utils.DiagnosisLabelFrom(ArrhythmiaEnumVet.VT), Assert.Single(events).Event);

            Record(pet, DateTime.Now, RecordPeriodEnum.Q1Min, isVet: true);

            var study = Assert.Single(SecureSQLite3Interface.GetInstance().ReadStudyCollection(601, DateFormatEnum.YYYYMMDD));
            var file = ReadStudy<LongtermFile>(study.FileName);
            Assert.True(file.IsVet());
            Assert.Equal(("Bella", "Cho"), (file.GetPetInfo().Name, file.GetPetInfo().Client));
            var bev = file.GetBEVResult1Ch();
            // One minute at about 60 per minute should give 57 to 62 counted beats.
            Assert.InRange(bev.cntBeat, 57, 62);
            Assert.InRange(file.GetECGDiagnosis().HeartRate, 57, 63);
        }
    }
}
