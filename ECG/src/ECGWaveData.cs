using System;
using System.Collections.Generic;
using System.Linq;
using CommonLibs;

namespace ECG
{
    /// <summary>
    /// Holds one block of 12-lead samples, raw and low-pass filtered, filled 5 samples per lead by
    /// each streamed chunk, plus one pace flag for every 20 samples.
    /// </summary>
    public class ECGWaveData : ICloneable
    {
        // sequence number
        // default : -1
        // increases by 1 with sender's invoking
        // -1 : old format
        // valid value when communication protocol ver 5.0
        // should be less than 1,000,000,000
        public long SeqNo { get; set; }

        // timestamp when ECGWaveData is built
        // HH:MM:SS.000 (000 : millis)
        public DateTime TimeStamp { get; set; }

        // [I II III aVR aVL aVF V1 V2 V3 V4 V5 V6][last 5 samples]
        // 12 leads
        public List<int[]> Values { get; set; } = new List<int[]>(12);

        // [I II III aVR aVL aVF V1 V2 V3 V4 V5 V6][last 5 samples]
        // 12 leads (low pass filtered)
        public List<int[]> ValuesFiltered { get; set; } = new List<int[]>(12);

        // pace detect
        // samples / 20
        public bool[] IsPaceDetected { get; set; }

        // whether ECGWaveData is full of samples
        // 500 samples or 1000 samples
        public bool IsFull { get; set; }

        // valid sample count
        // not necessary filled
        // 500 or 1000 samples
        public int SampleCount { get; set; }

        // whether ECGWaveData is valid
        public bool IsValid { get; set; }

        /// <summary>
        /// Leaves Values, ValuesFiltered and IsPaceDetected empty or null, so the Merge methods
        /// need the sized constructor.
        /// </summary>
        public ECGWaveData()
        {
            SeqNo = -1;

            IsValid = true;
            IsFull = false;
            SampleCount = 0;
        }

        /// <summary>
        /// Allocates 12 raw and 12 filtered arrays of the given length. For 500 samples the pace
        /// array holds 500 / 20 = 25 flags.
        /// </summary>
        public ECGWaveData(int samples)
        {
            SampleCount = samples;

            for (int i = 0; i < 12; i++)
            {
                Values.Add(new int[samples]);
                ValuesFiltered.Add(new int[samples]);
            }

            IsPaceDetected = new bool[samples / 20];

            IsValid = true;

            SeqNo = -1;
        }

        public void StampNow(long seqNo = -1)
        {
            TimeStamp = Utils.Truncate(DateTime.Now);
            IsFull = false;

            SeqNo = seqNo;
        }

        public void Merge(int invokeCount, int mergeCount, int[,] waveData)
        {
            // Chunk slot inside the block, e.g. invokeCount 203 with mergeCount 100 gives slot 3,
            // which covers samples 15 to 19. SampleCount has to be at least mergeCount * 5.
            int idx = invokeCount % mergeCount;

            for (int j = 0; j < 12; j++)
            {
                for (int i = 0; i < 5; i++)
                {
                    Values[j][idx * 5 + i] = waveData[j, i];
                }
            }

            // Sets IsFull only when the last slot is written. Chunks missing in between are not
            // detected.
            if ((idx + 1) * 5 == SampleCount)
            {
                IsFull = true;
            }
        }

        public void Merge(int invokeCount, int mergeCount, int[,] waveData, int[,] filteredData)
        {
            // Uses the same slot arithmetic as the raw-only overload, so both arrays stay aligned
            // by sample index.
            int idx = invokeCount % mergeCount;

            for (int j = 0; j < 12; j++)
            {
                for (int i = 0; i < 5; i++)
                {
                    Values[j][idx * 5 + i] = waveData[j, i];
                    ValuesFiltered[j][idx * 5 + i] = filteredData[j, i];
                }
            }

            if ((idx + 1) * 5 == SampleCount)
            {
                IsFull = true;
            }
        }

        /// <summary>
        /// paceDetected 는 5000/130 = 38 마다 true 가 올 수도 있다
        /// </summary>
        public void Merge(int invokeCount, bool paceDetected)
        {
            // Maps the chunk's start position onto a 20-sample pace bin, e.g. invokeCount 7 with
            // 500 samples gives (35 % 500) / 20 = 1, the bin of samples 20 to 39.
            int idx = (invokeCount * 5 % SampleCount) / 20;

            IsPaceDetected[idx] = paceDetected;
        }

        ///////////////////////////////////////////////////////////////////////////////////////////
        //
        // ICloneable members
        //

        public object Clone()
        {
            // The parameterless constructor leaves ValuesFiltered as a new empty list, so
            // appending the copies here yields exactly the source's lead arrays.
            ECGWaveData wave = new ECGWaveData();

            wave.TimeStamp = this.TimeStamp;

            wave.Values = new List<int[]>();
            foreach (var v in this.Values)
            {
                wave.Values.Add(v.Clone() as int[]);
            }

            foreach (var v in this.ValuesFiltered)
            {
                wave.ValuesFiltered.Add(v.Clone() as int[]);
            }

            // Needs IsPaceDetected to be non-null, which rules out sources built only by the
            // parameterless constructor.
            wave.IsPaceDetected = this.IsPaceDetected.Clone() as bool[];

            wave.IsFull = this.IsFull;
            wave.SampleCount = this.SampleCount;
            wave.IsValid = IsValid;
            wave.SeqNo = this.SeqNo;

            return wave;
        }

        /// <summary>
        /// Replaces dst's lists with fresh ones before filling them, so no old lead arrays stay
        /// behind.
        /// </summary>
        public void Copy(ref ECGWaveData dst)
        {
            dst.TimeStamp = this.TimeStamp;

            dst.Values = new List<int[]>();
            foreach (var v in this.Values)
            {
                dst.Values.Add(v.Clone() as int[]);
            }

            dst.ValuesFiltered = new List<int[]>();
            foreach (var v in this.ValuesFiltered)
            {
                dst.ValuesFiltered.Add(v.Clone() as int[]);
            }

            dst.IsPaceDetected = this.IsPaceDetected.Clone() as bool[];

            dst.IsFull = this.IsFull;
            dst.SampleCount = this.SampleCount;
            dst.IsValid = this.IsValid;
            dst.SeqNo = this.SeqNo;
        }
    }

    /// <summary>
    /// Placeholder for a 500-sample block that is already full and contains only zeros and no pace
    /// flags.
    /// </summary>
    public class ECGWaveInvalidData : ECGWaveData
    {
        public ECGWaveInvalidData()
        {
            SampleCount = 500;
            IsFull = true;

            IsPaceDetected = Enumerable.Repeat<bool>(false, SampleCount / 20).ToArray();
            for (int i = 0; i < 12; i++)
            {
                Values.Add(Enumerable.Repeat<int>(0, SampleCount).ToArray());
                ValuesFiltered.Add(Enumerable.Repeat<int>(0, SampleCount).ToArray());
            }
        }
    }
}
