using CommonLibs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace ECG
{
    /// <summary>
    /// An event row of the review page's event lists; Index is the event's sample, Tag 0 an arrhythmia event.
    /// </summary>
    public class ReviewEventLabel
    {
        public int Tag { get; set; }
        public int Index { get; set; }
        public string Time { get; set; }
        public string Event { get; set; }
    }

    /// <summary>
    /// A picture with a text, as the study and result lists of the review page show them.
    /// </summary>
    public class ImageTextItem : INotifyPropertyChanged
    {
        private bool _isSelectable = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public ImageSource Picture { get; set; }
        public RecordPeriodEnum Period { get; set; }

        public bool IsSelectable
        {
            get { return _isSelectable; }
            set
            {
                _isSelectable = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelectable)));
            }
        }
    }

    /// <summary>
    /// One lead's row of the measurement grid.
    /// </summary>
    public class MorphologyParamItem
    {
        public string Ch { get; set; }
        public int PRint { get; set; }
        public int Pamp { get; set; }
        public int Pdur { get; set; }
        public int Qamp { get; set; }
        public int Qdur { get; set; }
        public int Ramp { get; set; }
        public int Rdur { get; set; }
        public int Samp { get; set; }
        public int Sdur { get; set; }
        public int QRSdur { get; set; }
        public int QRSamp { get; set; }
        public int Tamp { get; set; }
        public int STamp { get; set; }
        public int ST60amp { get; set; }
        public int ST80amp { get; set; }
        public int QTCint { get; set; }
    }

    public class MorphologyParamCollection : ObservableCollection<MorphologyParamItem>
    {
    }

    /// <summary>
    /// The row of the HRV grid.
    /// </summary>
    public class HRVParamItem
    {
        public float HeartRate { get; set; }
        public float SDNN { get; set; }
        public float TP { get; set; }
        public float VLF { get; set; }
        public float LF { get; set; }
        public float HF { get; set; }
        public int Level { get; set; }
        public float LogTP { get; set; }
        public float LogVLF { get; set; }
        public float LogLF { get; set; }
        public float LogHF { get; set; }
        public float NormLF { get; set; }
        public float NormHF { get; set; }
        public float RatioLFHF { get; set; }
        public float RRInterval { get; set; }
        public float RMSSD { get; set; }
    }

    public class HRVParamCollection : ObservableCollection<HRVParamItem>
    {
    }
}
