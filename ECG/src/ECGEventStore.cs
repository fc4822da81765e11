/*
 * Keeps arrhythmia and user events in an in-process FASTER key-value store whose files are deleted
 * on open and close, so events last only for the running session. Write filters and de-duplicates
 * an event and stores it under the next sequential key. It then starts a background pass that
 * drops entries more than 30 minutes older than that event. Queries scan keys from _oldestKey up
 * to _latestKey and return matching entries with their key, which UpdateEvent and DeleteEvent
 * accept. One session is shared by all callers, and every use of it is serialized on _lockEraser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FASTER.core;

using CommonLibs;

namespace ECG
{
    /// <summary>
    /// One stored event. Key is not serialized; the query methods set it to the store key the entry
    /// was read from.
    /// </summary>
    public class ECGEventData
    {
        public DateTime TimeStamp { get; set; }
        public int ArrythmiaEvent { get; set; }
        public string UserEvent { get; set; }
        public long SeqNo { get; set; }
        public long Key { get; set; }
    }

    /// <summary>
    /// Display form of an event: Time is the HH:mm:ss text of Stamp, and Key is the store key for
    /// editing or deleting.
    /// </summary>
    public class ECGEventLabel
    {
        public string Time { get; set; }
        public string Event { get; set; }
        public DateTime Stamp;
        public long Key;
    }

    public class ECGEventDataSerializer : BinaryObjectSerializer<ECGEventData>
    {
        /// <summary>
        /// Reads fields in exactly the order Serialize writes them, so changing one side without
        /// the other corrupts the object log. Key is left at 0.
        /// </summary>
        public override void Deserialize(out ECGEventData obj)
        {
            obj = new ECGEventData()
            {
                TimeStamp = DateTime.FromBinary(reader.ReadInt64()),
                ArrythmiaEvent = reader.ReadInt32(),
                UserEvent = reader.ReadString(),
                SeqNo = reader.ReadInt64(),
            };
        }

        public override void Serialize(ref ECGEventData obj)
        {
            writer.Write(obj.TimeStamp.ToBinary());
            writer.Write(obj.ArrythmiaEvent);
            writer.Write(obj.UserEvent);
            writer.Write(obj.SeqNo);
        }
    }

    public class EventStoreInput
    {
        public ECGEventData data;
    }

    public class EventStoreOutput
    {
        public ECGEventData data;
    }

    /// <summary>
    /// Read callbacks hand the stored object to the output by reference. The concurrent path reuses
    /// the single-reader path, so both return the same shape.
    /// </summary>
    public sealed class EventStoreFunctions : FunctionsBase<long, ECGEventData, EventStoreInput, EventStoreOutput, Empty>
    {
        public override bool ConcurrentReader(ref long key, ref EventStoreInput a, ref ECGEventData value, ref EventStoreOutput dst, ref ReadInfo readInfo)
        {
            return SingleReader(ref key, ref a, ref value, ref dst, ref readInfo);
        }

        public override bool SingleReader(ref long key, ref EventStoreInput a, ref ECGEventData value, ref EventStoreOutput dst, ref ReadInfo readInfo)
        {
            dst = new EventStoreOutput
            {
                data = value,
            };
            return true;
        }
    }

    public class ECGEventStore
    {
        /// <summary>
        /// The single instance is created when the class is first initialized, and its constructor
        /// opens the store.
        /// </summary>
        private static ECGEventStore _instance = new ECGEventStore();

        private readonly string _storePath;

        /// <summary>
        /// Store, session and devices are static, shared by the single instance and by the static
        /// pruning task.
        /// </summary>
        private static FasterKV<long, ECGEventData> _store;
        private static ClientSession<long, ECGEventData, EventStoreInput, EventStoreOutput, Empty, EventStoreFunctions> _session;
        private static IDevice _log, _objLog;

        /// <summary>
        /// Keys are handed out from 0 upward: _latestKey is the next unused key and _oldestKey is
        /// the lowest key queries start from. Both go back to 0 on each Open.
        /// </summary>
        private static long _latestKey = 0;
        private static long _oldestKey = 0;
        /// <summary>
        /// A FASTER client session is used by one thread at a time, so every read, write, delete
        /// and dispose on _session takes this lock.
        /// </summary>
        private static object _lockEraser = new object();

        /// <summary>
        /// Each field holds the time an event type was last accepted, for the 10-second
        /// de-duplication. Both enum mappings share these fields; for example, PB in either mode
        /// uses _lastPause.
        /// </summary>
        DateTime _lastIrregular = DateTime.MinValue;
        DateTime _lastTrigmeny = DateTime.MinValue;
        DateTime _lastBigeminy = DateTime.MinValue;
        DateTime _lastShortRun = DateTime.MinValue;
        DateTime _lastVBrady = DateTime.MinValue;
        DateTime _lastACCVENT = DateTime.MinValue;
        DateTime _lastVTACH = DateTime.MinValue;
        DateTime _lastVFib = DateTime.MinValue;
        DateTime _lastAsystole = DateTime.MinValue;
        DateTime _lastPacemaker = DateTime.MinValue;
        DateTime _lastPVC = DateTime.MinValue;
        DateTime _lastPause = DateTime.MinValue;

        DateTime _lastBrady = DateTime.MinValue;
        DateTime _lastTachy = DateTime.MinValue;
        DateTime _lastRonT = DateTime.MinValue;
        DateTime _lastCouplet = DateTime.MinValue;


        /// <summary>
        /// Selects which enum an event number is read as, for labels and for de-duplication. Close
        /// resets it to false, so SetVetMode must follow any Reset.
        /// </summary>
        static bool _isVet = false;

        public static ECGEventStore GetInstance() => _instance;

        public delegate void StoreDataChangedHandler();
        public event StoreDataChangedHandler DataChanged;



        private ECGEventStore()
        {
            // The store folder lives under the user's roaming application data.
            _storePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\BIONET\ZALRINIX\EVENT\";

            Open();
        }

        private void Open()
        {
            // Any leftover folder is removed before opening, and both devices delete their files
            // on close, so nothing persists between runs.
            try { new DirectoryInfo(_storePath).Delete(true); } catch { }

            _log = Devices.CreateLogDevice(_storePath + "event.log", preallocateFile: false, deleteOnClose: true);
            _objLog = Devices.CreateLogDevice(_storePath + "event.obj.log", preallocateFile: false, deleteOnClose: true);

            LogSettings logSettings = new LogSettings
            {
                LogDevice = _log,
                ObjectLogDevice = _objLog,
            };

            // Keys and values go through the custom serializers. ECGEventData is a class, so
            // values are kept through the object log device.
            _store = new FasterKV<long, ECGEventData>(
                size: 1L << 11, // 2K buckets of index
                logSettings: logSettings,
                serializerSettings: new SerializerSettings<long, ECGEventData>
                {
                    keySerializer = () => new ECGStoreKeySerializer(),
                    valueSerializer = () => new ECGEventDataSerializer()
                }
                );


            _session = _store.For(new EventStoreFunctions()).NewSession<EventStoreFunctions>();

            // Keys restart at 0 along with the empty store.
            _latestKey = 0;

            _oldestKey = 0;
        }

        public void Dispose() => Close();

        private void Close()
        {
            // Disposed under the lock, so it waits for any read, write or pruning pass that holds
            // the session.
            lock (_lockEraser)
            {
                _session.Dispose();
            }

            _store.Dispose();

            _log.Dispose();
            _objLog.Dispose();

            try { new DirectoryInfo(_storePath).Delete(true); } catch { }

            _isVet = false;
        }

        public void Reset()
        {
            // Close followed by Open gives an empty store with keys from 0. The same instance
            // keeps its DataChanged subscribers and its de-duplication times.
            Close();

            Open();
        }

        public void SetVetMode(bool isVet)
        {
            _isVet = isVet;
        }

        public void Write(int eventEnum, ECGWaveData wave)
        {
            // Event numbers of 1 or below are dropped before any other check.
            if (eventEnum <= 1) return;

            // A repeat of the same type within 10 seconds of its last accepted event is dropped
            // before a label is built.
            if (IsDuplicatedEvent(eventEnum)) return;

            string eventString = string.Empty;

            // The label stored in UserEvent comes from the enum chosen by vet mode, and
            // UpdateEvent can overwrite it later.
            if (_isVet)
            {
                eventString = Utils.DiagnosisLabelFrom((ArrhythmiaEnumVet)eventEnum);
            }
            else
            {
                eventString = Utils.DiagnosisLabelFrom((ArrhythmiaEnum)eventEnum);
            }
            
            // SeqNo and TimeStamp come from the wave rather than the clock, so range queries match
            // sample time.
            ECGEventData input = new ECGEventData()
            {
                SeqNo = wave.SeqNo,
                TimeStamp = wave.TimeStamp,
                ArrythmiaEvent = eventEnum,
                UserEvent = eventString
            };

            // The key is advanced only after a successful upsert, so a failed write leaves no gap
            // in the keys. The session is used by one thread at a time, under the pruning lock.
            lock (_lockEraser)
            {
                var stat = _session.Upsert(Interlocked.Read(ref _latestKey), input);

                if (stat.IsCompletedSuccessfully)
                {
                    // The first event goes to key 0, after which _latestKey is 1.
                    Interlocked.Increment(ref _latestKey);

                    // Pruning runs on a pool task measured from this event's timestamp. It takes
                    // the same lock, so it starts only after Write releases it. DataChanged
                    // handlers run while the lock is still held.
                    Task.Factory.StartNew(DeleteOldData, input.TimeStamp);

                    DataChanged?.Invoke();
                }
            }
        }

        public void UpdateEvent(long key, string eventData)
        {
            lock (_lockEraser)
            {
                // A missing key is ignored. A found entry is written back under the same key with
                // only its label changed.
                var (stat, output) = _session.Read(key);

                if (stat.Found)
                {
                    output.data.UserEvent = eventData;

                    _session.Upsert(key, output.data);
                }
            }
        }

        public void DeleteEvent(long key)
        {
            lock (_lockEraser)
            {
                // Deleting leaves a gap in the keys, and the queries skip keys that are not found.
                var (stat, _) = _session.Read(key);

                if (stat.Found)
                {
                    _session.Delete(key);
                }
            }
        }

        private static void DeleteOldData(object dateTime)
        {
            lock (_lockEraser)
            {
                DateTime crtTime = (DateTime)dateTime;

                // Each pass scans every key from the newest down to 0.
                long latestKey = Interlocked.Read(ref _latestKey);

                TimeSpan upperSpan = new TimeSpan(0, 30, 0); // 30분을 넘지 않게

                for (long i = latestKey - 1; i > -1; i--)
                {
                    var (stat, output) = _session.Read(i);

                    if (stat.Found)
                    {
                        // Entries stamped more than 30 minutes before the triggering event are
                        // deleted. For example, an event at 12:40:00 removes entries stamped
                        // before 12:10:00.
                        if (output.data.TimeStamp < crtTime - upperSpan)
                        {
                            stat = _session.Delete(i);

                            // A failed delete ends the pass and leaves _oldestKey unchanged.
                            if (stat.IsCompletedSuccessfully) continue;
                            else return;
                        }
                        else
                        {
                            // Because the scan runs downward, the last value set is the lowest key
                            // that was kept, and queries start from it.
                            _oldestKey = i;
                        }
                    }
                    else if (stat.IsFaulted)
                    {
                        return;
                    }
                }
            }
        }

        public void GetEvents(DateTime startTime, int length, out List<ECGEventData> list)
        {
            // length is divided by 500 in integer steps to get whole seconds. For example, 5000
            // gives 10 s, while anything under 500 gives 0 and matches only the exact start time.
            // Both ends of the range are inclusive.
            TimeSpan len = new TimeSpan(0, 0, length / 500);

            DateTime finTime = startTime + len;

            list = new List<ECGEventData> { };

            lock (_lockEraser)
            {
                // A faulted read ends the scan early and returns what was found so far. Keys that
                // are simply not found are skipped.
                for (long i = _oldestKey; i < _latestKey; i++)
                {
                    var (stat, output) = _session.Read(i);

                    if (stat.Found)
                    {
                        if (startTime <= output.data.TimeStamp && output.data.TimeStamp <= finTime)
                        {
                            // The store key is copied into the result so callers can pass it to
                            // UpdateEvent or DeleteEvent.
                            output.data.Key = i;
                            list.Add(output.data);
                        }
                    }
                    else if (stat.IsFaulted)
                    {
                        return;
                    }
                }
            }
        }

        public void GetEvents(long startSeqNo, int length, out List<ECGEventData> list)
        {
            // The same division gives a count of sequence numbers, with the end excluded. For
            // example, start 10 and length 1500 match SeqNo 10, 11 and 12.
            long seqLen = length / 500;

            long endSeqNo = startSeqNo + seqLen;

            list = new List<ECGEventData> { };

            lock (_lockEraser)
            {
                for (long i = _oldestKey; i < _latestKey; i++)
                {
                    var (stat, output) = _session.Read(i);

                    if (stat.Found)
                    {
                        if (startSeqNo <= output.data.SeqNo && output.data.SeqNo < endSeqNo)
                        {
                            output.data.Key = i;
                            list.Add(output.data);
                        }
                    }
                    else if (stat.IsFaulted)
                    {
                        return;
                    }
                }
            }
        }

        public void GetEvents(DateTime startTime, int secs, Func<int, bool> predicate, out List<ECGEventData> list)
        {
            // secs is used directly as seconds. Both ends are inclusive, and predicate filters on
            // the event number.
            TimeSpan len = new TimeSpan(0, 0, secs);

            DateTime finTime = startTime + len;

            list = new List<ECGEventData> { };

            lock (_lockEraser)
            {
                for (long i = _oldestKey; i < _latestKey; i++)
                {
                    var (stat, output) = _session.Read(i);

                    if (stat.Found)
                    {
                        if (startTime <= output.data.TimeStamp && output.data.TimeStamp <= finTime)
                        {
                            if (predicate(output.data.ArrythmiaEvent))
                            {
                                list.Add(output.data);
                            }
                        }
                    }
                    else if (stat.IsFaulted)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// This is the only query that ignores a faulted status (IsFaulted) and goes on to the next key.
        /// </summary>
        public void GetEvents(Func<int, bool> predicate, DateTime from, DateTime to, out List<ECGEventLabel> list)
        {
            list = new List<ECGEventLabel> { };

            lock (_lockEraser)
            {
                for (long i = _oldestKey; i < _latestKey; i++)
                {
                    var (stat, output) = _session.Read(i);

                    if (stat.Found)
                    {
                        // Filters by event number and by an inclusive time range, and returns
                        // display labels rather than event records.
                        if (predicate(output.data.ArrythmiaEvent) && from <= output.data.TimeStamp && output.data.TimeStamp <= to)
                        {
                            var el = new ECGEventLabel
                            {
                                Time = output.data.TimeStamp.ToString("HH:mm:ss"),
                                Event = output.data.UserEvent,
                                Stamp = output.data.TimeStamp,
                                Key = i,
                            };

                            list.Add(el);
                        }
                    }
                }
            }
        }

        public void Clear()
        {
            // Both keys are snapshotted first. _oldestKey is then moved to the next unused key, so
            // queries see an empty range right away, before the deletes run.
            long latestKey = Interlocked.Read(ref _latestKey);

            long oldestKey = Interlocked.Read(ref _oldestKey);

            Interlocked.Exchange(ref _oldestKey, _latestKey);

            lock (_lockEraser)
            {
                for (long i = oldestKey; i < latestKey; i++)
                {
                    // Delete results are not checked, since the range is already outside every
                    // query's scan.
                    var stat = _session.Delete(i);
                }
            }
        }

        private bool IsDuplicatedEvent(int eventEnum)
        {
            // Only the types listed are de-duplicated. Any other event number returns false and
            // always passes this check.
            if (_isVet)
            {
                switch ((ArrhythmiaEnumVet)eventEnum)
                {
                    case ArrhythmiaEnumVet.IRG: return IsEventDuplicated(ref _lastIrregular);
                    case ArrhythmiaEnumVet.BRA: return IsEventDuplicated(ref _lastBrady);
                    case ArrhythmiaEnumVet.TAC: return IsEventDuplicated(ref _lastTachy);
                    case ArrhythmiaEnumVet.PVC: return IsEventDuplicated(ref _lastPVC);
                    case ArrhythmiaEnumVet.RON: return IsEventDuplicated(ref _lastRonT);
                    case ArrhythmiaEnumVet.TRI: return IsEventDuplicated(ref _lastTrigmeny);
                    case ArrhythmiaEnumVet.PB: return IsEventDuplicated(ref _lastPause);
                    case ArrhythmiaEnumVet.BIG: return IsEventDuplicated(ref _lastBigeminy);
                    case ArrhythmiaEnumVet.CPL: return IsEventDuplicated(ref _lastCouplet);
                    case ArrhythmiaEnumVet.SR: return IsEventDuplicated(ref _lastShortRun);
                    case ArrhythmiaEnumVet.ACVP: return IsEventDuplicated(ref _lastACCVENT);
                    case ArrhythmiaEnumVet.SVB: return IsEventDuplicated(ref _lastVBrady);
                    case ArrhythmiaEnumVet.VF: return IsEventDuplicated(ref _lastVFib);
                    case ArrhythmiaEnumVet.VT: return IsEventDuplicated(ref _lastVTACH);
                    case ArrhythmiaEnumVet.ASY: return IsEventDuplicated(ref _lastAsystole);
                    default: return false;
                }
            }
            else
            {
                switch ((ArrhythmiaEnum)eventEnum)
                {
                    case ArrhythmiaEnum.PB: return IsEventDuplicated(ref _lastPause);
                    case ArrhythmiaEnum.IRR: return IsEventDuplicated(ref _lastIrregular);
                    case ArrhythmiaEnum.RST: return IsEventDuplicated(ref _lastRonT);
                    case ArrhythmiaEnum.BG: return IsEventDuplicated(ref _lastBigeminy);
                    case ArrhythmiaEnum.TRI: return IsEventDuplicated(ref _lastTrigmeny);
                    case ArrhythmiaEnum.CPL: return IsEventDuplicated(ref _lastCouplet);
                    case ArrhythmiaEnum.SHR: return IsEventDuplicated(ref _lastShortRun);
                    case ArrhythmiaEnum.VTC: return IsEventDuplicated(ref _lastVTACH);
                    case ArrhythmiaEnum.ACV: return IsEventDuplicated(ref _lastACCVENT);
                    case ArrhythmiaEnum.PVC: return IsEventDuplicated(ref _lastPVC);
                    case ArrhythmiaEnum.ASY: return IsEventDuplicated(ref _lastAsystole);
                    case ArrhythmiaEnum.SVB: return IsEventDuplicated(ref _lastVBrady);
                    case ArrhythmiaEnum.PM: return IsEventDuplicated(ref _lastPacemaker);
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Returns true when the last accepted time is within the past 10 seconds. Otherwise the
        /// time is set to now and the event is accepted. A rejected repeat does not move the time,
        /// so the window counts from the first accepted event. For example, after an event accepted
        /// at 0 s, repeats at 4 s and 9 s are dropped, while one at 10 s or later is kept.
        /// </summary>
        private bool IsEventDuplicated(ref DateTime dt)
        {
            DateTime shiftedDt = DateTime.Now.AddSeconds(-10);

            if (dt > shiftedDt) return true;

            dt = shiftedDt.AddSeconds(10);

            return false;
        }
    }
}
