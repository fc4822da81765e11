/*
 * Carries a Count with Index, Code and Name arrays; nothing links them.
 */
namespace ECG.FileFormat
{
    public class LongtermArrythmiaEvent
    {
        public int Count { get; set; }

        public int[] Index { get; set; }

        public int[] Code { get; set; }

        public string[] Name { get; set; }
    }
}
