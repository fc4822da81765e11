/*
 * Holds heart-rate-variability results and fills them from a fixed 64-byte binary record. A caller
 * gets a correctly sized array from AllocateBuffer, fills it, and passes it to ReadFrom. ReadFrom
 * decodes the fields in record order, not declaration order. For System.Text.Json, ratioLF_HF is
 * named ratioLF/HF.
 */
namespace ECG.FileFormat
{
    using System.IO;
    using System.Text.Json.Serialization;

    /// <summary>
    /// HRV結果
    /// </summary>
    public class HRVParameter
    {
        /// <summary>
        /// 心拍数(bpm)
        /// </summary>
        public float HeartRate { get; set; }

        /// <summary>
        /// SD-NN変動(ms)
        /// </summary>
        public float SDNN { get; set; }

        /// <summary>
        /// パワースペクトル全領域(ms2)
        /// </summary>
        public float TP { get; set; }

        /// <summary>
        /// パワースペクトル超低周波(ms2)
        /// </summary>
        public float VLF { get; set; }

        /// <summary>
        /// パワースペクトル低周波(ms2)
        /// </summary>
        public float LF { get; set; }

        /// <summary>
        /// パワースペクトル高周波(ms2)
        /// </summary>
        public float HF { get; set; }

        /// <summary>
        /// スクリーニングレベル評価結果(1:解析不良, 2:正常, 3:要注意, 4:要精密検査)
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// パワースペクトル全領域(ms2)の常用対数値
        /// </summary>
        public float logTP { get; set; }

        /// <summary>
        /// パワースペクトル超低周波(ms2)の常用対数値
        /// </summary>
        public float logVLF { get; set; }

        /// <summary>
        /// パワースペクトル低周波(ms2)の常用対数値
        /// </summary>
        public float logLF { get; set; }

        /// <summary>
        /// パワースペクトル高周波(ms2)の常用対数値
        /// </summary>
        public float logHF { get; set; }

        /// <summary>
        /// パワースペクトル正規化低周波(0～100%・s.u.)
        /// </summary>
        public float normLF { get; set; }

        /// <summary>
        /// パワースペクトル正規化高周波(0～100%・s.u.)
        /// </summary>
        public float normHF { get; set; }

        /// <summary>
        /// パワースペクトル低周波/高周波
        /// </summary>
        [JsonPropertyName("ratioLF/HF")]
        public float ratioLF_HF { get; set; }

        /// <summary>
        /// RR平均間隔(ms)
        /// </summary>
        public float RRinterval { get; set; }

        /// <summary>
        /// 二乗和平均平方根(ms)
        /// </summary>
        public float RMS_SD { get; set; }

        public byte[] AllocateBuffer()
        {
            // 64 bytes = one 4-byte int for Level plus fifteen 4-byte floats.
            return new byte[64];
        }

        public void ReadFrom(byte[] buffer)
        {
            // BinaryReader reads little-endian values. A buffer shorter than 64 bytes throws part
            // way, leaving the fields read so far set.
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // Level comes first in the record, though it is declared later. The four spectral
                // powers, their logs, the normalized values and the ratio follow.
                Level = reader.ReadInt32();
                TP = reader.ReadSingle();
                VLF = reader.ReadSingle();
                LF = reader.ReadSingle();
                HF = reader.ReadSingle();
                logTP = reader.ReadSingle();
                logVLF = reader.ReadSingle();
                logLF = reader.ReadSingle();
                logHF = reader.ReadSingle();
                normLF = reader.ReadSingle();
                normHF = reader.ReadSingle();
                ratioLF_HF = reader.ReadSingle();
                // Heart rate and the interval statistics sit at the end of the record.
                HeartRate = reader.ReadSingle();
                RRinterval = reader.ReadSingle();
                SDNN = reader.ReadSingle();
                RMS_SD = reader.ReadSingle();
            }
        }
    }
}
