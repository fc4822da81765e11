/*
 * Round-trips four settings through a configuration file: Configuration.Save writes them out, the
 * test then overwrites them in memory, and Configuration.Load must bring every one of them back.
 */
using System.IO;
using ECG;
using ECG.Properties;
using Xunit;

namespace ZALRINIX.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ExportedConfigurationImportsBack()
        {
            var settings = Settings.Default;
            settings.hospitalName = "City Hospital";
            settings.filterAC = 2;
            settings.gdtPath = "/srv/gdt";
            settings.bwcUse = true;
            var path = Path.Combine(TestEnvironment.NewFolder(), "ZALRINIX.config");
            Configuration.Save(path);

            settings.hospitalName = "changed";
            settings.filterAC = 0;
            settings.gdtPath = "";
            settings.bwcUse = false;
            Configuration.Load(path);

            Assert.Equal(("City Hospital", 2, "/srv/gdt", true), (settings.hospitalName, settings.filterAC, settings.gdtPath, settings.bwcUse));
            // Reload rereads the stored settings, so the hospital name surviving it shows that
            // Load also persisted what it read, not only set it in memory.
            settings.Reload();
            Assert.Equal("City Hospital", settings.hospitalName);
        }
    }
}
