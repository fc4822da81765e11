using System;
using System.Collections.Generic;
using System.IO;
using CommonLibs;
using Database;
using ECG.FileFormat;
using ECG.Print;
using ECG.Properties;
using Xunit;

namespace ZALRINIX.Tests
{
    /// <summary>
    /// What PrintService prints: the options it takes from the print setup, and the Document pages it chooses for a study.
    /// The rendering and the printer are WPF and Windows only.
    /// </summary>
    public class PrintTests
    {
        static PetInfo Pet() => new PetInfo { Key = 11, PetId = "C-11", Name = "Tom", Client = "Park", Age = 3, Gender = GenderEnum.Male, Species = SpeciesEnum.Cat };

        /// <summary>
        /// A long-term study whose header says the given length; one second of wave is enough to choose its pages.
        /// </summary>
        static string WriteLongterm(int seconds, PetInfo pet = null)
        {
            var file = new LongtermFile();
            file.SetRecordTime(new DateTime(2026, 12, 1, 9, 30, 0));
            file.SetWaveData(new WaveData { Channels = 1, Sampling = 500, Resolution = 0.01, Duration = seconds, PaceMakerSampling = 25 });
            if (pet != null) file.SetPetInfo(pet, null); else file.SetPatientInfo(StudyFileTests.Patient(), null);
            file.SetWaveData(new List<int[]> { new int[500] });
            file.SetPaceMakers(new List<bool[]> { new bool[25], new bool[25], new bool[25] }, 0);
            var path = Path.Combine(TestEnvironment.NewFolder(), "study.ltecg");
            using (var stream = File.Create(path))
            {
                file.WriteStream(stream, pet != null);
            }
            return path;
        }

        /// <summary>
        /// The pages PrintService chooses for a study file with the current print setup.
        /// </summary>
        static List<(PrintDocument Document, int Page, int TotalPages)> PagesOf(string path)
        {
            return PrintService.ChoosePages(PrintService.ReadStudy(path), PrintService.OptionsFromSettings());
        }

        static void SetUp(int speed, int beatForm)
        {
            Settings.Default.ecgSpeed = speed;
            Settings.Default.formBeat = beatForm;
        }

        [Fact]
        public void OptionsFollowThePrintSetup()
        {
            var s = Settings.Default;
            s.pageSize = 1; s.formRecord = 2; s.formRecordVet = 8; s.ecgGain = 3; s.ecgSpeed = 1;
            s.formRhythm1 = 1; s.formRhythm2 = 6; s.formRhythm3 = 10; s.longtermLead = 7; s.formBeat = 2; s.pagePrint = 2;
            s.printRhythm = true; s.printInterpretation = false; s.printComments = true; s.printHRV = false; s.printCapslock = true;
            s.maskingPatient = false; s.maskingHospital = true;

            var o = PrintService.OptionsFromSettings();
            Assert.Equal((1, RecordForm.Ch6Rhythm1, RecordForm.VetCh7Map, SignalGainEnum.G40mm, PaperSpeedEnum.Speed_50mm), (o.PaperSize, o.Form, o.FormVet, o.Gain, o.Speed));
            Assert.Equal((1, 6, 10, 7, BeatForm.Guide, 2), (o.Rhythm1, o.Rhythm2, o.Rhythm3, o.Lead, o.BeatForm, o.Copies));
            Assert.Equal((true, false, true, false, true, false, true), (o.RhythmParameter, o.Interpretation, o.Comments, o.HRVParameter, o.CapitalLetter, o.MaskingPatient, o.MaskingHospital));

            // The print setup's Default button stores ecgSpeed 2, which names no paper speed: such a report prints at 25 mm/s.
            s.ecgSpeed = 2;
            Assert.Equal(PaperSpeedEnum.Speed_25mm, PrintService.OptionsFromSettings().Speed);
        }

        [Fact]
        public void RestingReportTakesOnePageAt25AndTwoAt50()
        {
            foreach (var path in new[] { StudyFileTests.WriteResting(TestEnvironment.NewFolder()), StudyFileTests.WriteResting(TestEnvironment.NewFolder(), pet: Pet()) })
            {
                SetUp(speed: 0, beatForm: 0);
                Assert.Equal(new[] { (PrintDocument.Resting, 0, 1) }, PagesOf(path));

                SetUp(speed: 1, beatForm: 0);
                Assert.Equal(new[] { (PrintDocument.Resting, 0, 2), (PrintDocument.Resting, 1, 2) }, PagesOf(path));
            }
        }

        [Fact]
        public void BeatFormPageFollowsTheRestingReport()
        {
            foreach (var path in new[] { StudyFileTests.WriteResting(TestEnvironment.NewFolder()), StudyFileTests.WriteResting(TestEnvironment.NewFolder(), pet: Pet()) })
            {
                SetUp(speed: 0, beatForm: (int)BeatForm.Vector);
                Assert.Equal(new[] { (PrintDocument.Resting, 0, 1), (PrintDocument.BeatForm, 0, 1) }, PagesOf(path));

                SetUp(speed: 1, beatForm: (int)BeatForm.ST_Map);
                Assert.Equal(new[] { (PrintDocument.Resting, 0, 2), (PrintDocument.Resting, 1, 2), (PrintDocument.BeatForm, 0, 1) }, PagesOf(path));
            }
        }

        [Fact]
        public void LongtermReportPrintsTenMinutesAPage()
        {
            // Neither the speed nor the beat form of a resting report changes a long-term one.
            SetUp(speed: 1, beatForm: (int)BeatForm.Guide);

            Assert.Equal(new[] { (PrintDocument.Longterm, 0, 1) }, PagesOf(WriteLongterm(60)));
            Assert.Equal(new[] { (PrintDocument.Longterm, 0, 1) }, PagesOf(WriteLongterm(600, Pet())));
            Assert.Equal(new[] { (PrintDocument.Longterm, 0, 2), (PrintDocument.Longterm, 1, 2) }, PagesOf(WriteLongterm(1200)));
            Assert.Equal(new[] { (PrintDocument.Longterm, 0, 3), (PrintDocument.Longterm, 1, 3), (PrintDocument.Longterm, 2, 3) }, PagesOf(WriteLongterm(1800, Pet())));
        }
    }
}
