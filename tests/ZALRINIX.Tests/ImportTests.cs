using System.IO;
using CommonLibs;
using Database;
using ECG;
using ECG.FileFormat;
using Xunit;

namespace ZALRINIX.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// The file list's import of a recorder's study file, the steps of FileListPage.ImportFiles that need no window:
        /// identify and read the file, register its patient (or find it by ID), then the study row and its copy in the
        /// patient's study folder.
        /// </summary>
        [Fact]
        public void ImportedStudyFileGetsItsPatientStudyRowAndCopy()
        {
            var source = StudyFileTests.WriteResting(TestEnvironment.NewFolder());
            var db = ECGModule.DB;
            FileCommons file;
            using (var stream = File.OpenRead(source))
            {
                Assert.Equal(StudyEnum.Resting, FileCommons.ReadHeader(stream));
                stream.Position = 0;
                file = new RestingFile();
                Assert.True(file.ReadStream(stream));
            }
            var patient = file.GetPatientInfo();
            patient.PatientId = "IMPORT-1";
            Assert.False(db.IsExistSameID(patient.PatientId));
            Assert.True(db.CreateRecord(patient, true));
            Assert.True(db.IsExistSameID(patient.PatientId));
            Assert.Equal(patient.Key, db.ReadPatientInfo(patient.PatientId).Key);

            var study = file.GetStudyInfo();
            study.PatientKey = patient.Key;
            study.RecordFile = Utils.GetStudyFilePath(patient.Key, study.Type);
            Assert.True(db.CreateRecord(study));
            File.Copy(source, study.RecordFile, true);

            var listed = Assert.Single(db.ReadStudyCollection(patient.Key, DateFormatEnum.YYYYMMDD));
            Assert.Equal((RecordPeriodEnum.Q10Sec, study.RecordFile), (listed.Period, listed.FileName));
            Assert.EndsWith(".ekgx", listed.FileName);
            Assert.Equal("Berg", FileUtils.GetPatientInfo(listed.FileName).LastName);
        }
    }
}
