/*
 * Polls the machine about once a second from a background task and reports through public callback
 * fields. It checks idle-time thresholds when SSO is on, whether the configured file server is
 * reachable, and whether a USB keyboard-class device is present. A single shared instance is
 * exposed; Start launches the loop once, and Stop clears the flag the loop checks. Callbacks run
 * on the background task, so UI subscribers must switch to their own thread.
 */
using System;
using System.Management;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using CommonLibs;

namespace ECG
{
	public class PeripheralsMonitor
	{
		#region Singleton & common api
		private static readonly PeripheralsMonitor _instance = new PeripheralsMonitor();
		public static PeripheralsMonitor GetInstance()
		{
			return _instance;
		}

		private bool _working = false;
		public void Start()
		{
			if (!_working) // To prevent duplicated execution of 'Task.Run()'
			{
				_working = true;
				// Keep execution at all times without waiting until 'Monitor()' ends.
				Task.Run(() => Monitor());
			}
		}

		public void Stop()
		{
			// The loop finishes its current pass, including the one-second delay, before it sees
			// the flag.
			_working = false;
		}
		#endregion

		#region SSO Monitor
		public delegate void SystemIdleHandler();

		public SystemIdleHandler ElapesedStandbyTime;
		public SystemIdleHandler ElapesedShutDownTime;
		#endregion

		#region Moniter Network
		public delegate void NetworkStatusHandler(int server, bool alive);
		public NetworkStatusHandler NetworkChanged;
		#endregion

		#region BarcodeReader Monitor
		public delegate void BarcodeStatusHandler(bool show);

		public BarcodeStatusHandler KeyboardChanged;
		#endregion

		private async void Monitor()
		{
			while (_working)
			{
				if (Properties.Settings.Default.securitySSO != 0) // SSO Setting On.
				{
					long idleTime = Utils.GetIdleTime();
					// A threshold of 0 or less turns that check off; once a threshold is passed,
					// the callback fires again on every pass until the idle time drops below it.
					if (ECGSettings.StandbyTime > 0 && ECGSettings.StandbyTime < idleTime)
					{
						if (ElapesedStandbyTime != null) ElapesedStandbyTime();
					}
					if (ECGSettings.ShutDownTime > 0 && ECGSettings.ShutDownTime < idleTime)
					{
						if (ElapesedShutDownTime != null) ElapesedShutDownTime();
					}
				}

				var server = Properties.Settings.Default.fileServer;
				if (NetworkChanged != null) NetworkChanged(server, IsAlive(server));
				if (KeyboardChanged != null) KeyboardChanged(IsBarcodeConnected());

				await Task.Delay(1000);
			}
		}

		public static bool IsAlive(int server)
		{
			switch(server)
			{
				case (int)FileformatType.PACS_SERVER:
					return IsAlivePACS();
				case (int)FileformatType.GDT_SERVER:
					return IsAliveGDT();
				case (int)FileformatType.WEB_SERVER:
					return IsAliveWebServer();
				case (int)FileformatType.EMR_HIS_SERVER:
					return IsAliveEMR();
				// OPEN_CARDIO_IQ_SERVER, 0 and any other value fall back to the general
				// connectivity check.
				default:
					return IsAliveNCSI();
			}
		}

		private static bool IsAlivePACS()
		{
			bool alive = Utils.SimplePing(Properties.Settings.Default.pacsWorklistIP);
			bool matchIp = true;
			// When the store address differs from the worklist address, both must answer; when the
			// two are the same string, one ping covers both.
			if (string.Compare(Properties.Settings.Default.pacsWorklistIP, Properties.Settings.Default.pacsStoreIP) != 0)
			{
				matchIp = Utils.SimplePing(Properties.Settings.Default.pacsStoreIP);
			}
			return matchIp && alive;
		}

		private static bool IsAliveGDT()
		{
			return Utils.SimplePing(Properties.Settings.Default.gdtPath);
		}

		private static bool IsAliveWebServer()
		{
			return Utils.SimplePing(Properties.Settings.Default.webServerURL);
		}
		private static bool IsAliveEMR()
		{
			return Utils.SimplePing(Properties.Settings.Default.emrIP);
		}

		public static bool IsAliveNCSI()
		{
			try
			{
				// Resolves a fixed public host name; any resolution failure counts as offline.
				return Dns.GetHostEntry("dns.msftncsi.com").AddressList.Count() > 0;
			}
			catch (Exception) { } // There is no internet.

			return false;
		}

		public bool IsBarcodeConnected()
		{
			try
			{
				using (var searcher = new ManagementObjectSearcher("Select PNPDeviceID from Win32_Keyboard"))
				{
					foreach (var device in searcher.Get())
					{
						// Any keyboard-class device whose PNP ID contains USB, in any letter case,
						// counts. A missing ID is treated as empty, and a failed WMI query returns
						// false.
						if (((device["PNPDeviceID"] as string) ?? string.Empty).IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0)
						{
							return true;
						}
					}
				}
			}
			catch (Exception) { }

			return false;
		}
	}
}
