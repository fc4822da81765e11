namespace ECG
{
    /// <summary>
    /// What a wave control draws at its left edge: nothing, the 1 mV calibration pulse (once or per row),
    /// the major or minor grid lines, or only the zero line or the average line.
    /// </summary>
    public enum GuideSettings
    {
        None,
        Single,
        Multi,
        Major,
        Minor,
        LineOnly,
        AverageLineOnly,
    }
    public enum ECGViewMode
    {
        ChannelView = 0,
        ECGMode = ChannelView,
        DisclosureView = 1,
        DisclosureMode = DisclosureView,
    }
    /// <summary>
    /// View modes of the review page, in the order of its annunciator's buttons; ListMode is the study list.
    /// </summary>
    public enum ECGReviewMode
    {
        SixChannel,
        TwelveChannel,
        STMap,
        Beat,
        Measurement,
        ListMode,
    }
    public enum VetECGReviewMode
    {
        SevenChannel,
        STMap,
        Beat,
        Measurement,
    }
}
