/*
 * Asks for a password in a small window centered over the main window and reports through IsPassed
 * whether the entry matched. Enter or the button hashes the input with Utils.GetSHA1HashString and
 * compares it to RealPassword. A match sets IsPassed and closes the window; a mismatch shakes the
 * window and selects the text. Escape or Cancel close without setting the flag, which starts
 * false. The scale follows the primary screen size relative to 1920 by 1080, and dark mode swaps
 * in alternate resources.
 */
using CommonLibs;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ECG
{
	public partial class PasswordWindow : Window
	{
		public bool IsPassed
		{
			get { return right_state; }
			set { right_state = value; }
		}

		/// <summary>
		/// Read once when the window is created. It must be in the same form as the hash string,
		/// since PW_Process compares the two with plain string equality.
		/// </summary>
		public string RealPassword = Utils.GetSystemPassword();
		private bool right_state;

		public PasswordWindow()
		{
			// Runs before InitializeComponent so ScaleX and ScaleY already hold their values when
			// the XAML is loaded.
			InitializeScale();
			InitializeComponent();
			InitializeTheme();
		}

		private void passwdWindow_Loaded(object sender, RoutedEventArgs e)
		{
			double left = Utils.GetWindowLeft(Application.Current.MainWindow);
			double top = Utils.GetWindowTop(Application.Current.MainWindow);
			double width = Application.Current.MainWindow.RenderSize.Width;
			double height = Application.Current.MainWindow.RenderSize.Height;
			// Centers using the scaled size. Example: the main window is at left 100 and 1000
			// wide, and this window is 400 wide at ScaleX 0.5, giving 100 + (1000 - 200) / 2 =
			// 500.
			this.Left = left + (width - (this.ActualWidth * ScaleX)) / 2;
			this.Top = top + (height - (this.ActualHeight * ScaleY)) / 2;
		}
	}

	public partial class PasswordWindow : Window
	{
		public static readonly DependencyProperty ScaleXProperty =
			DependencyProperty.Register("ScaleX", typeof(double), typeof(PasswordWindow), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));
		public double ScaleX
		{
			get { return (double)GetValue(ScaleXProperty); }
			set { SetValue(ScaleXProperty, value); }
		}

		public static readonly DependencyProperty ScaleYProperty =
			DependencyProperty.Register("ScaleY", typeof(double), typeof(PasswordWindow), new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));
		public double ScaleY
		{
			get { return (double)GetValue(ScaleYProperty); }
			set { SetValue(ScaleYProperty, value); }
		}

		private static object OnCoerceScaleValue(DependencyObject o, object value)
		{
			if (o is PasswordWindow control)
				return control.OnCoerceScaleValue((double)value);
			return value;
		}

		private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			if (o is PasswordWindow control)
				control.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
		}

		/// <summary>
		/// NaN becomes 1, and anything under 0.1, such as 0.05 or a negative value, becomes 0.1; no
		/// upper limit is applied here.
		/// </summary>
		protected virtual double OnCoerceScaleValue(double value)
		{
			if (double.IsNaN(value))
				return 1.0f;

			value = Math.Max(0.1, value);
			return value;
		}

		protected virtual void OnScaleValueChanged(double oldValue, double newValue)
		{
		}

		protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
		{
			base.OnDpiChanged(oldDpi, newDpi);

			// Recomputed on a DPI change the same way as at startup, capped at 1 so the window
			// never scales up. Example: a 1280 by 720 screen gives about 0.667 on both axes, and a
			// 2560 wide screen gives 1.
			ScaleX = Math.Min(1, System.Windows.SystemParameters.PrimaryScreenWidth / 1920);
			ScaleY = Math.Min(1, System.Windows.SystemParameters.PrimaryScreenHeight / 1080);
		}

		private void InitializeScale()
		{
			DpiScale dpiScale = VisualTreeHelper.GetDpi(this);
			ScaleX = Math.Min(1, System.Windows.SystemParameters.PrimaryScreenWidth / 1920);
			ScaleY = Math.Min(1, System.Windows.SystemParameters.PrimaryScreenHeight / 1080);
		}
	}

	// This part is processing Theme
	public partial class PasswordWindow : Window
	{
		private void InitializeTheme()
		{
			if (Utils.IsDarkMode())
			{
				// Dark mode overwrites the default keys in the window's own dictionary with their
				// _B variants, and FindResource throws if a variant is missing. The indexer
				// replaces existing entries, while AddResource uses Add, which throws on an
				// existing key.
				Resources["PW_BorderBackground"] = FindResource("PW_BorderBackground_B");
                Resources["PW_txtbForeground"] = FindResource("PW_txtbForeground_B");
                Resources["PW_Background"] = FindResource("PW_Background_B");
                Resources["PW_BorderBrush"] = FindResource("PW_BorderBrush_B");
                Resources["PW_btnBrush"] = FindResource("PW_btnBrush_B");
                Resources["btnGradient"] = FindResource("btnGradient_B");
                Resources["imgCancelButton"] = FindResource("imgCancelButton_B");
                Resources["imgCancelClick"] = FindResource("imgCancelClick_B");
                Resources["BackgroundOver"] = FindResource("BackgroundOver_B");
                Resources["BackgroundSelect"] = FindResource("BackgroundSelect_B");
                Resources["ForegroundOver"] = FindResource("ForegroundOver_B");
                Resources["ForegroundSelect"] = FindResource("ForegroundSelect_B");

                AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#111319");
                AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#cbd2e6");
                AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#70788e");
            }
			else
			{
                // Light mode keeps the default resources and only adds the text box brushes.
                AddResource(ResourceEnum.ColorBrush, "TextBoxFrBrush", "#758fa9");
                AddResource(ResourceEnum.ColorBrush, "TextBoxBkBrush", "#ffffff");
                AddResource(ResourceEnum.ColorBrush, "TextBoxBdBrush", "#7e98b2");
            }
        }

		private enum ResourceEnum { Color, ColorBrush, PngImageWhite, PngImageBlack }
		private void AddResource(ResourceEnum resource, string name, string content)
		{
			switch (resource)
			{
				case ResourceEnum.Color:
					Resources.Add(name, (Color)ColorConverter.ConvertFromString(content));
					break;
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
	}

	public partial class PasswordWindow : Window
	{
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.Return)
			{
				PW_Process();
			}
			else if (e.Key == Key.Escape)
			{
				this.Close();
			}
		}

		private void Enter_Button_Click(object sender, RoutedEventArgs e)
		{
			PW_Process();
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void Passwordbox_Loaded(object sender, RoutedEventArgs e)
		{
			password.Focus();
		}

		private void PW_Process()
		{
			// String equality here is ordinal and case-sensitive, so RealPassword must match the
			// hash string's letter case exactly.
			if (Utils.GetSHA1HashString(password.Password) == RealPassword)
			{
				right_state = true;
				this.Close();
			}
			else
			{
				Utils.DoShakeAnimation(this);
				// Selecting the whole entry lets the next attempt overwrite it directly.
				password.SelectAll();
				right_state = false;
			}
		}
	}
}
