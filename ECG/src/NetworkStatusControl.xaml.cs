/*
 * Shows network reachability as a toggle button whose enabled state, checked state and tooltip
 * follow the monitor's periodic reports. On load it takes a first reading directly and subscribes
 * UpdateStatus to NetworkChanged, and it unsubscribes on unload. UpdateStatus runs on the
 * monitor's background task and keeps the last server and reachability. It only switches to the UI
 * thread when either of them changes. The icon images come from the white or black folder, chosen
 * by dark mode at construction.
 */
using CommonLibs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace ECG
{
	public partial class NetworkStatusControl : UserControl
	{
		public NetworkStatusControl()
		{
			InitializeComponent();
			InitializeTheme();
			this.Loaded += NetworkStatusControl_Loaded;
			this.Unloaded += NetworkStatusControl_Unloaded;
		}

		private void NetworkStatusControl_Loaded(object sender, RoutedEventArgs e)
		{
			NetworkStatusButton.IsEnabled = PeripheralsMonitor.IsAliveNCSI();
			// Checked only when a file server is configured (a value above zero) and that server
			// answers; the enabled state reflects general connectivity only.
			NetworkStatusButton.IsChecked = Properties.Settings.Default.fileServer > 0 ? PeripheralsMonitor.IsAlive(Properties.Settings.Default.fileServer) : false;
			ECGModule.PeripheralsMonitor.NetworkChanged += UpdateStatus;
			NetworkStatusButton.Focusable = false;
			// Seeds the cached reachability with the first reading; the cached server stays 0, so
			// a first report naming a configured server still triggers an update.
			_alive = NetworkStatusButton.IsEnabled;
		}
		private void NetworkStatusControl_Unloaded(object sender, RoutedEventArgs e)
		{
			ECGModule.PeripheralsMonitor.NetworkChanged -= UpdateStatus;
		}

		private int _server = 0;
		private bool _alive = false;
		public void UpdateStatus(int server, bool alive)
		{
			try
			{
				if (_server != server || _alive != alive)
				{
					_server = server;
					_alive = alive;
					// Invoke blocks the monitor's task until the UI thread has applied the change.
					// The cached values are already set, so if this throws, the exception is
					// swallowed below and the same state is not applied again.
					this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
					{
						NetworkStatusButton.IsEnabled = alive;
						NetworkStatusButton.IsChecked = server > 0 ? alive : false;
						// Codes not listed here, including 0, show the no-server text.
						NetworkStatusButton.ToolTip = (server == (int)FileformatType.PACS_SERVER) ? ECG.Properties.Resources.PACS : (server == (int)FileformatType.GDT_SERVER) ? ECG.Properties.Resources.GDT :
							(server == (int)FileformatType.WEB_SERVER) ? ECG.Properties.Resources.WEBSERVER : (server == (int)FileformatType.EMR_HIS_SERVER) ? ECG.Properties.Resources.EMRHIS :
							(server == (int)FileformatType.OPEN_CARDIO_IQ_SERVER) ? ECG.Properties.Resources.OPENCARDIOIQ : ECG.Properties.Resources.NOSERVER;
					}));
				}
			}
			catch { }
		}

		private void InitializeTheme()
		{
			if (Utils.IsDarkMode()) SetDarkTheme();
			else SetWhiteTheme();
		}

		private enum ResourceEnum { ColorBrush, PngImageWhite, PngImageBlack }
		private void AddResource(ResourceEnum resource, string name, string content)
		{
			// ResourceDictionary.Add throws on a key that is already present, so the icons can be
			// added only once per instance.
			switch (resource)
			{
				case ResourceEnum.ColorBrush:
					Resources.Add(name, new BrushConverter().ConvertFrom(content));
					break;
				case ResourceEnum.PngImageWhite:
					Resources.Add(name, new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/ECG;component/Resources/White/" + content));
					break;
				case ResourceEnum.PngImageBlack:
					Resources.Add(name, new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/ECG;component/Resources/Black/" + content));
					break;
			}
		}

		private void SetWhiteTheme()
		{
			AddIconImages(ResourceEnum.PngImageWhite);
		}
		private void SetDarkTheme()
		{
			AddIconImages(ResourceEnum.PngImageBlack);
		}

		private void AddIconImages(ResourceEnum blackOrWhite)
		{
			AddResource(blackOrWhite, "IconU", "network-icon-default.png");
			AddResource(blackOrWhite, "IconC", "network-icon-select.png");
			AddResource(blackOrWhite, "IconO", "network-icon-over.png");
			AddResource(blackOrWhite, "IconD", "network-icon-disable.png");
		}
	}
}
