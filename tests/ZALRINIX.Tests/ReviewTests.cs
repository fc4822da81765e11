/*
 * Writes human studies, reads them back through RestingFile and LongtermFile, and checks the
 * values in the shapes the review page uses. These are per-lead arrays, labels mapped from codes,
 * event lists cut to a page window, fixed-length waveform pages and a comment written back into
 * the file. The resting study comes from StudyFileTests.WriteResting and the long-term one from
 * the local WriteLongterm.
 */
using System;
using System.IO;
using System.Linq;
using CommonLibs;
using ECG.FileFormat;
using Xunit;

namespace ZALRINIX.Tests
{
    /// <summary>
    /// What the review page (ECGReviewPage) reads out of a study for its grids and lists, and its
    /// comment save, through the study file classes it uses.
    /// </summary>
    public class ReviewTests
    {
        /// <summary>
        /// A 60 s long-term study of the human analysis: two diagnoses, HRV, arrhythmia events at
        /// 6 s and 31 s and user events at 3 s and 40 s.
        /// </summary>
        static string WriteLongterm()
        {
            const int seconds = 60;
            var file = new LongtermFile();
            file.SetRecordTime(new DateTime(2026, 12, 1, 9, 30, 0));
            file.SetFilter(new Filter { Base = DspBaseFilterEnum.Hz0_5, Ac = DspACFilterEnum.Hz60, Lpf = DspLowPassFilterEnum.Hz150, Muscle = false });
            // Sampling 500 makes event indexes sample counts: 3000 / 500 = 6 s, 15500 / 500 = 31
            // s, 1500 / 500 = 3 s and 20000 / 500 = 40 s.
            file.SetWaveData(new WaveData { Channels = 12, Sampling = 500, Resolution = 0.01, Duration = seconds, PaceMakerSampling = 25 });
            file.SetPatientInfo(StudyFileTests.Patient(), null);
            file.SetECGDiagnosis(new ECGDiagnosis { Num = 2, NameCode = new[] { (int)ArrhythmiaEnum.PVC, (int)ArrhythmiaEnum.BG }, HeartRate = 64, VECount = 3 });
            file.SetHRVParameter(new HRVParameter { HeartRate = 64, SDNN = 33.5f, normLF = 62.5f, normHF = 37.5f });
            file.SetBEVResult1ch(null);
            file.SetUserEvent(new LongtermUserEvent { Count = 2, Index = new[] { 1500, 20000 }, Comment = new[] { "chest pain", "walk" } });
            file.SetArrythmiaEvent(new LongtermArrythmiaEvent { Count = 2, Index = new[] { 3000, 15500 }, Code = new[] { (int)ArrhythmiaEnum.PVC, (int)ArrhythmiaEnum.CPL }, Name = new[] { "PVC", "CPL" } });
            // Each lead is a sine shifted in phase by its index, 30000 samples for the 60 s.
            file.SetWaveData(Enumerable.Range(0, 12).Select(lead => Enumerable.Range(0, seconds * 500).Select(i => (int)(800 * Math.Sin(i * 0.02 + lead))).ToArray()).ToList());
            // This gives one array of 25 pace flags per second, all false.
            file.SetPaceMakers(Enumerable.Range(0, seconds).Select(s => new bool[25]).ToList(), 0);
            // A new folder per call keeps each study's path apart.
            var path = Path.Combine(TestEnvironment.NewFolder(), "study.ltecg");
            using (var stream = File.Create(path))
            {
                file.WriteStream(stream);
            }
            return path;
        }

