namespace ECG.FileFormat
{
    /// <summary>
    /// BEV結果(各チャネルにおける心電図解析結果)
    /// </summary>
    public class BEVResult1ch
    {
        /// <summary>
        /// 最小心拍(bpm)
        /// </summary>
        public short minHR { get; set; }

        /// <summary>
        /// 最大心拍(bpm)
        /// </summary>
        public short maxHR { get; set; }

        /// <summary>
        /// 総拍検出数
        /// </summary>
        public short cntBeat { get; set; }

        /// <summary>
        /// 期外収縮(VE)検出数
        /// </summary>
        public int[] VE { get; set; }

        /// <summary>
        /// 1拍内のP波数
        /// </summary>
        public short cntPperBeat { get; set; }

        /// <summary>
        /// P波検出数
        /// </summary>
        public short cntP { get; set; }

        /// <summary>
        /// T波検出数
        /// </summary>
        public short cntT { get; set; }

        /// <summary>
        /// 8誘導解析を行った場合の、どの誘導でT波検出されたか
        /// </summary>
        public short diagLead { get; set; }

        /// <summary>
        /// 瞬時心拍 @int
        /// </summary>
        public short[] HR { get; set; }

        /// <summary>
        /// QRS波のRR間隔 @int
        /// </summary>
        public short[] intRR { get; set; }

        /// <summary>
        /// QRS幅(ms)
        /// </summary>
        public short[] durQRS { get; set; }

        /// <summary>
        /// R波高(mV)
        /// </summary>
        public short[] ampR { get; set; }

        /// <summary>
        /// ST偏位(j点) @mV
        /// </summary>
        public short[] ampSTj { get; set; }

        /// <summary>
        /// ST偏位(60ms) @mV
        /// </summary>
        public short[] ampST60 { get; set; }

        /// <summary>
        /// ST偏位(80ms) @mV
        /// </summary>
        public short[] ampST80 { get; set; }

        /// <summary>
        /// P幅(ms)
        /// </summary>
        public short[] durP { get; set; }

        /// <summary>
        /// P波高(mV)
        /// </summary>
        public short[] ampP { get; set; }

        /// <summary>
        /// PR間隔(ms)
        /// </summary>
        public short[] intPR { get; set; }

        /// <summary>
        /// QT間隔(ms)
        /// </summary>
        public short[] intQT { get; set; }

        /// <summary>
        /// QTc間隔(ms)
        /// </summary>
        public short[] intQTc { get; set; }

        /// <summary>
        /// P波初期点 @int
        /// </summary>
        public int[] Pon { get; set; }

        /// <summary>
        /// P波終了点 @int
        /// </summary>
        public int[] Poff { get; set; }

        /// <summary>
        /// Q波初期点 @int
        /// </summary>
        public int[] Qon { get; set; }

        /// <summary>
        /// Q波終了点 @int
        /// </summary>
        public int[] Qoff { get; set; }

        /// <summary>
        /// T波終了点 @int
        /// </summary>
        public int[] Toff { get; set; }

        /// <summary>
        /// 診断名
        /// </summary>
        public string[] DiagName { get; set; }

        /// <summary>
        /// 分類結果コメント
        /// </summary>
        public string[] DiagAnalysis { get; set; }

        /// <summary>
        /// 診断追加検査
        /// </summary>
        public string[] DiagAdditionalStudy { get; set; }

        /// <summary>
        /// VE解析コメント
        /// </summary>
        public string DiagVEComment { get; set; }

        /// <summary>
        /// VE解析追加検査
        /// </summary>
        public string DiagVEAdditionalStudy { get; set; }

        /// <summary>
        /// 判定区分
        /// </summary>
        public short OverallSeverity { get; set; }

        /// <summary>
        /// 判定区分名
        /// </summary>
        public string SeverityStatement { get; set; }

        /// <summary>
        /// 判定コメント
        /// </summary>
        public string SeverityComment { get; set; }

        /// <summary>
        /// 選択したQTc計算式
        /// </summary>
        public string QTcFormula { get; set; }
    }
}
