using System;
using System.Runtime.InteropServices;

namespace ECG
{
    /// <summary>
    /// The peer of a PACS.dll call: own and peer AE titles, the peer's address and port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tPACSServerInfo
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string ownAE;
        [MarshalAs(UnmanagedType.LPStr)]
        public string peerAE;
        [MarshalAs(UnmanagedType.LPStr)]
        public string peerIP;
        public int peerPort;
    }

    /// <summary>
    /// Matching keys of a worklist query: scheduled date range (yyyyMMdd), patient ID, patient name,
    /// accession number and modality. A null or empty key matches everything.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tPACSSearchInfo
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string startDay;
        [MarshalAs(UnmanagedType.LPStr)]
        public string endDay;
        [MarshalAs(UnmanagedType.LPStr)]
        public string id;
        [MarshalAs(UnmanagedType.LPStr)]
        public string name;
        [MarshalAs(UnmanagedType.LPStr)]
        public string accessNo;
        [MarshalAs(UnmanagedType.LPStr)]
        public string modality;
    }

    /// <summary>
    /// One worklist entry: name as DICOM PN (Family^Given), birth and date as yyyyMMdd, time as
    /// HHmmss, gender as 'M', 'F', 'O' or '\0'. No string is null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tPACSWorklist
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string id;
        [MarshalAs(UnmanagedType.LPStr)]
        public string name;
        [MarshalAs(UnmanagedType.LPStr)]
        public string birth;
        [MarshalAs(UnmanagedType.U1)]
        public char gender;
        [MarshalAs(UnmanagedType.LPStr)]
        public string modality;
        [MarshalAs(UnmanagedType.LPStr)]
        public string studyUid;
        [MarshalAs(UnmanagedType.LPStr)]
        public string accessNo;
        [MarshalAs(UnmanagedType.LPStr)]
        public string physician;
        [MarshalAs(UnmanagedType.LPStr)]
        public string description;
        [MarshalAs(UnmanagedType.LPStr)]
        public string date;
        [MarshalAs(UnmanagedType.LPStr)]
        public string time;
    }

    /// <summary>
    /// The patient and study of a study stored to PACS (StorePACSStudy): name as DICOM PN, birth and date as
    /// yyyyMMdd, time as HHmmss, gender as "M", "F" or "O".
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tPACSStudyInfo
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string id;
        [MarshalAs(UnmanagedType.LPStr)]
        public string name;
        [MarshalAs(UnmanagedType.LPStr)]
        public string birth;
        [MarshalAs(UnmanagedType.LPStr)]
        public string gender;
        [MarshalAs(UnmanagedType.LPStr)]
        public string accessNo;
        [MarshalAs(UnmanagedType.LPStr)]
        public string date;
        [MarshalAs(UnmanagedType.LPStr)]
        public string time;
        [MarshalAs(UnmanagedType.LPStr)]
        public string description;
    }
}
