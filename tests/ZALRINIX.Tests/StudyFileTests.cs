/*
 * Builds resting, long-term and pet studies from fixed data, writes them with WriteStream and
 * reads them back with ReadStream. The tests then compare fields, wave layouts, events and the
 * header's study type. Fill sets the header fields both file types share, and Parameters produces
 * analysis results by passing a filled engine buffer through RestingFile's parser. Further tests
 * update patient data through FileUtils against database study rows, export a resting study to XML
 * and round-trip text through AES256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CommonLibs;
using Database;
using ECG.FileFormat;
using Xunit;

namespace ZALRINIX.Tests
{
    public class StudyFileTests
    {
        /// <summary>
        /// ReviewTests checks this patient's last name, and EditedPatientReachesAllStudyFiles
        /// relies on Comment staying as set here.
        /// </summary>
        internal static PatientInfo Patient() => new PatientInfo
        {
            Key = 7, PatientId = "P-7", FirstName = "Anna", LastName = "Berg", Age = 52, AgeUnit = AgeEnum.Year,
            Gender = GenderEnum.Female, Birthday = new DateTime(1974, 3, 2), Height = 170.5, Weight = 64, Race = RaceEnum.White,
            Smoke = SmokeEnum.Smoker, Pacemaker = true, AccessNum = "A-1", Comment = "first visit", History = "none",
        };

        static PetInfo Pet() => new PetInfo
        {
            Key = 9, PetId = "D-9", Name = "Rex", Client = "Kim", Age = 4, Gender = GenderEnum.Male,
            Species = SpeciesEnum.Dog, Weight = 21.5, Birthday = new DateTime(2022, 5, 1),
        };

        /// <summary>
        /// 12 leads of the given seconds at 500 samples/s, each lead a different sequence.
        /// </summary>
        static List<int[]> Leads(int seconds) =>
            Enumerable.Range(0, 12).Select(lead => Enumerable.Range(0, seconds * 500).Select(i => (int)(800 * Math.Sin(i * 0.02 + lead)) + lead).ToArray()).ToList();

        /// <summary>
        /// Only flag 5 of second 3 is set, so a shifted copy shows where a start offset placed it.
        /// </summary>
        static List<bool[]> Pace(int seconds) =>
            Enumerable.Range(0, seconds).Select(s => Enumerable.Range(0, 25).Select(i => s == 3 && i == 5).ToArray()).ToList();

        /// <summary>
        /// An engine result with known rhythm values, read by the program's own parser.
        /// </summary>
        static (RhythmParameter, MorphologyParameter, DiagnosisName) Parameters()
        {
            // The offsets below match the fields RestingStudyRoundTrip reads back; the rest of the
            // buffer stays as allocated.
            var output = Utils.AllocateShumaOutputBuffer();
            short[] rhythm = { 72, 160, 96, 380, 400, 45, 60, 30 };
            // These are eight shorts (16 bytes) from byte 6; the first five come back as
            // HeartRate, R_PRint, R_QRSdur, R_QTint and R_QTCint.
            Buffer.BlockCopy(rhythm, 0, output, 6, rhythm.Length * 2);
            // Offset 24 + 24 × 8 + 2 × 10 = 236 is read back as M_Ramp[10].
            BitConverter.GetBytes((short)1100).CopyTo(output, 24 + 24 * 8 + 2 * 10);
            BitConverter.GetBytes((short)1).CopyTo(output, output.Length - 54);
            // The 111 written here returns as NameCode[0], with 1 in the short before it.
            BitConverter.GetBytes((short)111).CopyTo(output, output.Length - 52);
            return RestingFile.GetResultFromShuma(output);
        }

        static void Fill(FileCommons file, int seconds)
        {
            file.SetRecordTime(new DateTime(2026, 12, 1, 9, 30, 0));
            file.SetHospitalInfo(new HospitalInfo { Hospital = "City", Doctor = "Dr. Lee", Location = "Ward 2", DeviceID = "DEV-42" });
            file.SetFilter(new Filter { Base = DspBaseFilterEnum.Hz0_5, Ac = DspACFilterEnum.Hz60, Lpf = DspLowPassFilterEnum.Hz150, Muscle = true });
            file.SetSetting(false);
            // Duration is the stored length: a resting file given 12 s of leads keeps 10, and the
            // study period follows from it.
            file.SetWaveData(new WaveData { Channels = 12, Sampling = 500, Resolution = 0.01, Duration = seconds, PaceMakerSampling = 25 });
        }

        internal static string WriteResting(string folder, PatientInfo patient = null, PetInfo pet = null)
        {
            var file = new RestingFile();
            Fill(file, 10);
            // A pet study gets the pet and no UID; a patient study gets the given or default
            // patient with UID 1.2.3.
            if (pet != null) file.SetPetInfo(pet, null); else file.SetPatientInfo(patient ?? Patient(), "1.2.3");
            var (rhythm, morphology, name) = Parameters();
            file.SetRhythmParameter(rhythm);
            file.SetMorphologyParameter(morphology);
            file.SetDiagnosisName(name);
            // Offset 1 keeps 10 s of the 12 s, starting at second 1; the raw copies use offset 0
            // and keep all 12 s.
            file.SetWaveData(Leads(12), 1);
            file.SetPaceMakers(Pace(12), 1);
            file.SetRawWaveData(Leads(12), 0);
            file.SetRawPaceMakers(Pace(12), 0);
            var path = Path.Combine(TestEnvironment.NewFolder(), "study.ekgx");
            using (var stream = File.Create(path))
            {
                // The second argument writes the study as vet when a pet was given.
                file.WriteStream(stream, pet != null);
            }
            return path;
        }

        internal static T Read<T>(string path) where T : FileCommons, new()
        {
            var file = new T();
            using (var stream = File.OpenRead(path))
            {
                Assert.True(file.ReadStream(stream));
            }
            return file;
        }

        [Fact]
        public void RestingStudyRoundTrip()
        {
            var path = WriteResting(TestEnvironment.NewFolder());
            using (var stream = File.OpenRead(path))
            {
                Assert.Equal(StudyEnum.Resting, FileCommons.ReadHeader(stream));
            }
            var file = Read<RestingFile>(path);

            var patient = file.GetPatientInfo();
            Assert.Equal(("P-7", "Anna", "Berg", 52, GenderEnum.Female), (patient.PatientId, patient.FirstName, patient.LastName, patient.Age, patient.Gender));
            Assert.Equal((new DateTime(1974, 3, 2), 170.5, RaceEnum.White, SmokeEnum.Smoker, true), (patient.Birthday, patient.Height, patient.Race, patient.Smoke, patient.Pacemaker));
            Assert.False(file.IsVet());
            Assert.Equal("1.2.3", file.GetStudyUid());
            var hospital = file.GetHospitalInfo();
            Assert.Equal(("City", "Dr. Lee", "Ward 2", "DEV-42"), (hospital.Hospital, hospital.Doctor, hospital.Location, hospital.DeviceID));
            var filter = file.GetFilter();
            Assert.Equal((DspBaseFilterEnum.Hz0_5, DspACFilterEnum.Hz60, DspLowPassFilterEnum.Hz150, true), (filter.Base, filter.Ac, filter.Lpf, filter.Muscle));
            Assert.Equal(10, file.GetWaveData().Duration);
            Assert.Equal(RecordPeriodEnum.Q10Sec, file.GetStudyInfo().Period);

            var leads = Leads(12);
            // Leads are stored one after another, 5000 samples each, so lead 4 starts at 4 × 5000
            // and holds source samples 500 to 5499.
            Assert.Equal(leads[4].Skip(500).Take(5000), file.Wave.Skip(4 * 5000).Take(5000));
            // Raw leads keep all 12 s, 6000 samples each, so lead 11 starts at 66000.
            Assert.Equal(leads[11], file.RawWave.Skip(11 * 6000).Take(6000));
            // Source second 3 lands at second 2 after the offset of 1, so flag 5 is at index 2 ×
            // 25 + 5 = 55.
            Assert.Equal(1, file.PaceMaker[2 * 25 + 5]);

            var rhythm = file.GetRhythmParameter();
            Assert.Equal((72, 160, 96, 380, 400), ((int)rhythm.HeartRate, (int)rhythm.R_PRint, (int)rhythm.R_QRSdur, (int)rhythm.R_QTint, (int)rhythm.R_QTCint));
            // 833 is not among the shorts written, so the parser derives R_RRint rather than
            // copying it.
            Assert.Equal(833, rhythm.R_RRint);
            Assert.Equal(1100, file.GetMorphologyParameter().M_Ramp[10]);
            Assert.Equal(111, file.GetDiagnosisName().NameCode[0]);
        }

        [Fact]
        public void LongtermStudyKeepsEventsAndAnalysis()
        {
            var file = new LongtermFile();
            Fill(file, 60);
            file.SetPatientInfo(Patient(), null);
            file.SetECGDiagnosis(new ECGDiagnosis { Num = 1, NameCode = new[] { (int)ArrhythmiaEnum.PVC }, HeartRate = 64, VECount = 3, Ver = "T" });
            file.SetHRVParameter(new HRVParameter { Level = 0, SDNN = 33.5f, RMS_SD = 30.25f, HeartRate = 64 });
            file.SetBEVResult1ch(null);
            file.SetUserEvent(new LongtermUserEvent { Count = 1, Index = new[] { 1500 }, Comment = new[] { "chest pain" } });
            file.SetArrythmiaEvent(new LongtermArrythmiaEvent { Count = 1, Index = new[] { 3000 }, Code = new[] { (int)ArrhythmiaEnum.PVC }, Name = new[] { "PVC" } });
            // Without an offset the long-term file keeps all 60 s, so the whole flattened input
            // must come back and the period reads as Q1Min.
            file.SetWaveData(Leads(60));
            file.SetPaceMakers(Pace(60), 0);
            var path = Path.Combine(TestEnvironment.NewFolder(), "study.ltecg");
            using (var stream = File.Create(path))
            {
                file.WriteStream(stream);
            }

            using (var stream = File.OpenRead(path))
            {
                Assert.Equal(StudyEnum.LongTerm, FileCommons.ReadHeader(stream));
            }
            var read = Read<LongtermFile>(path);
            Assert.Equal("chest pain", read.GetUserEvent().Comment.Single());
            Assert.Equal(1500, read.GetUserEvent().Index.Single());
            Assert.Equal((int)ArrhythmiaEnum.PVC, read.GetArrythmiaEvent().Code.Single());
            Assert.Equal((64, 3), (read.GetECGDiagnosis().HeartRate, read.GetECGDiagnosis().VECount));
            Assert.Equal(33.5f, read.GetHRVParameter().SDNN);
            Assert.Equal(Leads(60).SelectMany(l => l), read.Wave);
            Assert.Equal(RecordPeriodEnum.Q1Min, read.GetStudyInfo().Period);
            Assert.Equal("Anna", read.GetPatientInfo().FirstName);
        }

        [Fact]
        public void PetStudyStaysVetAcrossCommentUpdate()
        {
            var path = WriteResting(TestEnvironment.NewFolder(), pet: Pet());
            var file = Read<RestingFile>(path);
            Assert.True(file.IsVet());
            // FileUtils reads the pet data directly from the path.
            var pet = FileUtils.GetPetInfo(path);
            Assert.Equal(("D-9", "Rex", "Kim", SpeciesEnum.Dog, 21.5), (pet.PetId, pet.Name, pet.Client, pet.Species, pet.Weight));

            FileUtils.UpdateDoctorComment(path, "sinus rhythm");

            var updated = Read<RestingFile>(path);
            // The comment rewrite must keep the vet flag and the pet fields.
            Assert.True(updated.IsVet());
            Assert.Equal(("Rex", "sinus rhythm"), (updated.GetPetInfo().Name, updated.GetPetInfo().Comment));
        }

        [Fact]
        public void EditedPatientReachesAllStudyFiles()
        {
            var db = SecureSQLite3Interface.GetInstance();
            var patient = Patient();
            // A key of its own keeps this test's database rows apart from those of other tests.
            patient.Key = 7001;
            var paths = new[] { WriteResting(TestEnvironment.NewFolder(), patient), WriteResting(TestEnvironment.NewFolder(), patient) };
            foreach (var path in paths)
            {
                // Registering each file as a study lets ReadStudyCollection find both for the bulk
                // update.
                db.CreateRecord(new Study { PatientKey = patient.Key, Type = StudyEnum.Resting, RecordFile = path, RecordTime = DateTime.Now });
            }
            Assert.Equal("Berg", FileUtils.GetPatientInfo(paths[0]).LastName);

            patient.LastName = "Berg-Lind";
            patient.Comment = "not taken";
            foreach (var study in db.ReadStudyCollection(patient.Key, DateFormatEnum.YYYYMMDD))
            {
                Assert.True(FileUtils.UpdatePatientInfo(study.FileName, patient, false));
            }
            // A file another program holds is not updated, and the bulk update is told so.
            using (new FileStream(paths[0], FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // FileShare.None holds the file exclusively, so the update reports false.
                Assert.False(FileUtils.UpdatePatientInfo(paths[0], patient, false));
            }

            foreach (var path in paths)
            {
                var info = FileUtils.GetPatientInfo(path);
                // Both files, including the locked one updated in the earlier loop, carry the new
                // last name. Comment keeps its first value, not the edited one.
                Assert.Equal(("Berg-Lind", "first visit"), (info.LastName, info.Comment));
            }
        }

        [Fact]
        public void RestingStudyExportsAsXml()
        {
            var file = Read<RestingFile>(WriteResting(TestEnvironment.NewFolder()));
            var xmlPath = Path.Combine(TestEnvironment.NewFolder(), "study.xml");
            Assert.True(file.ConvertXML(xmlPath));

            var xml = XDocument.Load(xmlPath);
            Assert.Equal("RestingECG", xml.Root.Name.LocalName);
            Assert.Contains(xml.Descendants("PatientInfo").Descendants(), e => e.Value == "P-7");
            Assert.Contains(xml.Descendants("RhythmParameter").Descendants("HeartRate"), e => e.Value == "72");
            var leads = xml.Descendants("WaveData").Descendants("Lead").ToList();
            Assert.Equal(12, leads.Count);
            foreach (var lead in leads)
            {
                var bytes = Convert.FromBase64String(lead.Element("ECGData").Value);
                // These are 10000 bytes for the 5000 samples of a 10 s lead, so two bytes per
                // sample.
                Assert.Equal(10000, bytes.Length);
                // The CRC32 element is the checksum of the decoded bytes, written as a decimal
                // string.
                Assert.Equal(Force.Crc32.Crc32Algorithm.Compute(bytes).ToString(), lead.Element("CRC32").Value);
            }

            // a study from a version before 1.0.2 has no raw data: its raw leads are written empty
            file.RawWave = null;
            file.RawPaceMaker = null;
            // Without raw data the export still succeeds and still writes 12 raw lead elements.
            Assert.True(file.ConvertXML(xmlPath));
            var rawLeads = XDocument.Load(xmlPath).Descendants("WaveRawData").Descendants("Lead").ToList();
            Assert.Equal(12, rawLeads.Count);
            Assert.All(rawLeads, lead => Assert.Equal("", lead.Element("ECGData").Value));
        }

        [Fact]
        public void PasswordEncryptionRoundTrip()
        {
            var cipher = AES256.Instance.EncryptText("s3cret pass");
            // The cipher text must differ from the input and decrypt back to it.
            Assert.NotEqual("s3cret pass", cipher);
            Assert.Equal("s3cret pass", AES256.Instance.DecryptText(cipher));
        }
    }
}
