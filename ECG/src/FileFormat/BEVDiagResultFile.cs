/*
 * Holds one diagnosis result as a JSON document: summary heart-rate and count values, per-beat
 * measurement arrays, and parallel arrays of diagnosis codes and texts. SaveToFile first makes the
 * per-beat arrays CntBeat long and the diagnosis arrays NumDiag long, then serializes with
 * System.Text.Json. LoadFromFile reads the file back without that resizing, so a loaded object's
 * array lengths come straight from the file. LoadFromFile reports any failure as null, while
 * SaveToFile lets exceptions propagate.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.IO;

namespace ECG.FileFormat
{
    /// <summary>
    /// The on-disk keys come from the JsonPropertyName attributes, not from the C# property names.
    /// Renaming a property is harmless, but editing an attribute string stops existing files from
    /// mapping to it.
    /// </summary>
    public class BEVDiagResultFile
    {
        /// <summary>
        /// The short fields accept only -32768..32767. A larger number in the JSON makes
        /// deserialization throw, so LoadFromFile returns null.
        /// </summary>
        [JsonPropertyName("avgHR")]
        public short AvgHR {  get; set; }

        [JsonPropertyName("minHR")]
        public short MinHR { get; set; }

        [JsonPropertyName("maxHR")]
        public short MaxHR { get; set; }

        [JsonPropertyName("cntBeat")]
        public short CntBeat { get; set; }

        [JsonPropertyName("cntVE")]
        public short CntVE { get; set; }

        /// <summary>
        /// VE is written at its current length. ResizeData does not tie it to CntVE.
        /// </summary>
        [JsonPropertyName("VE")]
        public Int32[] VE { get; set; }

        [JsonPropertyName("cntPperBeat")]
        public short CntPperBeat { get; set; }

        [JsonPropertyName("cntP")]
        public short CntP { get; set; }

        [JsonPropertyName("cntT")]
        public short CntT { get; set; }

        [JsonPropertyName("HR")]
        public short[] HR { get; set; }

        [JsonPropertyName("intRR")]
        public short[] IntRR { get; set; }

        [JsonPropertyName("durQRS")]
        public short[] DurQRS { get; set; }

        [JsonPropertyName("ampR")]
        public short[] AmpR { get; set; }

        [JsonPropertyName("ampSTj")]
        public short[] AmpSTj { get; set; }

        [JsonPropertyName("ampST60")]
        public short[] AmpST60 { get; set; }

        [JsonPropertyName("ampST80")]
        public short[] AmpST80 { get; set; }

        [JsonPropertyName("durP")]
        public short[] DurP { get; set; }

        [JsonPropertyName("ampP")]
        public short[] AmpP { get; set; }

        [JsonPropertyName("intPR")]
        public short[] IntPR { get; set; }

        [JsonPropertyName("intQT")]
        public short[] IntQT { get; set; }

        [JsonPropertyName("intQTc")]
        public short[] IntQTc { get; set; }

        [JsonPropertyName("Pon")]
        public Int32[] Pon { get; set; }

        [JsonPropertyName("Poff")]
        public Int32[] Poff { get; set; }

        [JsonPropertyName("Qon")]
        public Int32[] Qon { get; set; }

        [JsonPropertyName("Qoff")]
        public Int32[] Qoff { get; set; }

        [JsonPropertyName("Toff")]
        public Int32[] Toff { get; set; }

        /// <summary>
        /// NumDiag sets the length of the four diag_* arrays on save, the same way CntBeat sets the
        /// per-beat arrays.
        /// </summary>
        [JsonPropertyName("num_diag")]
        public short NumDiag { get; set; }

        [JsonPropertyName("diag_name_code")]
        public short[] DiagNameCode { get; set; }

        [JsonPropertyName("diag_name")]
        public string[] DiagName { get; set; }

        [JsonPropertyName("diag_analysis")]
        public string[] DiagAnalysis { get; set; }

        [JsonPropertyName("diag_additional_study")]
        public string[] DiagAdditionalStudy { get; set; }

        [JsonPropertyName("diag_VE_comment")]
        public string DiagVEComment { get; set; }

        [JsonPropertyName("diag_VE_additional_study")]
        public string DiagVEAdditionalStudy { get; set; }

        [JsonPropertyName("overall_severity")]
        public short OverallSeverity { get; set; }

        [JsonPropertyName("severity_statement")]
        public string OverallSeverityStatement { get; set; }

        [JsonPropertyName("severity_comment")]
        public string OverallSeverityComment { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        /// <summary>
        /// The key spelling "QTc_formular" must stay as it is to match existing files.
        /// </summary>
        [JsonPropertyName("QTc_formular")]
        public string QTcFormula { get; set; }

        /// <summary>
        /// Saving changes this object: every array that ResizeData covers is replaced before
        /// serializing. Exceptions from File.WriteAllText reach the caller.
        /// </summary>
        public void SaveToFile(string filePath)
        {
            ResizeData();                
            string jsonString = JsonSerializer.Serialize(this);
            File.WriteAllText(filePath, jsonString);
        }

        private void ResizeData()
        {
            // Example: with CntBeat 3, an HR of length 5 keeps its first 3 values, and an HR of
            // null becomes three zeros.
            HR = ResizeArray(HR, CntBeat);
            IntRR = ResizeArray(IntRR, CntBeat);
            DurQRS = ResizeArray(DurQRS, CntBeat);
            AmpR = ResizeArray(AmpR, CntBeat);
            AmpSTj = ResizeArray(AmpSTj, CntBeat);
            AmpST60 = ResizeArray(AmpST60, CntBeat);
            AmpST80 = ResizeArray(AmpST80, CntBeat);
            DurP = ResizeArray(DurP, CntBeat);
            AmpP = ResizeArray(AmpP, CntBeat);
            IntPR = ResizeArray(IntPR, CntBeat);
            IntQT = ResizeArray(IntQT, CntBeat);
            IntQTc = ResizeArray(IntQTc, CntBeat);
            Pon = ResizeArray(Pon, CntBeat);
            Poff = ResizeArray(Poff, CntBeat);
            Qon = ResizeArray(Qon, CntBeat);
            Qoff = ResizeArray(Qoff, CntBeat);
            Toff = ResizeArray(Toff, CntBeat);

            // Padding a string array adds null entries, which serialize as JSON null.
            DiagNameCode = ResizeArray(DiagNameCode, NumDiag);
            DiagName = ResizeArray(DiagName, NumDiag);
            DiagAnalysis = ResizeArray(DiagAnalysis, NumDiag);
            DiagAdditionalStudy = ResizeArray(DiagAdditionalStudy, NumDiag);
        }

        /// <summary>
        /// Always returns a new array, even when the size is unchanged. A negative newSize throws
        /// OverflowException at array creation.
        /// </summary>
        private T[] ResizeArray<T>(T[] array, int newSize)
        {
            if (array == null)
            {
                return new T[newSize];
            }

            T[] newArray = new T[newSize];
            Array.Copy(array, newArray, Math.Min(array.Length, newSize));
            return newArray;
        }

        /// <summary>
        /// A missing file, an I/O error, malformed JSON or a type mismatch all return null, so
        /// callers must check for null. A file containing just JSON null also yields null.
        /// </summary>
        public static BEVDiagResultFile LoadFromFile(string filePath)
        {
            try
            {
                string jsonString = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<BEVDiagResultFile>(jsonString);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }    
}
