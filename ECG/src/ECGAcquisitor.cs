using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using CommonLibs;
using ECG.BAL;

namespace ECG
{
    /// <summary>
    /// COM 포트로부터 ECG 데이터를 데이터베이스로 보내는 역할
    /// </summary>
    internal class ECGAcquisitor
    {
        public delegate void RawDataHandler(int[] rawData, bool paceDetected);
        public delegate void StatusHandler(UInt16 lead, byte saturation, bool evnt);
        public delegate void StartEventHandler(bool evnt);

        public event RawDataHandler DispatchData;
        public event StatusHandler DispatchStatus;
        public event StartEventHandler DispatchStartEvent;

        public byte MajorVersion { get; private set; }
        public byte MinorVersion { get; private set; }

        [DllImport("ZALRINIXDecoder.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ProcessZALRINIXStream(ref tZALRINIXStreamInfo info);

        /// <summary>
        /// 타이머
        /// </summary>
        MultimediaTimer _mmTimer;

        /// <summary>
        /// COM 포트
        /// </summary>
        SerialPort _com = new SerialPort() { BaudRate = 115200, ReadTimeout = 100, WriteTimeout = 100 };

        /// <summary>
        /// 큐
        /// 통신에서 받아온 데이터를 저장하는 곳이다.
        /// </summary>
        Queue<byte> _queue = new Queue<byte>();

        /// <summary>
        /// 상태 데이터를 알리는 메세지
        /// </summary>
        static readonly byte[] _hello = { 0x81, (byte)'V', (byte)'r', (byte)'8' };

        /// <summary>
        /// 데모 데이터
        /// </summary>
        ECGDemoData _demoData = new ECGDemoData();

        /// <summary>
        /// 버퍼 사이즈
        /// </summary>
        const int _BufferSize = 40;

        /// <summary>
        /// 버퍼
        /// 8개의 리드를 5번씩 받아오므로 40개의 데이터로 구성된다.
        /// </summary>
        Int32[] _buffer = new int[_BufferSize];

        /// <summary>
        /// 버퍼의 인덱스
        /// </summary>
        int _bufferIndex;

        /// <summary>
        /// 데이터 전송
        /// </summary>
        int _dispatchingCount = 0;

        /// <summary>
        /// 유효하지 않은 데이터
        /// </summary>
        int[] _invalidData;

        /// <summary>
        /// 페이스 검출
        /// </summary>
        bool _pace = false;

        /// <summary>
        /// 리드오프 상태
        /// </summary>
        UInt16 _lead = 0;

        /// <summary>
        /// 저포화도 상태
        /// </summary>
        byte _saturation = 0;

        /// <summary>
        /// 이벤트
        /// </summary>
        bool _event = false;

        /// <summary>
        /// ZALRINIX Header
        /// </summary>
        const byte _Header = 0x81;

        /// <summary>
        /// ZALRINIX 패킷 사이즈
        /// </summary>
        const int _packetSize = 19;

        /// <summary>
        /// 패킷
        /// </summary>
        tZALRINIXStreamInfo _packet = new tZALRINIXStreamInfo();

        bool _sent = false;

        int _timeout = 0;

        #region Public methods

        /// <summary>
        /// 생성자
        /// </summary>
        public ECGAcquisitor()
        {
            // 10 ms tick with 1 ms timer resolution. The whole read/parse/dispatch cycle runs on
            // this tick.
            _mmTimer = new MultimediaTimer() { Interval = 10, Resolution = 1 }; // 10ms 단위로 이벤트 핸들러를 실행한다.
            _mmTimer.Elapsed += new EventHandler(_mmTimer_Elapsed);

            // Zero-filled block of the same size as the wave buffer, sent when no port can be
            // used.
            _invalidData = Enumerable.Repeat(0, _BufferSize).ToArray();

            _packet.stream = new byte[_packetSize];
            _packet.lead = new UInt16[8];
        }

        /// <summary>
        /// 타이머를 시작한다.
        /// </summary>
        public void StartTimer()
        {
            _mmTimer.Start();
        }

        /// <summary>
        /// 타이머를 정지한다.
        /// </summary>
        public void StopTimer()
        {
            _mmTimer.Stop();
            _com.Close();
        }
        #endregion

        #region Multimedia timer event handler

        /// <summary>
        /// 타이머가 주기마다 불려지는 핸들러
        /// </summary>
        /// <param name="sender">송신 객체</param>
        /// <param name="e">송신 정보</param>
        void _mmTimer_Elapsed(object sender, EventArgs e)
        {
            if (OpenPort()) // 포트를 연다.
            {
                WriteCOMData(); // 포트에 씀
                ReadCOMData(); // 포트를 읽음
                ProcessData();
            }
            else
            {
                SendInvalidData();
            }
        }
        #endregion

        #region COM port control

        /// <summary>
        /// 포트를 연다.
        /// </summary>
        /// <returns>true: 성공, false: 실패</returns>
        bool OpenPort()
        {
            // In demo mode the port is closed and the call reports success, so the demo source is
            // read instead.
            if (Properties.Settings.Default.displayDemo == true) // 데모일 경우 포트는 사용하지 않음
            {
                if (_com.IsOpen == true)
                {
                    _com.Close();
                }
                return true;
            }

            try
            {
                if (_com.PortName.Equals(Properties.Settings.Default.selectedPort)) // 포트가 달라지지 않았는지 체크
                {
                    if (_com.IsOpen == false)
                    {
                        // After each (re)open stale bytes are dropped and the handshake is made to
                        // be sent again.
                        _com.Open();
                        _queue.Clear();
                        _sent = false;
                        _timeout = 0;
                    }

                    return true;
                }
                else if (Properties.Settings.Default.selectedPort.Length > 0)
                {
                    // 포트가 열려있다면
                    if (_com.IsOpen == true)
                    {
                        _com.Close();
                        _com.Dispose();
                    }

                    // 옵션에 설정되어 있는 포트를 시리얼 포트에 세팅함
                    _com = new SerialPort()
                    {
                        PortName = Properties.Settings.Default.selectedPort,
                        BaudRate = 115200,
                        DataBits = 8,
                        StopBits = StopBits.One,
                        Parity = Parity.None,
                        ReadTimeout = 100,
                        WriteTimeout = 100,
                        ReadBufferSize = 10000,
                        ReceivedBytesThreshold = 100
                    };

                    _com.Open();
                    _queue.Clear();
                    _sent = false;
                    _timeout = 0;

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        void WriteCOMData()
        {
            if (Properties.Settings.Default.displayDemo == true) // 디스플레이 모드에서는 포트 관련 작업을 하지 않음.
            {
                return;
            }

            // The handshake is repeated only until the device reports a version.
            if (MajorVersion == 0)
            {
                // While there is no reply, the greeting is sent again every 300 ticks, about 3 s
                // at 10 ms.
                if (!_sent || ++_timeout > 300) 
                {
                    // The four greeting bytes are written one at a time with 1 ms gaps between
                    // them. A failed write (device gone, write timeout) is dropped like a failed
                    // read, so the timer goes on.
                    try
                    {
                        _com.Write(_hello, 0, 1); // 상태 메세지를 write 한다.
                        System.Threading.Thread.Sleep(1);
                        _com.Write(_hello, 1, 1); // 상태 메세지를 write 한다.
                        System.Threading.Thread.Sleep(1);
                        _com.Write(_hello, 2, 1); // 상태 메세지를 write 한다.
                        System.Threading.Thread.Sleep(1);
                        _com.Write(_hello, 3, 1); // 상태 메세지를 write 한다.
                    }
                    catch (Exception)
                    { }

                    _sent = true;
                    _timeout = 0;
                }
            }
        }

        void ReadCOMData()
        {
            try
            {
                if (Properties.Settings.Default.displayDemo == true)
                {
                    _demoData.Read(ref _buffer);
                }
                else
                {
                    // Drains every byte available now. Parsing is done later from the queue.
                    var bytes = new Byte[_com.BytesToRead];
                    _com.Read(bytes, 0, bytes.Length);
                    bytes.ToList().ForEach(byteData => _queue.Enqueue(byteData));
                }
            }
            catch (Exception)
            { }
        }
        #endregion

        void ProcessData()
        {
            if (Properties.Settings.Default.displayDemo == true)
            {
                // The demo source fills the whole 40-value buffer, so it is dispatched at once
                // with no lead-off.
                _bufferIndex = _BufferSize;
                _lead = 0;

                SendData();
            }
            else
            {
                // More than 19 bytes must be queued, so after the header is dequeued a full
                // 19-byte packet is present. That also gives ProcessStatusData its 4 bytes.
                while (_queue.Count > _packetSize)
                {
                    if(_queue.Dequeue() == _Header)
                    {
                        if (!ProcessStatusData())
                        {
                            DecodeAndDecryptBytes();
                            ParseStatusData();
                            ParseWaveData();

                            // At most one 40-value block is dispatched per tick. The remaining
                            // bytes wait for the next tick.
                            if (SendData())
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops the 3 status bytes that follow a header. The next header stays in the queue.
        /// </summary>
        private void removeStatusData()
        {
            _queue.Dequeue();
            _queue.Dequeue();
            _queue.Dequeue();
        }

        /// <summary>
        /// A status frame is header + 3 bytes + the next header. It is recognised by peeking, and
        /// data packets are left untouched.
        /// </summary>
        private bool ProcessStatusData()
        {
            var buffer = _queue.ToArray();
            var b1 = buffer[0];
            var b2 = buffer[1];
            var b3 = buffer[2];
            var header = buffer[3];

            if (header == _Header)
            {
                if (b1 == 's')
                {
                    if (b2 == 'a' && b3 == ',')
                    {
                        removeStatusData();
                        DispatchStartEvent?.Invoke(true);
                        return true;
                    }
                    else if (b2 == 'u' && b3 == 24)
                    {
                        removeStatusData();
                        return true;
                    }
                }
                else if (((b1 & 0x81) == 0 && (b2 & 0x81) == 0 && b3 == Checksum(b1, b2)) && (MajorVersion == 0))
                {
                    _sent = true;

                    // The version numbers are held in bits 1 to 6.
                    MajorVersion = (byte)(b1 >> 1);
                    MinorVersion = (byte)(b2 >> 1);

                    removeStatusData();
                    return true;
                }
            }

            return false;
        }

        private byte Checksum(byte b1, byte b2)
        {
            // Negates the sum of the two 6-bit fields and shifts the result into bits 1 to 7. For
            // example, 0x02 and 0x04 give fields 1 and 2, and -3 << 1 becomes 0xFA.
            return (byte)((~(byte)((((b1 & 0x7e) >> 1) + ((b2 & 0x7e) >> 1)) % 0x100) + 1) << 1);
        }

        private void DecodeAndDecryptBytes()
        {
            // The 19 bytes after the header go to the native decoder, which fills flags and leads
            // in _packet.
            for (var i = 0; i < _packetSize; ++i)
            {
                _packet.stream[i] = _queue.Dequeue();
            }

            ProcessZALRINIXStream(ref _packet);
        }

        /// <summary>
        /// 상태 데이터를 해독한다.
        /// </summary>
        void ParseStatusData()
        {
            byte flag1 = _packet.flag1;
            byte flag2 = _packet.flag2;

            // 9-bit lead-off mask: flag1 gives bits 1 to 8 and bit 7 of flag2 gives bit 0.
            _lead = (UInt16)((flag1 << 1) | (flag2 & 0x80) >> 7);

            // The pace flag is latched until SendData dispatches it, so a pace seen in any of the
            // 5 packets is kept.
            if (_pace == false) // 먼저 검출된 pace 정보를 우선함
            {
                _pace = (flag2 & 0x40) > 0;
            }

            // flag2 bit 4 becomes saturation bit 1 and bit 5 becomes bit 0. For example, flag2 =
            // 0x30 gives 3.
            _saturation = (byte)((((flag2 & 0x10) | ((flag2 & 0x20) >> 2)) >> 3));

            if ((_lead > 0) && (_saturation > 0))
            {
                // When saturation bit 0 is set together with lead-off in bits 6 to 8 (448), or
                // only bit 1 is set with lead-off in bits 0 to 5 (63), saturation is cleared and
                // lead-off is reported instead.
                if ((_saturation & 0x01) > 0)
                {
                    if ((_lead & 448) > 0) // 낮은포화도와 전극 떨어짐에서 상지에 해당하는 부분이 겹쳐져 있음
                    {
                        _saturation = 0;
                    }
                }
                else if ((_lead & 63) > 0)
                {
                    _saturation = 0;
                }
            }

            // The event flag is latched until the next status dispatch.
            if (_event == false) // 먼저 검출된 event 정보를 우선함
            {
                _event = (flag2 & 0x4) > 0;
            }
        }

        /// <summary>
        /// 8xN 크기의 파형 데이터를 해독한다.
        /// </summary>
        void ParseWaveData()
        {
            for (int i = 0; i < 8; i++)
            {
                // Lead codes are offset by 8192 so that 8192 becomes 0. Five packets of 8 leads
                // fill the 40-value buffer.
                _buffer[_bufferIndex++] = _packet.lead[i] - 8192;
            }
        }

        /// <summary>
        /// 파형 데이터 전송
        /// </summary>
        bool SendData()
        {
            bool sent = false;

            if (_bufferIndex == _BufferSize) // 버퍼가 채워지면 파형 데이터 발송
            {
                // A clone is handed out so the next packets do not overwrite what handlers got.
                DispatchData?.Invoke(_buffer.Clone() as Int32[], _pace);
                _pace = false;
                sent = true;

                _dispatchingCount++;
                // Status goes out once every 50 wave blocks.
                _dispatchingCount %= 50;

                if (_dispatchingCount == 0)
                {
                    DispatchStatus?.Invoke(_lead, _saturation, _event);
                    _event = false;
                }
            }

            // Wraps to 0 after a full block. A partial block keeps filling on the next call.
            _bufferIndex %= _BufferSize;

            return sent;
        }

        /// <summary>
        /// 파형 데이터 전송이 불가능할 때 유효하지 않은 데이터 전송
        /// </summary>
        void SendInvalidData()
        {
            if(Properties.Settings.Default.displayDemo == false)
            {
                // 공유 버퍼에 해당 데이터를 입력함
                Buffer.BlockCopy(_invalidData, 0, _buffer, 0, _BufferSize * sizeof(Int32));
                _bufferIndex = _BufferSize;
                // 0x400 is bit 10, outside the 9-bit mask ParseStatusData can produce, so
                // receivers can tell no-signal from lead-off.
                _lead = 0x400;

                SendData();
            }
        }
    }
}
