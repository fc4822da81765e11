/*
 * Carries a Count with Index and Comment arrays; nothing checks them.
 */
namespace ECG.FileFormat
{
    public class LongtermUserEvent
    {
        public int Count { get; set; }

        public int[] Index { get; set; }

        public string[] Comment { get; set; }
    }
}
