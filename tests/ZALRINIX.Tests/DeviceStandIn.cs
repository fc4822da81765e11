using System;
using System.Diagnostics;
using System.IO;

namespace ZALRINIX.Tests
{
    /// <summary>
    /// A pseudo-terminal streaming bytes, as the module would on its COM port: the device stand-in (stubs/ecg-device)
    /// with its options, or a Python loop writing other bytes.
    /// </summary>
    internal sealed class DeviceStandIn : IDisposable
    {
        private readonly Process _process;

        public string Port { get; }

        private DeviceStandIn(string arguments)
        {
            _process = Process.Start(new ProcessStartInfo("python3", arguments) { RedirectStandardOutput = true });
            Port = _process.StandardOutput.ReadLine();
        }

        public static DeviceStandIn Module(string options)
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            return new DeviceStandIn($"\"{Path.Combine(root, "stubs", "ecg-device", "ecg_device.py")}\" {options}");
        }

        public static DeviceStandIn OtherBytes() =>
            new DeviceStandIn("-c \"import os, time\nm, s = os.openpty()\nprint(os.ttyname(s), flush=True)\nwhile True:\n    os.write(m, bytes(range(32, 96)))\n    time.sleep(0.01)\"");

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
