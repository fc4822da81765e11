/*
 * Carries only an Index array, with no count or other fields.
 */
namespace ECG.FileFormat
{
    public class LongtermVEEvent
    {
        public int[] Index { get; set; }
    }
}
