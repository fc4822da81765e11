/*
 * Groups ten settings objects under one instance so they can be edited together and written out
 * with one call. The constructor creates every group, so no property starts out null, and Save
 * passes the call to each group in a fixed order.
 */
using CommonLibs;
using System.Runtime.CompilerServices;

namespace ECG
{
	public class ConfigurationPrint
	{
		public PECGSettings ECG { get; set; }
		public PFileSettings File { get; set; }
		public PSystemSettings System { get; set; }
		public PServiceSettings Service { get; set; }
		public PPrintSettings Print { get; set; }
		public PPACSSettings PACS { get; set; }
		public PGDTSettings GDT { get; set; }
		public PWebServerSettings WebServer { get; set; }
		public PEMR_HISSettings EMR_HIS { get; set; }
		public POpenCARDIOSettings OpenCARDIO { get; set; }

		// Constructor.
		public ConfigurationPrint()
		{
			ECG = new PECGSettings();
			File = new PFileSettings();
			System = new PSystemSettings();
			Service = new PServiceSettings();
			Print = new PPrintSettings();
			PACS = new PPACSSettings();
			GDT = new PGDTSettings();
			WebServer = new PWebServerSettings();
			EMR_HIS = new PEMR_HISSettings();
			OpenCARDIO = new POpenCARDIOSettings();
		}

		// Save all setting.properties.
		public void Save()
		{
			// Each group saves itself; if one throws, the groups after it in this list are not
			// saved.
			ECG.Save();
			File.Save();
			System.Save();
			Service.Save();
			Print.Save();
			PACS.Save();
			GDT.Save();
			WebServer.Save();
			EMR_HIS.Save();
			OpenCARDIO.Save();
		}
	}
}
