/*
 * Holds an ECG diagnosis and decodes it from a fixed 82-byte binary record, which a caller sizes
 * with AllocateBuffer and then passes to ReadFrom.
 */
namespace ECG.FileFormat
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// ECG診断
    /// </summary>
    public class ECGDiagnosis
    {
        /// <summary>
        /// 診断名の数
        /// </summary>
        public int Num { get; set; }

        /// <summary>
        /// 診断名番号
        /// </summary>
        public int[] NameCode { get; set; }

        /// <summary>
        /// VEの数
        /// </summary>
        public int VECount { get; set; }

        /// <summary>
        /// HR
        /// </summary>
        public int HeartRate { get; set; }

        /// <summary>
        /// 付加情報
        /// </summary>
        public string Ver { get; set; }

        public byte[] AllocateBuffer()
        {
            // 82 = 4 bytes for Num + 15 × 4 bytes of codes + 4 + 4 + 10 bytes of text.
            return new byte[82];
        }

        public void ReadFrom(byte[] buffer)
        {
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // A negative Num makes the array allocation below throw.
                Num = reader.ReadInt32();
                NameCode = new int[Num];
                // All 15 code slots are read so the reader reaches the next field, but only the
                // first Num are kept. With Num 3, slots 3–14 are dropped; with Num above 15, array
                // entries past index 14 stay 0.
                for (var i = 0; i < 15; i++)
                {
                    var Code = reader.ReadInt32();
                    if (i < Num) NameCode[i] = Code;
                }
                // These two 32-bit values are read and dropped; ReadFrom leaves VECount and
                // HeartRate unchanged.
                reader.ReadInt32();
                reader.ReadInt32();
                // The last 10 bytes are decoded with Encoding.Default, and trailing NUL padding is
                // cut.
                Ver = Encoding.Default.GetString(reader.ReadBytes(10)).TrimEnd('\0');
            }
        }
    }
}
