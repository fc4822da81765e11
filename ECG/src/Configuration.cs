/*
 * Imports, exports and prints the device configuration as JSON. Load deserializes a
 * ConfigurationFile from disk and calls its Load. Save fills a new ConfigurationFile through its
 * Save and writes it indented. Print does the same with ConfigurationPrint and sends the text to
 * the configured printer. Each success is logged with the compact JSON, and each failure that is
 * caught opens a MessageWindow.
 */
using System;
using System.IO;
using System.Text.Json;
using ECG.FileFormat;
using CommonLibs;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Drawing.Printing;
using ECG.Properties;

namespace ECG
{
    public class Configuration
    {
        public static void Load(string path)
        {
            // The read sits outside the try, so a missing or unreadable file throws to the caller
            // instead of showing the error window.
            string jsonString = File.ReadAllText(path);

            try
            {
                ConfigurationFile jsonConfig = JsonSerializer.Deserialize<ConfigurationFile>(jsonString);
                jsonConfig.Load();
                Log.Write("Configurations loaded are " + JsonSerializer.Serialize<ConfigurationFile>(jsonConfig) + ".");
            }
            catch (Exception e)
            {
                // Any exception ends up here. If it is not a JsonException, the cast yields null
                // and the message shows empty Path and Line values. For example, a file holding
                // the literal null deserializes to null, so jsonConfig.Load throws
                // NullReferenceException.
                ShowLoadError(e as JsonException);
            }
        }

        /// <summary>
        /// The error window is built in its own method, so an import that succeeds never loads the
        /// window classes.
        /// </summary>
        private static void ShowLoadError(JsonException exception)
        {
            new MessageWindow
            {
                Topmost = true,
                Title = "ERROR",
                Image = MessageBoxImage.Error,
                Button = MessageWindowButton.OK,
                Message = String.Format("Path: {0}, Line: {1}", exception?.Path, exception?.LineNumber)
            }.Show();
        }

        public static void Save(string path)
        {
            ConfigurationFile config = new ConfigurationFile();
            config.Save();

            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonString = JsonSerializer.Serialize(config, options);
            File.WriteAllText(path, jsonString);

            Log.Write("Configurations exported to " + path + " are " + JsonSerializer.Serialize<ConfigurationFile>(config) + ".");
        }

        public static void Print()
        {
            ConfigurationPrint config = new ConfigurationPrint();
            config.Save();

            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonString = JsonSerializer.Serialize(config, options);

            var doc = new FlowDocument();

            // A zero margin removes the default paragraph spacing, so the JSON text starts at the
            // top of the page.
            var p = new Paragraph { Margin = new Thickness(0) };
            p.Inlines.Add(new Run(jsonString));

            doc.Blocks.Add(p);
            try
            {
                // The stored printer setting indexes the installed printer list. An out-of-range
                // index, an unavailable queue or a print failure throws and lands in the catch
                // below, which reports every such case as a printer error.
                var localPrinterName = PrinterSettings.InstalledPrinters[Settings.Default.printerName];
                var pd = new PrintDialog();
                pd.PrintQueue = new PrintServer().GetPrintQueue(localPrinterName);
                var dpSource = (doc as IDocumentPaginatorSource).DocumentPaginator;
                pd.PrintDocument(dpSource, "ZALRINIX Configuration File");
                Log.Write("Configurations printed are " + JsonSerializer.Serialize<ConfigurationPrint>(config) + ".");
            }
            catch
            {
                new MessageWindow
                {
                    Topmost = true,
                    TimeOutMs = 7000,
                    Title = Properties.Resources.PRINTER,
                    Image = MessageBoxImage.Error,
                    Button = MessageWindowButton.OK,
                    Message = Properties.Resources.NOPRINTER
                }.ShowDialog();
            }
        }
    }
}
