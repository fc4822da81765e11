/*
 * Polls the serial port names every 700 ms on a background task and keeps COMList as the set of
 * ports that passed a probe. Each poll compares the current names with COMList, drops ports that
 * have vanished, probes new ones with IsValidPort, and raises PortsChanged(false) if any port was
 * added or removed. Start and Stop switch the loop on and off. A generation counter ends a loop
 * left over from an earlier Start, even if Start is called again before that loop has seen Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Markup;

namespace ECG
{
    public class ZALRINIXModuleDetector
    {
        public delegate void PortsChangedHandler(bool isAnnounce);
        public event PortsChangedHandler PortsChanged;
        /// <summary>
        /// Replaced with an empty list on each Start, so the first poll after Start probes every
        /// present port again.
        /// </summary>
        public List<string> COMList { get; private set; }
        public List<string> AddedPorts { get; private set; }
        public List<string> RemovedPorts { get; private set; }
        private const int _packetSize = 20;
        private bool _working = false;
        /// <summary>
        /// Counts the starts, so a polling loop left over from before a Stop and Start ends.
        /// </summary>
        private volatile int _generation = 0;
        private readonly object _detectLock = new object();

        public void Start()
        {
            if (!_working)
            {
                _working = true;
                int generation = ++_generation;
                COMList = new List<string>();
                Task.Run(() => DetectCOMS(generation));
            }
        }

        public void Stop()
        {
            _working = false;
        }

        /// <summary>
        /// Runs until Stop or a newer Start. The lock keeps two loops from changing COMList at
        /// once, and the generation is checked again inside it because a newer Start may have
        /// happened while waiting. PortsChanged is raised on this pool thread while the lock is
        /// held.
        /// </summary>
        private async void DetectCOMS(int generation)
        {
            while (_working && generation == _generation)
            {
                lock (_detectLock)
                {
                    if (generation != _generation) break;
                    bool changed = DetectChanges(SerialPort.GetPortNames().ToList());
                    if (changed)
                    {
                        PortsChanged?.Invoke(false);
                    }
                }
                await Task.Delay(700);
            }
        }

        /// <summary>
        /// Example: COMList [COM1, COM3] and newList [COM3, COM4] give RemovedPorts [COM1] and the
        /// candidate COM4. COM1 is dropped, and COM4 joins only if IsValidPort accepts it. A
        /// rejected port stays out of COMList, so it is probed again on the next poll.
        /// </summary>
        private bool DetectChanges(List<string> newList)
        {
            RemovedPorts = COMList.ConvertAll(item => item);
            foreach (string item in newList)
            {
                RemovedPorts.Remove(item);
            }

            List<string> AddedTalbe = newList.ConvertAll(item => item);
            foreach (string item in COMList)
            {
                AddedTalbe.Remove(item);
            }

            foreach (string port in RemovedPorts)
            {
                COMList.Remove(port);
            }

            AddedPorts = new List<string>();
            foreach (string port in AddedTalbe)
            {
                if (IsValidPort(port))
                {
                    COMList.Add(port);
                    AddedPorts.Add(port);
                }
            }
            return (RemovedPorts.Count > 0 || AddedPorts.Count > 0);
        }

        /// <summary>
        /// Opens the port at 115200 baud, 8N1, and collects bytes until 80 have arrived (four
        /// 20-byte packets). A failed open, a read error, or more than one second of collecting
        /// returns false. Stop also ends the collection early, and with too few bytes the port is
        /// rejected.
        /// </summary>
        internal bool IsValidPort(string port)
        {
            if (string.IsNullOrEmpty(port)) return false;
            using (SerialPort serialPort = new SerialPort
            {
                PortName = port,
                BaudRate = 115200,
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                ReadTimeout = 300,
                ReadBufferSize = _packetSize * 4
            })
            {
                Queue<byte> queue = new Queue<byte>();
                try
                {
                    int bytesRead = 0;
                    Stopwatch stopwatch = new Stopwatch();
                    if (!serialPort.IsOpen)
                    {
                        serialPort.Open();
                    }
                    stopwatch.Start();
                    while (bytesRead < _packetSize * 4 && _working)
                    {
                        // BytesToRead may be zero, so this loop can spin until enough bytes arrive
                        // or the one-second limit is reached.
                        byte[] buffer = new byte[serialPort.BytesToRead];
                        serialPort.Read(buffer, 0, buffer.Length);
                        buffer.ToList().ForEach(b => queue.Enqueue(b));
                        bytesRead += buffer.Length;
                        if (stopwatch.ElapsedMilliseconds > 1000) throw new TimeoutException();
                    }
                    serialPort.Close();
                    serialPort.Dispose();
                }
                catch (Exception) { // 포트 사용가능 X
                    serialPort.Dispose();
                    return false;
                }
                byte[] buffers = queue.ToArray();
                // Scans the first 80 bytes for the 0x81 marker. After the first marker, each
                // further one must lie exactly 20 bytes after the previous or the port is
                // rejected, and at least three markers are needed. For example, markers at 3, 23,
                // 43 and 63 pass with four packets, while markers at 3 and 30 fail.
                if (buffers.Length > _packetSize * 4)
                {
                    int packetCount = 0;
                    int comparePacket = 0;
                    int lastBytePos = 0;
                    for (; comparePacket < _packetSize * 4; comparePacket++)
                    {
                        if(buffers[comparePacket] == 0x81) // ZALRINIX Packet 1 Byte
                        {
                            if (lastBytePos != 0)
                            {
                                if ((comparePacket - lastBytePos) != _packetSize)
                                {
                                    return false;
                                }
                            }
                            lastBytePos = comparePacket;
                            packetCount++;
                        }
                    }
                    return (packetCount > 2);
                }
            }
            return false;
        }
    }
}
