using System;
using System.Collections.ObjectModel;
using CommonLibs;

namespace Database
{
    /// <summary>
    /// A study file as the file lists show it.
    /// </summary>
    public class FileListItem
    {
        public int Key { get; set; }
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string Sex { get; set; }
        public string AccessNumber { get; set; }
        public string RecordTime { get; set; }
        public DateTime CreationTime { get; set; }
        public RecordPeriodEnum Period { get; set; }
        public string Duration { get; set; }
        public string FileName { get; set; }
        public int SendStatus { get; set; }
        public bool IsChecked { get; set; }
    }

    public class FileCollection : ObservableCollection<FileListItem>
    {
    }

    /// <summary>
    /// A study of one patient as the study list and the review page show it.
    /// </summary>
    public class StudyListItem
    {
        public int Id { get; set; }
        public string RecordTime { get; set; }
        public DateTime CreationTime { get; set; }
        public RecordPeriodEnum Period { get; set; }
        public string FileName { get; set; }
        public bool IsChecked { get; set; }
    }

    public class StudyCollection : ObservableCollection<StudyListItem>
    {
    }
}