        [Fact]
        public void RestingStudyGivesTheGridsTwelveLeadsAndStatements()
        {
            var file = StudyFileTests.Read<RestingFile>(StudyFileTests.WriteResting(TestEnvironment.NewFolder()));

            var morphology = file.GetMorphologyParameter();
            Assert.Equal(Enumerable.Range(0, 12).Select(Utils.LeadLabel), morphology.Ch);
            Assert.All(new[] { morphology.M_PRint, morphology.M_Samp, morphology.M_Sdur, morphology.M_QRSdur, morphology.M_ST60amp, morphology.M_QTCint },
                values => Assert.Equal(12, values.Length));
            // R111 matches the diagnosis code 111 that StudyFileTests.Parameters puts into the
            // engine result.
            Assert.Equal(new[] { ECG.Properties.Resources.R111 }, file.GetDiagnosisStatements());
        }

        [Fact]
        public void LongtermStudyGivesTheHumanDiagnosesHrvAndEventLists()
        {
            var file = StudyFileTests.Read<LongtermFile>(WriteLongterm());

            var diagnosis = file.GetECGDiagnosis();
            Assert.Equal(new[] { "Premature ventricular contraction", "Bigeminy" }, diagnosis.NameCode.Select(code => Utils.DiagnosisLabelFrom((ArrhythmiaEnum)code)));
            var hrv = file.GetHRVParameter();
            Assert.Equal((62.5f, 37.5f), (hrv.normLF, hrv.normHF));
            var arrhythmia = file.GetArrythmiaEvent();
            Assert.Equal(new[] { "Premature ventricular contraction", "Couplet" }, arrhythmia.Code.Select(code => Utils.DiagnosisLabelFrom((ArrhythmiaEnum)code)));
            // Dividing the sample indexes by 500 gives the event seconds.
            Assert.Equal(new[] { 6, 31 }, arrhythmia.Index.Select(index => index / 500));
            Assert.Equal(new[] { "chest pain", "walk" }, file.GetUserEvent().Comment);
        }

        [Fact]
        public void LongtermPageHoldsItsWindowOfWavesAndEvents()
        {
            var file = StudyFileTests.Read<LongtermFile>(WriteLongterm());

            // A 10 s page from 25 s: the events of seconds 26 to 35, rebased to the page.
            var arrhythmia = file.GetArrythmiaEvent(25, 10);
            // The couplet at sample 15500 lands at 15500 - 25 × 500 = 3000, which is 6 × 500 into
            // the page; the PVC at 6 s lies before the window.
            Assert.Equal((1, (int)ArrhythmiaEnum.CPL, 6 * 500), (arrhythmia.Count, arrhythmia.Code.Single(), arrhythmia.Index.Single()));
            // The user events at 3 s and 40 s both fall outside this window; the window from 35 s
            // catches the one at 40 s.
            Assert.Equal(0, file.GetUserEvent(25, 10).Count);
            Assert.Equal("walk", file.GetUserEvent(35, 10).Comment.Single());
            // 5000 samples are 10 s at 500 per second.
            Assert.Equal(5000, file.GetFilteredWaveData(11, 25 * 500, 5000).Length);
            // The last page runs past the record's end.
            Assert.Equal(5000, file.GetFilteredWaveData(0, 55 * 500, 5000).Length);
        }

        [Fact]
        public void DoctorCommentIsSavedIntoHumanStudies()
        {
            foreach (var path in new[] { StudyFileTests.WriteResting(TestEnvironment.NewFolder()), WriteLongterm() })
            {
                Assert.True(FileUtils.UpdateDoctorComment(path, "sinus rhythm"));

                // The extension selects the reader class; both formats must keep the patient and
                // take the new comment.
                FileCommons file = path.EndsWith(".ekgx") ? StudyFileTests.Read<RestingFile>(path) : StudyFileTests.Read<LongtermFile>(path);
                Assert.False(file.IsVet());
                Assert.Equal(("Berg", "sinus rhythm"), (file.GetPatientInfo().LastName, file.GetPatientInfo().Comment));
            }
            // A comment that cannot be saved is reported to the review page.
            Assert.False(FileUtils.UpdateDoctorComment(Path.Combine(TestEnvironment.NewFolder(), "gone.ekgx"), "sinus rhythm"));
        }
    }
}
