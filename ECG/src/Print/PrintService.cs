using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLibs;
using Database;
using ECG.FileFormat;

namespace ECG.Print
{
    /// <summary>
    /// The Document page that renders one printed page.
    /// </summary>
    public enum PrintDocument
    {
        Resting,
        BeatForm,
        Longterm,
    }

    /// <summary>
    /// Prints the reports of studies on the print setup's printer, and renders them as preview bitmaps. A resting study
    /// gets its DocumentResting pages and, unless the beat form setting is None, a DocumentBeatForm page; a long-term
    /// study gets its DocumentLongterm pages. The page choice and the options read no screen type, so they run without WPF.
    /// </summary>
    public class PrintService
    {
        private readonly bool _isVet;
        private readonly PrintOptions _options;

        public PrintService(bool isVet)
        {
            _isVet = isVet;
            _options = OptionsFromSettings();
        }

        /// <summary>
        /// Prints the study of the item; with deleteAfterPrint the study file is deleted once it is printed (callers pass
        /// true when the study is not kept and they left the file for the printout).
        /// </summary>
        public void Print(FileListItem item, bool deleteAfterPrint)
        {
            PrintFile(item.FileName);
            if (deleteAfterPrint)
            {
                try
                {
                    System.IO.File.Delete(item.FileName);
                }
                catch (Exception ex)
                {
                    Log.Write($"Printed study {item.FileName} not deleted: {ex.Message}");
                }
            }
        }

        public void Print(StudyListItem item)
        {
            PrintFile(item.FileName);
        }

        public void Print(List<StudyListItem> list)
        {
            foreach (var item in list)
            {
                PrintFile(item.FileName);
            }
        }

        public void Print(List<Study> list)
        {
            foreach (var study in list)
            {
                PrintFile(study.RecordFile);
            }
        }

        /// <summary>
        /// One bitmap per printed page of the item's study, at 96 dpi on the paper of the settings; debug marks the
        /// analysis points on a pet's long-term report. An unreadable study gives no bitmaps.
        /// </summary>
        public List<RenderTargetBitmap> MakePreviewBitmaps(FileListItem item, bool debug)
        {
            var bitmaps = new List<RenderTargetBitmap>();
            var study = ReadStudy(item.FileName);
            if (study == null) return bitmaps;

            var size = Utils.GetPaperSizeLandscape(_options.PaperSize);
            foreach (var page in ChoosePages(study, _options))
            {
                var element = RenderDocument(study, page, debug);
                Layout(element, size);
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(element);
                bitmaps.Add(bitmap);
            }
            return bitmaps;
        }

        public static string AgeUnitString(AgeEnum unit)
        {
            return Utils.CalendarUnit(unit);
        }

        /// <summary>
        /// The print setup's settings as the Document pages read them. The speed setting's default (2) names no paper
        /// speed, so any value outside PaperSpeedEnum prints at 25 mm/s, and any gain outside SignalGainEnum at 10 mm/mV.
        /// </summary>
        internal static PrintOptions OptionsFromSettings()
        {
            var settings = Properties.Settings.Default;
            return new PrintOptions
            {
                PaperSize = settings.pageSize,
                Form = (RecordForm)settings.formRecord,
                FormVet = (RecordForm)settings.formRecordVet,
                Gain = Enum.IsDefined(typeof(SignalGainEnum), settings.ecgGain) ? (SignalGainEnum)settings.ecgGain : SignalGainEnum.Gain10mm,
                Speed = Enum.IsDefined(typeof(PaperSpeedEnum), settings.ecgSpeed) ? (PaperSpeedEnum)settings.ecgSpeed : PaperSpeedEnum.Speed_25mm,
                Rhythm1 = settings.formRhythm1,
                Rhythm2 = settings.formRhythm2,
                Rhythm3 = settings.formRhythm3,
                Lead = settings.longtermLead,
                BeatForm = (BeatForm)settings.formBeat,
                RhythmParameter = settings.printRhythm,
                Interpretation = settings.printInterpretation,
                Comments = settings.printComments,
                HRVParameter = settings.printHRV,
                CapitalLetter = settings.printCapslock,
                MaskingPatient = settings.maskingPatient,
                MaskingHospital = settings.maskingHospital,
                Copies = Math.Max(1, settings.pagePrint),
            };
        }

