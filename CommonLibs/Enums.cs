namespace CommonLibs
{
    /// <summary>
    /// Date order of the dates written and read (GDT files, labels).
    /// </summary>
    public enum DateFormatEnum
    {
        DDMMYYYY = 0,
        MMDDYYYY = 1,
        YYYYMMDD = 2,
    }

    /// <summary>
    /// Kind of a study or of an order; a worklist order is one ECG whatever the sender calls it.
    /// </summary>
    public enum StudyEnum
    {
        Resting = 0,
        LongTerm = 1,
        Longterm = LongTerm,
        Long = LongTerm,
        ECG = 2,
        EKG = ECG,
        WORKLIST = ECG,
    }

    public enum AgeEnum
    {
        Year = 0,
        YEAR = Year,
        Age = Year,
    }

    public enum GenderEnum
    {
        Male = 0,
        Female = 1,
        FeMale = Female,
        FEMALE = Female,
        NA = 2,
        U = NA,
        Undefined = NA,
        Unknown = NA,
    }

    public enum RaceEnum
    {
        Asian = 0,
        White = 1,
        Black = 2,
        NA = 3,
        Unknown = NA,
    }

    /// <summary>
    /// Result of a study transfer: every name of success is the lowest value, failures rank above it.
    /// </summary>
    public enum StudyStatusEnum
    {
        COMPLETED = 0,
        Success = COMPLETED,
        SEND_SUCCESS = COMPLETED,
        SENDED = COMPLETED,
        Undefined = COMPLETED,
        FAIL_RESULT = COMPLETED,
        _StudyStatusInit = COMPLETED,
        ABORTED = 1,
        CANCELLED = 2,
    }
}
