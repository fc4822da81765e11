/*
 * Setting Angle rotates the Vector element by that many degrees and puts the resource text for the
 * angle's range into Result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ECG.Print
{
	/// <summary>
	/// BeatformVector.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class BeatformVector : UserControl
	{
		public BeatformVector()
		{
			InitializeComponent();
		}

		#region Properties
		private int angle;
		public int Angle
		{
			get { return angle; }
			set { angle = value; SetAxisVector(); }
		}
		#endregion

		#region Functions
		private void SetAxisVector()
		{
			TransformGroup transform = new TransformGroup();
			transform.Children.Add(new RotateTransform(angle));
			// Rotation comes first, so the arrow turns about its own origin before being moved to
			// (235, 178).
			transform.Children.Add(new TranslateTransform(235, 178));
			Vector.RenderTransform = transform;
			Result.Content = Resources[AxisKey()] as string;
		}

		private string AxisKey()
		{
			// Checks run in order, so -90 gives VectorB; 120 gives VectorD, while -180 or anything
			// above 180 gives VectorNone.
			if (angle >= -30 && angle <= 100) return "VectorA";
			else if (angle >= -90 && angle < -30) return "VectorB";
			else if (angle <= -90 && angle > -180) return "VectorC";
			else if (angle > 100 && angle <= 180) return "VectorD";
			else return "VectorNone";
		}
		#endregion
	}
}