        /// <summary>
        /// The study file as a RestingFile or a LongtermFile, by its header; null when it cannot be read.
        /// </summary>
        internal static FileCommons ReadStudy(string fileName)
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(fileName))
                {
                    FileCommons study = FileCommons.ReadHeader(stream) == StudyEnum.LongTerm ? new LongtermFile() : new RestingFile();
                    stream.Position = 0;
                    if (study.ReadStream(stream)) return study;
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Study {fileName} not read: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// The printed pages of a study, in order, each with its zero-based number and its report's page count.
        /// A resting report takes 10 s on one page at 25 mm/s and on two pages of 5 s at 50 mm/s, and is followed by
        /// the beat form page unless the beat form is None. A long-term report prints 10 minutes a page.
        /// </summary>
        internal static List<(PrintDocument Document, int Page, int TotalPages)> ChoosePages(FileCommons study, PrintOptions options)
        {
            var pages = new List<(PrintDocument Document, int Page, int TotalPages)>();
            if (study.StudyType == StudyEnum.LongTerm)
            {
                int total = Math.Max(1, (Utils.SecondsFrom(study.GetStudyInfo().Period) + 599) / 600);
                for (int i = 0; i < total; i++) pages.Add((PrintDocument.Longterm, i, total));
            }
            else
            {
                int total = options.Speed == PaperSpeedEnum.Speed_50mm ? 2 : 1;
                for (int i = 0; i < total; i++) pages.Add((PrintDocument.Resting, i, total));
                if (options.BeatForm != BeatForm.None) pages.Add((PrintDocument.BeatForm, 0, 1));
            }
            return pages;
        }

        private void PrintFile(string fileName)
        {
            var study = ReadStudy(fileName);
            if (study == null) return;

            try
            {
                var dialog = new PrintDialog();
                var queue = PrintQueueFromSettings();
                if (queue != null)
                {
                    dialog.PrintQueue = queue;
                    dialog.PrintTicket = (queue.UserPrintTicket ?? queue.DefaultPrintTicket).Clone();
                }
                var letter = _options.PaperSize != 0;
                dialog.PrintTicket.PageMediaSize = letter ? new PageMediaSize(PageMediaSizeName.NorthAmericaLetter, 816, 1056) : new PageMediaSize(PageMediaSizeName.ISOA4, 793.7, 1122.5);
                dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
                dialog.PrintTicket.CopyCount = _options.Copies;

                var size = Utils.GetPaperSizeLandscape(_options.PaperSize);
                var document = new FixedDocument();
                document.DocumentPaginator.PageSize = size;
                foreach (var page in ChoosePages(study, _options))
                {
                    var element = RenderDocument(study, page, false);
                    Layout(element, size);
                    var fixedPage = new FixedPage();
                    fixedPage.Children.Add(element);
                    Layout(fixedPage, size);
                    var content = new PageContent();
                    ((IAddChild)content).AddChild(fixedPage);
                    document.Pages.Add(content);
                }
                dialog.PrintDocument(document.DocumentPaginator, "ZALRINIX " + Path.GetFileName(fileName));
            }
            catch (Exception ex)
            {
                Log.Write($"Study {fileName} not printed: {ex.Message}");
            }
        }

        /// <summary>
        /// The printer of the printerName setting (an index into the installed printers); null leaves the default printer.
        /// </summary>
        private static PrintQueue PrintQueueFromSettings()
        {
            try
            {
                var name = System.Drawing.Printing.PrinterSettings.InstalledPrinters[Properties.Settings.Default.printerName];
                var queues = new LocalPrintServer().GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
                return queues.FirstOrDefault(q => q.FullName == name);
            }
            catch (Exception ex)
            {
                Log.Write($"Printer {Properties.Settings.Default.printerName} not found: {ex.Message}");
                return null;
            }
        }

        private FrameworkElement RenderDocument(FileCommons study, (PrintDocument Document, int Page, int TotalPages) page, bool debug)
        {
            switch (page.Document)
            {
                case PrintDocument.Longterm:
                    var longterm = new DocumentLongterm { File = (LongtermFile)study, Options = _options, IsVet = _isVet, CurrentPage = page.Page, TotalPages = page.TotalPages, Debug = debug };
                    longterm.RenderPage(page.Page);
                    return longterm;
                case PrintDocument.BeatForm:
                    var beatForm = new DocumentBeatForm { File = (RestingFile)study, Options = _options, IsVet = _isVet };
                    beatForm.RenderPage();
                    return beatForm;
                default:
                    var resting = new DocumentResting { File = (RestingFile)study, Options = _options, IsVet = _isVet, CurrentPage = page.Page, TotalPages = page.TotalPages };
                    resting.RenderPage(page.Page);
                    return resting;
            }
        }

        private static void Layout(FrameworkElement element, Size size)
        {
            element.Width = size.Width;
            element.Height = size.Height;
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();
        }
    }
}
