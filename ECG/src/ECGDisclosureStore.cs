/*
 * Keeps a rolling window of ECG wave records in a FASTER key-value log under the application-data
 * folder, keyed by consecutive numbers from _oldestKey up to one below _latestKey. The two
 * serializers fix the binary layout of keys and records, and DataStoreFunctions hands stored
 * records back to reads. The singleton wipes its folder and opens a fresh store on construction.
 * Write appends records and trims the oldest, and the readers turn a sample offset into a record
 * key by counting 500 samples per record. WaveRange.Fold separately splits an inclusive point
 * range into fixed-length chunks.
 */
using FASTER.core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ECG
{
    public struct WaveRange
    {
        public long Start { get; set; }

        public long End { get; set; }

        /// <summary>
        /// 시작포인트, 끝포인트를 length(한 파일의 용량)으로 나누었을 때,
        /// 파일의 몇 부까지 걸치는 지 계산 후 파일별로 시작, 끝 포인트 반환
        /// </summary>
        /// <param name="rangeList">계산된 범위 결과</param>
        /// <param name="length">분할할 길이</param>
        public void Fold(out List<WaveRange> rangeList, long length)
        {
            rangeList = new List<WaveRange>();
            // End is inclusive, so the range holds End + 1 points. With End 1199 and length 500
            // this gives 2 full chunks plus a remainder, so 3 chunks: 0–499, 500–999 and
            // 1000–1199. Each chunk is clipped to Start..End, and chunks outside that span are
            // dropped.
            long range = End + 1;

            long fileCnt = range / length + ((range % length) > 0 ? 1 : 0);

            for (int i = 0; i < fileCnt; i++)
            {
                var temp = new WaveRange();
                temp.Start = i * length;
                temp.End = Math.Min(temp.Start + length - 1, End);

                if (IsIntersect(ref temp))
                {
                    rangeList.Add(temp);
                }
            }
        }

        /// <summary>
        /// range가 start, end에 교차하는지 체크 후 교차하는 값만큼 값 반환
        /// </summary>
        /// <param name="range">계산할 범위</param>
        /// <returns>교집합 여부</returns>
        private bool IsIntersect(ref WaveRange range)
        {
            // Clips the chunk in place through ref. The chunk 500–999 checked against Start 700
            // and End 1199 becomes 700–999. On a false result the chunk is left unchanged.
            long tempStart = Math.Max(range.Start, Start);
            long tempEnd = Math.Min(range.End, End);

            if (tempStart <= tempEnd)
            {
                range.Start = tempStart;
                range.End = tempEnd;

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// A key is written as a plain 8-byte long and read back the same way.
    /// </summary>
    public class ECGStoreKeySerializer : BinaryObjectSerializer<long>
    {
        public override void Deserialize(out long obj)
        {
            obj = reader.ReadInt64();
        }

        public override void Serialize(ref long obj)
        {
            writer.Write(obj);
        }
    }

    public class ECGWaveDataSerializer : BinaryObjectSerializer<ECGWaveData>
    {
        public override void Deserialize(out ECGWaveData obj)
        {
            // Fields are read in the order Serialize writes them: sequence number, timestamp in
            // DateTime binary form, sample count, flag count and flags, then 12 raw and 12
            // filtered channels of SampleCount ints each. IsFull is not stored; it is set true for
            // every loaded record.
            obj = new ECGWaveData();

            obj.SeqNo = reader.ReadInt64();
            obj.TimeStamp = DateTime.FromBinary(reader.ReadInt64());
            obj.SampleCount = reader.ReadInt32();
            obj.IsFull = true;

            // The flag count comes first: one flag per 20 samples, e.g. 500 samples give 25 flags.
            obj.IsPaceDetected = new bool[reader.ReadInt32()];
            byte[] raw = reader.ReadBytes(obj.IsPaceDetected.Length);
            // BlockCopy into a bool array takes one byte per flag, matching how Serialize copies
            // the flags out.
            Buffer.BlockCopy(raw, 0, obj.IsPaceDetected, 0, raw.Length);

            for (int i = 0; i < 12; ++i)
            {
                int[] values = new int[obj.SampleCount];
                raw = reader.ReadBytes(obj.SampleCount * sizeof(int));
                Buffer.BlockCopy(raw, 0, values, 0, raw.Length);
                obj.Values.Add(values);
            }

            for (int i = 0; i < 12; ++i)
            {
                int[] values = new int[obj.SampleCount];
                raw = reader.ReadBytes(obj.SampleCount * sizeof(int));
                Buffer.BlockCopy(raw, 0, values, 0, raw.Length);
                obj.ValuesFiltered.Add(values);
            }
        }

        public override void Serialize(ref ECGWaveData obj)
        {
            byte[] raw;

            writer.Write(obj.SeqNo);
            writer.Write(obj.TimeStamp.ToBinary());
            writer.Write(obj.SampleCount);

            raw = new byte[obj.IsPaceDetected.Length];
            Buffer.BlockCopy(obj.IsPaceDetected, 0, raw, 0, raw.Length);
            writer.Write(obj.IsPaceDetected.Length);
            writer.Write(raw);

            // One scratch buffer sized for SampleCount ints is reused for every channel, so each
            // channel array must hold at least SampleCount values or BlockCopy throws.
            raw = new byte[obj.SampleCount * sizeof(int)];

            foreach (var i in obj.Values)
            {
                Buffer.BlockCopy(i, 0, raw, 0, raw.Length);
                writer.Write(raw);
            }

            foreach (var j in obj.ValuesFiltered)
            {
                Buffer.BlockCopy(j, 0, raw, 0, raw.Length);
                writer.Write(raw);
            }
        }
    }

    public class DataStoreInput
    {
        public ECGWaveData data;
    }

    public class DataStoreOutput
    {
        public ECGWaveData data;
    }

    /// <summary>
    /// 데이터 스토어 내의 작업을 정의
    /// </summary>
    public sealed class DataStoreFunctions : FunctionsBase<long, ECGWaveData, DataStoreInput, DataStoreOutput, Empty>
    {
        /// <summary>
        /// Concurrent and single reads behave the same: the stored record is wrapped in a new
        /// output object.
        /// </summary>
        public override bool ConcurrentReader(ref long key, ref DataStoreInput a, ref ECGWaveData value, ref DataStoreOutput dst, ref ReadInfo readInfo)
        {
            return SingleReader(ref key, ref a, ref value, ref dst, ref readInfo);
        }

        public override bool SingleReader(ref long key, ref DataStoreInput a, ref ECGWaveData value, ref DataStoreOutput dst, ref ReadInfo readInfo)
        {
            dst = new DataStoreOutput { data = value };
            return true;
        }
    }

    /// <summary>
    /// 임계체에 그리기 위한 데이터를 저장하는 데이터 스토어
    /// </summary>
    public class ECGDisclosureStore
    {
        private readonly string _storePath;
        /// <summary>
        /// Built when the type is first used, so the store folder is wiped and the store reopened
        /// at that point.
        /// </summary>
        private static ECGDisclosureStore _instance = new ECGDisclosureStore();
        private static FasterKV<long, ECGWaveData> _store;
        private static ClientSession<long, ECGWaveData, DataStoreInput, DataStoreOutput, Empty, DataStoreFunctions> _session;
        private static IDevice _log;
        private static IDevice _objLog;

        /// <summary>
        /// _latestKey is the key the next Write will use, and _oldestKey is the lowest live key.
        /// The two are equal when the window is empty. Both are read and moved through Interlocked.
        /// </summary>
        private static long _latestKey = 0;
        private static long _oldestKey = 0;

        public static ECGDisclosureStore GetInstance()
        {
            return _instance;
        }

        private ECGDisclosureStore()
        {
            _storePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\FENMETRA\\ZALRINIX\\DISCLOSURE\\";
            Open();
        }

        private void Open()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(_storePath);
                // Deleting the folder first means every start and every Reset begins with an empty
                // store. A missing folder throws, and that exception is ignored.
                di.Delete(true);
            }
            catch (Exception)
            {
            }

            // Separate devices back the main log and the object log, which holds the serialized
            // records.
            _log = Devices.CreateLogDevice(_storePath + "disclosure.log", false, true, -1, false);
            _objLog = Devices.CreateLogDevice(_storePath + "disclosure.obj.log", false, true, -1, false);

            var logSettings = new LogSettings { LogDevice = _log, ObjectLogDevice = _objLog, ReadCacheSettings = null };
            _store = new FasterKV<long, ECGWaveData>(2048, logSettings, null, new SerializerSettings<long, ECGWaveData>
            {
                keySerializer = () => new ECGStoreKeySerializer(),
                valueSerializer = () => new ECGWaveDataSerializer()
            });

            _session = _store.For(new DataStoreFunctions()).NewSession<DataStoreFunctions>();

            _latestKey = 0;
            _oldestKey = 0;
        }

        public void Dispose()
        {
            Close();
        }

        private void Close()
        {
            // Disposes in the reverse order of creation: session, store, then the two devices.
            // Only after that is the folder removed.
            _session.Dispose();
            _store.Dispose();
            _log.Dispose();
            _objLog.Dispose();

            try
            {
                DirectoryInfo di = new DirectoryInfo(_storePath);
                di.Delete(true);
            }
            catch (Exception)
            {
            }
        }

        public void Reset()
        {
            Close();
            Open();
        }

        public void Write(ECGWaveData wave)
        {
            // Invalid records are skipped while the window is empty, which happens after start,
            // Reset or Clear. Once any key is live, invalid records are stored as well.
            if (!wave.IsValid && _oldestKey == _latestKey)
            {
                return;
            }

            // The key advances only when the upsert reports success, so a failed write leaves the
            // same key to be used next time.
            if (_session.Upsert(Interlocked.Read(ref _latestKey), wave).IsCompletedSuccessfully)
            {
                {
                    long old = Interlocked.Read(ref _oldestKey);
                    long latest = Interlocked.Read(ref _latestKey);

                    long range = latest - old;

                    // Trims the window once it spans more than 2400 keys. With old 0 and latest
                    // 2405, size is 5, so keys 0–4 are deleted and _oldestKey moves to 5. Keys
                    // 5–2405 remain, and _latestKey then becomes 2406.
                    if (range > 1200 * 2)
                    {
                        long size = range - 1200 * 2;
                        for (long i = old; i < old + size; i++)
                        {
                            _session.Delete(i);
                        }

                        Interlocked.Exchange(ref _oldestKey, old + size);
                    }
                }

                Interlocked.Increment(ref _latestKey);
            }
        }

        /// <summary>
        /// 가장 처음 데이터의 타임스탬프를 반환
        /// </summary>
        /// <returns>데이터의 타임스탬프</returns>
        public (Status, DateTime) GetFirstTimeStamp()
        {
            // Reads the oldest record while GetSize is 1800 or less. Otherwise it reads further
            // in: oldest 0 and latest 2000 give a size of 2001, so key 201 is read.
            long wavePick = Math.Max(GetSize() - 1800, 0);

            // 가장 처음 데이터의 시간을 읽어옴
            (Status status, DataStoreOutput output) = _session.Read(_oldestKey + wavePick);

            if (status.NotFound)
            {
                return (status, new DateTime());
            }

            return (status, output.data.TimeStamp);
        }

        public (Status, string, int[]) GetWaveData(int channelNo, long startPoint, long count)
        {
            bool isFirst = true;

            long doneCell = 0;
            // startPoint is a sample offset from the oldest record, and each record is a page of
            // 500 samples. For startPoint 1250 and count 600, page oldest+2 gives 250 samples from
            // offset 250. The next pass reads page oldest+3 from offset 0 and takes the remaining
            // 350.
            long wavePick = startPoint % 500;
            int[] waves = new int[count];

            string firstTime = "00:00:00";

            while (count > 0)
            {
                long page = _oldestKey + startPoint / 500;

                // 페이지에서 데이터 읽어들임
                (Status status, DataStoreOutput read) = _session.Read(page);

                // 데이터를 읽지 못했을 경우
                if (!status.Found)
                {
                    // When a page is missing, only the samples copied so far are returned,
                    // together with the not-found status. A caller can therefore get fewer than
                    // count values.
                    int[] arr = new int[doneCell]; // 지금까지 읽은 만큼만 벡터 배열을 줄임

                    Buffer.BlockCopy(waves, 0, arr, 0, (int)doneCell * sizeof(int));

                    return (status, firstTime, arr);
                }

                long remains = 500 - wavePick;
                long take = Math.Min(count, remains);

                Buffer.BlockCopy(read.data.ValuesFiltered[channelNo], (int)(wavePick) * sizeof(int), waves, (int)(doneCell) * sizeof(int), (int)(take) * sizeof(int));

                count -= take;
                doneCell += take;

                startPoint += take;

                if (isFirst)
                {
                    // 파일의 첫 데이터 읽기
                    firstTime = read.data.TimeStamp.ToString("HH:mm:ss");
                    wavePick = 0;
                    isFirst = false;
                }
            }

            return (Status.CreateFound(), firstTime, waves);
        }

        public List<ECGWaveData> GetWaveData(DateTime time, int duration)
        {
            List<ECGWaveData> dataList = new List<ECGWaveData>();
            (Status status, DataStoreOutput output) = _session.Read(_oldestKey);

            if (status.Found)
            {
                TimeSpan timeSpan = time - output.data.TimeStamp;

                double diff = timeSpan.TotalSeconds;

                if (diff >= 0)
                {
                    // Each whole second between the requested time and the oldest record's
                    // timestamp moves one key. A time 30.7 s after the oldest record, with oldest
                    // key 100, starts at key 130. A time before the oldest record returns an empty
                    // list.
                    long diffSeq = _oldestKey + (long)diff; // 가장 왼쪽에서의 오프셋

                    if (diffSeq + duration > _latestKey)
                    {
                        // When the window would run past _latestKey, the start is pulled back so
                        // that the last key read is _latestKey - 1. Any key that is not found is
                        // filled with an ECGWaveInvalidData.
                        diffSeq = _latestKey - duration;
                    }

                    for (long i = diffSeq; i < diffSeq + duration; i++)
                    {
                        (status, output) = _session.Read(i);

                        dataList.Add((status.Found) ? output.data : new ECGWaveInvalidData());
                    }
                }
            }

            return dataList;
        }

        public void GetPacemakerData(long startPoint, long count, out bool[] paces)
        {
            // Here count and take count pace flags, one per 20 samples, while startPoint stays a
            // sample offset. Each pass therefore advances startPoint by take × 20.
            paces = new bool[count];
            bool isFirst = true;

            long doneCell = 0;
            long wavePick = startPoint % 500;

            while (count > 0)
            {
                long page = _oldestKey + startPoint / 500;

                // 페이지를 읽어들임
                (Status status, DataStoreOutput read) = _session.Read(page);

                // 데이터를 읽지 못했을 경우
                if (!status.Found)
                {
                    bool[] arr = new bool[doneCell];

                    // When a page is missing, paces is cut down to the flags copied so far.
                    Buffer.BlockCopy(paces, 0, arr, 0, (int)doneCell * sizeof(bool));

                    paces = arr;
                    return;
                }

                long remains = 500 - wavePick;
                // The flags left in a record are (500 − offset) / 20, rounded up. An offset of 250
                // leaves 13 flags, 12 to 24.
                long take = Math.Min(count, (remains + 19) / 20);

                // The copy starts at flag wavePick / 20 in the record. An offset of 250 starts at
                // flag 12.
                Buffer.BlockCopy(read.data.IsPaceDetected, (int)(wavePick / 20) * sizeof(bool), paces, (int)(doneCell) * sizeof(bool), (int)(take) * sizeof(bool));

                count -= take;
                doneCell += take;

                startPoint += (take * 20);

                if (isFirst)
                {
                    wavePick = 0;
                    isFirst = false;
                }
            }
        }

        public long GetSize()
        {
            long latestKey = Interlocked.Read(ref _latestKey);
            long oldestKey = Interlocked.Read(ref _oldestKey);

            // An empty window, with both keys equal, still gives 1.
            return latestKey - oldestKey + 1;
        }

        /// <summary>
        /// Reads the record holding the given sample offset, using 500 samples per record. The
        /// third value is that record's SeqNo, or -1 when the record is not found.
        /// </summary>
        public (Status, DateTime, long) GetTimeStamp(long startPoint)
        {
            (Status status, DataStoreOutput output) = _session.Read(_oldestKey + startPoint / 500);

            if (status.NotFound)
            {
                return (status, new DateTime(), -1);
            }

            return (status, output.data.TimeStamp, output.data.SeqNo);
        }

        /// <summary>
        /// 가장 마지막 데이터의 타임스탬프를 반환
        /// </summary>
        /// <returns>데이터의 타임스탬프</returns>
        public DateTime GetLastTimeStamp()
        {
            // _latestKey is the next key to write, so the newest record sits one below it.
            long lastKey = Interlocked.Read(ref _latestKey) - 1;
            (Status status, DataStoreOutput output) = _session.Read(lastKey);

            // An empty store has no last record: its time is the earliest possible.
            return status.Found ? output.data.TimeStamp : DateTime.MinValue;
        }

        public void Clear()
        {
            long latestKey = Interlocked.Read(ref _latestKey);
            long oldestKey = Interlocked.Read(ref _oldestKey);

            // Both keys are captured before _oldestKey jumps up to the latest, which empties the
            // window first. The old keys are then deleted one by one, and Write skips invalid
            // records until a valid one arrives.
            Interlocked.Exchange(ref _oldestKey, _latestKey);

            for (long i = oldestKey; i < latestKey; i++)
            {
                _session.Delete(i);
            }
        }
    }
}
