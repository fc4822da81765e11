using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLibs;
using ECG.Properties;

namespace ECG.Print
{
	/// <summary>
	/// BeatformGuide.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class BeatformGuide : UserControl, INotifyPropertyChanged
	{
		public BeatformGuide()
		{
			// Set before InitializeComponent so XAML bindings resolve against this control. The
			// grid rects set below raise PropertyChanged, so those bindings update once they are
			// assigned.
			this.DataContext = this;
			InitializeComponent();

			var pitch = Utils.GetPitch(96d, 5d);
			// Three cell shapes: one pitch square, five squares wide, and five squares tall. With
			// pitch p, HoriGrid is 5p by p.
			UnitGrid = new Rect(0, 0, pitch, pitch);
			HoriGrid = new Rect(0, 0, pitch * 5, pitch);
			VertGrid = new Rect(0, 0, pitch, pitch * 5);
		}

		#region Properties
		private short diagCode;
		public short DiagCode
		{
			get { return diagCode; }
			// Every assignment rebuilds the panel, even for 0 or an unknown code. GetGuideWave
			// reads _unitGrid, which the constructor has already set.
			set { diagCode = value; SetGuideInformation(); }
		}
		#endregion

		#region INotifyPropertyChanged
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged(string v)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(v));
		}
		#endregion

		#region BindingProperties
		private Rect _unitGrid;
		public Rect UnitGrid
		{
			get { return _unitGrid; }
			set { _unitGrid = value; OnPropertyChanged("UnitGrid"); }
		}

		private Rect _horiGrid;
		public Rect HoriGrid
		{
			get { return _horiGrid; }
			set { _horiGrid = value; OnPropertyChanged("HoriGrid"); }
		}

		private Rect _vertGrid;
		public Rect VertGrid
		{
			get { return _vertGrid; }
			set { _vertGrid = value; OnPropertyChanged("VertGrid"); }
		}
		#endregion

		#region Functions

		private void SetGuideInformation()
		{
			// Failures while reading the texts are swallowed, so the image and trace below are
			// still set.
			try
			{
				// The title comes from the assembly resx, and the explanation from this control's
				// own ResourceDictionary. Both use the key "G" + code, e.g. "G111".
				var title = Properties.Resources.ResourceManager.GetString("G" + diagCode);
				// A missing or empty title leaves the label's previous content in place.
				if (!string.IsNullOrEmpty(title))
				{
					ResultTitle.Content = "<<" + title + ">>";
				}
				// A key missing from the dictionary yields null, which clears the explanation.
				ResultContent.Content = Resources["G" + diagCode.ToString()] as string;
			}
			catch { }

			// The image and the trace come from separate tables. A code can have a trace but no
			// image (e.g. 521), or an image but no trace (e.g. 911).
			HeartImage.Source = GetHeartImage(diagCode);
			// The trace is appended to Wave. A code without data still adds an empty WaveControl.
			Wave.Children.Add(GetGuideWave(diagCode));
		}

		private ImageSource GetHeartImage(short code)
		{
			switch (code)
			{
				case 111://SINUSRHYTHM, NORMAL
				case 112://SINUS_BRADYCAR
				case 113://SINUS_TACHYCAR
				case 115://RARE SINUS
				case 116://SINUS ARRHYTHMIA PHASIC
				case 121://SINUS ARRHYTHMIA WANDERING
					return GetImage("sinus");
				case 131://SINUS_ARREST
				case 132://SA_BLOCK 2ND
				case 135://SINUS NODE SYNDROM
					return GetImage("saBlock");
				case 211://atrial premature
				case 212://SVT paroxysmal supraventricular tachycardia
				case 213://stsupraventricular tachycardia
				case 216://ATRIAL PREMATURE BEAT BIGEMINY
				case 219://ATRIAL PREMATURE BEAT TRIGEMINY
				case 231://AFIB
				case 232://atrial fibrillation fast response
				case 233://atrial fibrillation slow response
				case 234://atrial fibrillation with aberrancy
				case 251://ATRIAL FLUTTER TYPICAL
				case 252://atrial flutter with atrioventricular block
				case 253://atrial flutter atypical
					return GetImage("atrial");
				case 214://ATRIAL PREMATURE BEAT-ATRIAL TACHYCARDIA MULTIFORM
				case 215://ATRIAL PREMATURE BEAT BIGEMINY-ATRIAL TACHYCARDIA MULTIFORM
				case 217://ATRIAL PREMATURE BEAT COUPLET
				case 218://ATRIAL PREMATURE BEAT IN PAIRS
					return GetImage("atrialMulti");
				case 221://ADMIXED SINUS PREMATURE-ECTOPIC RHYHM
				case 222://junctional premature
				case 223://JUNCTIONAL RHYTHM
				case 241://ENERLRATED ATRIAL PREMATURE BATS LONG-SHORT SEQUENCE
				case 242://enerltated atrial premature beats intermittent type
				case 243://enerltated atrial premature beats fixed short-long
				case 244://ENERLRATED VENTRICULAR PREMATURE BEST FIXED LONG-SHORT RHYTHM
				case 261://atrioventricular node reentry is suspected
				case 262://non-ventricular focal excitation is suspected
					return GetImage("junctional");
				case 311://VENTRICULAR PREMATURE
				case 312://VENTRICULAR PREMATURE BIGEMINY
				case 313://VENTRICULAR PREMATURE TRIGEMINY
				case 314://VENTRICULAR PREMATURE TACHYCARDIA UNIFORM
				case 315://PVC _ EARLIER WITH SHORT PAUSE
				case 316://PVC PAIRED & PURE COUPLET
				case 321://VENTRICULAR TACHYCARDIA NONSUSTAINED
				case 322://VENTRICULAR TACHYCARDIA
				case 323://VENTRICULAR FLUTTER_VENTRICULAR RHYTHM WITH RATE
				case 324://parasystole protected type
				case 331://VF COARSE VENTRICULAR FIBRILLATION
				case 332://ventricular fibrillation fine type
					return GetImage("ventricular");
				case 411://AV II
				case 412://AV II 2:1
				case 413://AV II 2:1-WENCKBACK
				case 414://AV III NODAL RYHTHM
					return GetImage("avBlock");
				case 415://AV III ATRIOVENTRICULAR BLOCK COMPLETE
					return GetImage("avBlock3");
				case 421://INT BLOCK RBBB
				case 422://COMPL BLOCK RBBB and Right Bundle Branch Block
					return GetImage("rbbb");
				case 423://rbbb - lpfb
					return GetImage("rbbbLpfb");
				case 424://rbbb - lafb
					return GetImage("rbbbLafb");
				case 425://LBBB LEFT BUNDANE BRANCH BLOCK
					return GetImage("lbbb");
				case 441://WPW WOLFF_PARKINSON_WHITE SYNDROME
					return GetImage("wpw");
				case 611://BIATRIALABNORMALITY
					return GetImage("bae");
				case 621://right atrial enlargement
					return GetImage("rae");
				case 631://left atrial enlargement
					return GetImage("lae");
				case 641://LVH LIFT VENTRICULAR HYPERTROPHY
					return GetImage("lvh");
				case 650://right vestricular hypertrophy
				case 651://RVH and STENOSIS
					return GetImage("rvh");
				case 661://both ventricle hypertrophy
					return GetImage("bvh");
				case 711://ANTEROSEPTAL MYOCARDIAL INFARCTION ACUTE
				case 721://ANTEROSEPTAL MYOCARDIAL INFARCTION EVOLVING
				case 731://ANTEROSEPTAL MYOCARDIAL INFARCTION OLD OR HEALED
				case 811://ANTEROSEPTAL heart ischemia
				case 812://STAbility ofANTEROSEPTAL IMA _ OLD INFARCT
					return GetImage("anteroSeptal");
				case 712://ANTEROLATERAL MYOCARDIAL INFARCTION ACUTE
				case 722://ANTEROLATERAL MYOCARDIAL INFARCTION EVOLVING
				case 732://ANTEROLATERAL MYOCARDIAL INFARCTION OLD OR HEALED
				case 816://STAbility of ANTEROSEPTAL IMA
					return GetImage("anteroLateral");
				case 713://ANTERIOR MYOCARDIAL INFARCTION ACUTE
				case 723://ANTERIOR MYOCARDIAL INFARCTION EVOLVING
				case 733://ANTERIOR MYOCARDIAL INFARCTION OLD OR HEALED
				case 813://ANTERIOR MYOCARDITIS
					return GetImage("anterior");
				case 714://HIGH LATERAL MYOCARDIAL INFARCTION ACUTE
				case 724://HIGH LATERAL MYOCARDIAL INFARCTION EVOLVING
				case 734://HIGH LATERAL MYOCARDIAL INFARCTION OLD OR HEALED1
				case 735://HIGH LATERAL MYOCARDIAL INFARCTION OLD OR HEALED2
				case 814://HIGH LATERAL heart ischemia
					return GetImage("highLateral");
				case 715://INFERIOR MYOCARDIAL INFARCTION ACUTE
				case 725://INFERIOR MYOCARDIAL INFARCTION EVOLVING
				case 817://INF: pericardial effusion
					return GetImage("inferior");
				case 815://LATERAL ischemia
					return GetImage("lateral");
				case 818://POSTERIOR ischemia
					return GetImage("posterior");
				case 810://EXTENSIVE ANTERIOR ischemia
					return GetImage("extensiveAnterior");
				case 911:
					return GetImage("pacemaker");
			}
			// Unlisted codes get an empty BitmapImage, so the image area stays blank rather than
			// holding a null source.
			return new BitmapImage();
		}

		private BitmapImage GetImage(string fileName)
		{
			// The path is relative, and each name must match a .png file under
			// Resources/DiagHeartImage.
			return new BitmapImage(new Uri("../Resources/DiagHeartImage/" + fileName + ".png", UriKind.Relative));
		}

		private WaveControl GetGuideWave(short code)
		{
			var data = GetWaveFrom(code);

			// The trace gets the same one-square cell that UnitGrid exposes to the bindings.
			var wave = new WaveControl(_unitGrid, 1d)
			{
				Guide = GuideSettings.None,
				ZeroPoint = new Point(0d, 4d),
				Speed = PaperSpeedEnum.Speed50mm,
				Gain = SignalGainEnum.Gain10mm,
				WaveBrush = Brushes.Black,
				StartLine = false
			};

			if (data != null)
			{
				wave.DrawData(data);
			}
			return wave;
		}

		private int[] GetWaveFrom(short code)
		{
			var bytes = GetEKG1Bytes(code);
			if (bytes != null)
			{
				// Bytes are read as 16-bit samples in machine byte order, which is little-endian
				// on x86/x64. Each resource must have an even byte count, because the buffer holds
				// bytes.Length / 2 samples and BlockCopy copies every byte.
				short[] buff = new short[bytes.Length / 2];
				Buffer.BlockCopy(bytes, 0, buff, 0, bytes.Length);
				// Multiplies in int before dividing, truncating toward zero: 4096 gives 10000,
				// 1000 gives 2441, -1 gives -2. Dividing first would turn every sample below 4096
				// into 0. 32767 * 10000 still fits in an int.
				return Array.ConvertAll(buff, d => d * 10000 / 4096);
			}
			else return null;
		}

		private byte[] GetEKG1Bytes(short code)
		{
			// Several codes share one trace: 212/213, 421 to 424, 650/651, and each infarction
			// stage group 71x, 72x and 73x.
			switch (code)
			{
				case 111://SINUSRHYTHM, NORMAL
					return Properties.Resources._111;
				case 112://SINUS_BRADYCAR
					return Properties.Resources._112;
				case 113://SINUS_TACHYCAR
					return Properties.Resources._113;
				case 115://RARE SINUS
					return Properties.Resources._115;
				case 116://SINUS ARRHYTHMIA PHASIC
					return Properties.Resources._116;
				case 121://SINUS ARRHYTHMIA WANDERING
					return Properties.Resources._121;
				case 131://SINUS_ARREST
					return Properties.Resources._131;
				case 132://SA_BLOCK 2ND
					return Properties.Resources._132;
				case 135://SINUS NODE SYNDROM
					return Properties.Resources._135;
				case 211://atrial premature
					return Properties.Resources._211;
				case 212://SVT paroxysmal supraventricular tachycardia
				case 213://stsupraventricular tachycardia
					return Properties.Resources._212;
				case 217://ATRIAL PREMATURE BEAT COUPLET
					return Properties.Resources._217;
				case 218://ATRIAL PREMATURE BEAT IN PAIRS
					return Properties.Resources._218;
				case 219://ATRIAL PREMATURE BEAT TRIGEMINY
					return Properties.Resources._219;
				case 222://junctional premature
					return Properties.Resources._222;
				case 231://AFIB
					return Properties.Resources._231;
				case 232://atrial fibrillation fast response
					return Properties.Resources._232;
				case 233://atrial fibrillation slow response
					return Properties.Resources._233;
				case 241://ENERLRATED ATRIAL PREMATURE BATS LONG-SHORT SEQUENCE
					return Properties.Resources._241;
				case 242://enerltated atrial premature beats intermittent type
					return Properties.Resources._242;
				case 243://enerltated atrial premature beats fixed short-long
					return Properties.Resources._243;
				case 311://VENTRICULAR PREMATURE
					return Properties.Resources._311;
				case 312://VENTRICULAR PREMATURE BIGEMINY
					return Properties.Resources._312;
				case 313://VENTRICULAR PREMATURE TRIGEMINY
					return Properties.Resources._313;
				case 321://VENTRICULAR TACHYCARDIA NONSUSTAINED
					return Properties.Resources._321;
				case 322://VENTRICULAR TACHYCARDIA
					return Properties.Resources._322;
				case 323://VENTRICULAR FLUTTER_VENTRICULAR RHYTHM WITH RATE
					return Properties.Resources._323;
				case 411://AV II
					return Properties.Resources._411;
				case 412://AV II 2:1
					return Properties.Resources._412;
				case 413://AV II 2:1-WENCKBACK
					return Properties.Resources._413;
				case 415://AV III ATRIOVENTRICULAR BLOCK COMPLETE
					return Properties.Resources._415;
				case 421://INT BLOCK RBBB
				case 423://rbbb - lpfb
				case 424://rbbb - lafb
				case 422://COMPL BLOCK RBBB and Right Bundle Branch Block
					return Properties.Resources._422;
				case 425://LBBB LEFT BUNDANE BRANCH BLOCK
					return Properties.Resources._425;
				case 441://WPW WOLFF_PARKINSON_WHITE SYNDROME
					return Properties.Resources._441;
				case 521://QT SYSTOLIC LENGTHENING
					return Properties.Resources._521;
				case 522://QT SYSTOLIC SHORTENING
					return Properties.Resources._522;
				case 523://QT DUE TO TYPICAL HYPOCLALEMIA
					return Properties.Resources._523;
				case 611://BIATRIALABNORMALITY
					return Properties.Resources._611;
				case 621://right atrial enlargement
					return Properties.Resources._621;
				case 631://left atrial enlargement
					return Properties.Resources._631;
				case 641://LVH LIFT VENTRICULAR HYPERTROPHY
					return Properties.Resources._641;
				case 650://right vestricular hypertrophy
				case 651://RVH and STENOSIS
					return Properties.Resources._650;
				case 661://both ventricle hypertrophy
					return Properties.Resources._661;
				case 710://anteroseptal MOI
				case 711://ANTEROSEPTAL MYOCARDIAL INFARCTION ACUTE
				case 712://ANTEROLATERAL MYOCARDIAL INFARCTION ACUTE
				case 713://ANTERIOR MYOCARDIAL INFARCTION ACUTE
				case 714://HIGH LATERAL MYOCARDIAL INFARCTION ACUTE
				case 715://INFERIOR MYOCARDIAL INFARCTION ACUTE
					return Properties.Resources._710;
				case 720://anteroseptal eMOI
				case 721://ANTEROSEPTAL MYOCARDIAL INFARCTION EVOLVING
				case 722://ANTEROLATERAL MYOCARDIAL INFARCTION EVOLVING
				case 723://ANTERIOR MYOCARDIAL INFARCTION EVOLVING
				case 724://HIGH LATERAL MYOCARDIAL INFARCTION EVOLVING
				case 725://INFERIOR MYOCARDIAL INFARCTION EVOLVING
					return Properties.Resources._720;
				case 730://anteroseptal oMOI
				case 731://ANTEROSEPTAL MYOCARDIAL INFARCTION OLD OR HEALED
				case 732://ANTEROLATERAL MYOCARDIAL INFARCTION OLD OR HEALED
				case 733://ANTERIOR MYOCARDIAL INFARCTION OLD OR HEALED
				case 734://HIGH LATERAL MYOCARDIAL INFARCTION OLD OR HEALED1
				case 735://HIGH LATERAL MYOCARDIAL INFARCTION OLD OR HEALED2
					return Properties.Resources._730;
				case 741://INFERIOR MYOCARDIAL INFARCTION OLD OR HEALED
					return Properties.Resources._741;
				case 810://EXTENSIVE ANTERIOR ischemia
					return Properties.Resources._810;
				case 811://ANTEROSEPTAL heart ischemia
					return Properties.Resources._811;
				case 812://STAbility ofANTEROSEPTAL IMA _ OLD INFARCT
					return Properties.Resources._812;
				case 813://ANTERIOR MYOCARDITIS
					return Properties.Resources._813;
				case 814://HIGH LATERAL heart ischemia
					return Properties.Resources._814;
				case 815://LATERAL ischemia
					return Properties.Resources._815;
				case 816://STAbility of ANTEROSEPTAL IMA
					return Properties.Resources._816;
				case 817://INFERIOR LAD
					return Properties.Resources._817;
				case 818://POSTERIOR ischemia
					return Properties.Resources._818;
			}
			// Unlisted codes return null, so GetWaveFrom returns null and no trace is drawn.
			return null;
		}
		#endregion
	}
}
