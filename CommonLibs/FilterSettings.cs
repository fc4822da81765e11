namespace CommonLibs
{
    /// <summary>
    /// The filters applied to the ECG signal.
    /// </summary>
    public class FilterSettings
    {
        public DspBaseFilterEnum BaseFilter { get; set; }
        public DspACFilterEnum ACFilter { get; set; }
        public DspLowPassFilterEnum LPFilter { get; set; }
        public bool MuscleFilter { get; set; }
    }

    /// <summary>
    /// The analysis levels and the patient's age level handed to the interpretation.
    /// </summary>
    public class AnalysisSettings
    {
        public ushort LevelDA { get; set; }
        public ushort LevelST { get; set; }
        public ushort ParamAge { get; set; }
    }
}
