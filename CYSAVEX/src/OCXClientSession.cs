/*
 * Serves one accepted TCP connection on its own thread. About every 25 ms it reads bytes into a
 * receive queue, cuts them into fixed-size alive and worklist-order frames, and queues reply
 * frames that are written in the same loop pass. Order frames are turned into ECG worklist records
 * that are added, updated or deleted in the database, and each outcome is answered with an
 * acknowledgement frame. Call Open after construction to start the loop, and Close to dispose the
 * client and wait for the thread. Updated is raised after each handled order whose study byte has
 * bit 0 set, whatever the database result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;

namespace CYSAVEX
{
    public class OCXClientSession
    {
        public delegate void OCXWorklistUpdateCallback();
        /// <summary>
        /// Raised on the session thread, so handlers run there and not on the caller's thread.
        /// </summary>
        public event OCXWorklistUpdateCallback Updated;

        TcpClient _client = null;

        NetworkStream _stream = null;

        /// <summary>
        /// Holds bytes that have been read but not yet parsed. A partial frame stays here across
        /// reads until the rest arrives.
        /// </summary>
        Queue<byte> _recvBuffer = new Queue<byte>();

        /// <summary>
        /// Reply bytes queued by SendAlive and SendWorklistAck, then written and cleared by
        /// SendProcessing.
        /// </summary>
        Queue<byte> _sendBuffer = new Queue<byte>();

        Thread _thread = null;

        /// <summary>
        /// Loop flag, set by Open and cleared by Close.
        /// </summary>
        bool _working = false;

        /// <summary>
        /// The argument is expected to be a TcpClient. The thread is created here but only started
        /// by Open.
        /// </summary>
        public OCXClientSession(object client)
        {
            _client = client as TcpClient;

            _stream = _client.GetStream();

            _thread = new Thread(Run);
        }

        public void Open()
        {
            _working = true;

            _thread.Start();
        }

        /// <summary>
        /// Each pass receives first, so replies to frames parsed in that pass go out immediately.
        /// The loop ends when the flag is cleared, when the client disconnects, or on any
        /// exception, such as the end-of-stream exception from RecvProcessing or the failure Close
        /// causes by disposing the client.
        /// </summary>
        private void Run()
        {
            while (_working)
            {
                if (_client.Connected == false || _stream == null) break;

                try
                {
                    RecvProcessing();
                    SendProcessing();
                    Thread.Sleep(25);
                }
                catch (Exception ex)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Read blocks until data arrives. A return of 0 means the peer closed the stream, and the
        /// thrown exception ends Run.
        /// </summary>
        private void RecvProcessing()
        {
            int BUFFER_SIZE = 512;
            var array = new byte[BUFFER_SIZE];

            var recv_size = _stream.Read(array, 0, BUFFER_SIZE);

            if (recv_size == 0) throw new SocketException((int)SocketError.ConnectionReset);

            for (int i = 0; i < recv_size; i++)
            {
                _recvBuffer.Enqueue(array[i]);
            }

            // Frames are matched by their first byte, and any byte that starts no known frame is
            // dropped one at a time to resynchronise. If a header is present but too few bytes
            // follow, the method returns and keeps them. For example, with 60 of 100 worklist
            // bytes it waits, and after a further read of 40 it parses the frame.
            while (_recvBuffer.Count > 0)
            {
                switch (_recvBuffer.Peek())
                {
                    case PKALIVEConst.HD:
                        if (_recvBuffer.Count < PKALIVEConst.SIZE) return;
                        RecvAlive(); break;
                    case PKWORKLISTOCXConst.HD:
                        if (_recvBuffer.Count < PKWORKLISTOCXConst.SIZE) return;
                        RecvWorklist(); break;
                    default: _recvBuffer.Dequeue(); break;
                }
                if (_working == false) break;
            }
        }

        /// <summary>
        /// Consumes the 4-byte frame without checking its type, value or tail, then queues a reply
        /// carrying value 0x01.
        /// </summary>
        private void RecvAlive()
        {
            if (_recvBuffer.Count >= PKALIVEConst.SIZE)
            {
                for (int i = 0; i < PKALIVEConst.SIZE; i++)
                {
                    _recvBuffer.Dequeue();
                }
                SendAlive();
            }
        }

        private void SendAlive()
        {
            var packet = new OCXAlivePacket(0x01);
            var array = packet.Serialize();
            foreach (var data in array)
            {
                _sendBuffer.Enqueue(data);
            }
        }

        /// <summary>
        /// The second byte is the frame type. Only ORDER frames are decoded; any other type has its
        /// remaining 98 bytes discarded, so all 100 bytes of the frame are consumed either way.
        /// </summary>
        private void RecvWorklist()
        {
            if (_recvBuffer.Count >= PKWORKLISTOCXConst.SIZE)
            {
                var data1 = _recvBuffer.Dequeue();
                var data2 = _recvBuffer.Dequeue();

                if (data2 == OCXWorklistType.ORDER)
                {
                    var array = new byte[PKWORKLISTOCXConst.SIZE];
                    array[0] = data1;
                    array[1] = data2;

                    for (int i = 2; i < PKWORKLISTOCXConst.SIZE; i++)
                    {
                        array[i] = _recvBuffer.Dequeue();
                    }

                    // The header, type and tail bytes are not checked, so fields are taken by
                    // position according to the PKWORKLISTOCX layout.
                    OCXWorklistPacket packet = OCXData<OCXWorklistPacket>.Deserialize(array);
                    MakeWorklist(packet);
                }
                else
                {
                    for (int i = 0; i < (PKWORKLISTOCXConst.SIZE - 2); i++)
                    {
                        _recvBuffer.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// An orderType outside 1..3 is dropped with no reply. Otherwise bit 0 of study decides:
        /// study 0x03 is handled as an order, while study 0x02 is answered with FAIL, echoing its
        /// study and type bytes.
        /// </summary>
        private void MakeWorklist(OCXWorklistPacket packet)
        {
            if (packet.Data.orderType < 1 || packet.Data.orderType > 3) return;

            if ((packet.Data.study & 1) == 1)
            {
                switch (packet.Data.orderType)
                {
                    case 1: AddWorklist(packet); break;
                    case 2: EditWorklist(packet); break;
                    case 3: DeleteWorklist(packet); break;
                }
                Updated?.Invoke();
            }
            else
            {
                var study = packet.Data.study;
                var type = packet.Data.orderType;
                var reason = (byte)OCXWorklistResultEnum.FAIL;

                SendWorklistAck(packet.Data.id, study, type, reason);
            }
        }

        /// <summary>
        /// Builds a record scheduled for the current time, with age taken in years and a birth date
        /// derived from that age. When unit is 1, height and weight are multiplied by the
        /// single-unit factors from cm2inch(1) and kg2pound(1); any other unit keeps the received
        /// numbers.
        /// </summary>
        private Database.Worklist MakeNewWorklist(OCXWorklistPacket packet)
        {
            var type = CommonLibs.StudyEnum.ECG;
            var scheduleTime = CommonLibs.Utils.Truncate(DateTime.Now);
            var patientId = packet.Data.id;
            var firstName = packet.Data.name;
            string lastName = null;
            var birthday = CommonLibs.Utils.GetBirthDateFrom((int)packet.Data.age);
            var age = (int)packet.Data.age;
            var ageUnit = CommonLibs.AgeEnum.Year;
            var height = packet.Data.height * (packet.Data.unit == 1 ? CommonLibs.Utils.cm2inch(1) : 1);
            var weight = packet.Data.weight * (packet.Data.unit == 1 ? CommonLibs.Utils.kg2pound(1) : 1);

            var worklist = new Database.Worklist()
            {
                Type = type,
                ScheduleTime = scheduleTime,
                PatientId = patientId,
                FirstName = firstName,
                LastName = lastName,
                Birthday = birthday,
                Age = age,
                AgeUnit = ageUnit,
                Height = height,
                Weight = weight,
            };

            // Gender codes 0 and 1 map to male and female; any other value becomes NA. Race codes
            // 0–2 are mapped the same way.
            switch ((int)packet.Data.gender)
            {
                case 0: worklist.Gender = CommonLibs.GenderEnum.Male; break;
                case 1: worklist.Gender = CommonLibs.GenderEnum.Female; break;
                default: worklist.Gender = CommonLibs.GenderEnum.NA; break;
            }

            switch ((int)packet.Data.race)
            {
                case 0: worklist.Race = CommonLibs.RaceEnum.Asian; break;
                case 1: worklist.Race = CommonLibs.RaceEnum.White; break;
                case 2: worklist.Race = CommonLibs.RaceEnum.Black; break;
                default: worklist.Race = CommonLibs.RaceEnum.NA; break;
            }

            return worklist;
        }

        /// <summary>
        /// The reply reports SUCCESS once CreateRecord returns, and its study and type bytes are
        /// fixed at 1 and 1.
        /// </summary>
        private void AddWorklist(OCXWorklistPacket packet)
        {
            var worklist = MakeNewWorklist(packet);

            Database.SecureSQLite3Interface.GetInstance().CreateRecord(worklist);

            byte study = 1;
            byte type = 1;
            var reason = (byte)OCXWorklistResultEnum.SUCCESS;

            SendWorklistAck(packet.Data.id, study, type, reason);
        }

        private void EditWorklist(OCXWorklistPacket packet)
        {
            var reason = OCXWorklistResultEnum.FAIL;

            // The database is updated only when orderForce is nonzero, and the reply reports
            // SUCCESS only when UpdateRecord returns true.
            if (packet.Data.orderForce > 0 && Database.SecureSQLite3Interface.GetInstance().UpdateRecord(MakeNewWorklist(packet)))
            {
                reason = OCXWorklistResultEnum.SUCCESS;
            }

            byte study = 1;
            byte type = 2;

            SendWorklistAck(packet.Data.id, study, type, (byte)reason);
        }

        private void DeleteWorklist(OCXWorklistPacket packet)
        {
            var reason = OCXWorklistResultEnum.FAIL;

            // Without orderForce, nothing is deleted and FAIL is sent. The key record carries only
            // the patient id, the ECG type and the current time.
            if (packet.Data.orderForce > 0)
            {
                var worklists = new List<Database.Worklist>()
                {
                    new Database.Worklist()
                    {
                        PatientId = packet.Data.id,
                        Type = CommonLibs.StudyEnum.ECG,
                        ScheduleTime = DateTime.Now,
                    }
                };
                if (Database.SecureSQLite3Interface.GetInstance().DeleteRecords(worklists)) reason = OCXWorklistResultEnum.SUCCESS;
            }

            byte study = 1;
            byte type = 3;

            SendWorklistAck(packet.Data.id, study, type, (byte)reason);
        }

        /// <summary>
        /// Queues the serialized 40-byte acknowledgement; it is sent on the next SendProcessing
        /// call.
        /// </summary>
        private void SendWorklistAck(string id, byte study, byte type, byte result)
        {
            var packet = new OCXWorklistAckPacket(id, study, type, result);

            var array = packet.Serialize();

            foreach (var data in array)
            {
                _sendBuffer.Enqueue(data);
            }
        }

        /// <summary>
        /// Writes the whole queue in one call and then clears it. If Write throws, the bytes stay
        /// queued and Run ends.
        /// </summary>
        private void SendProcessing()
        {
            if (_client.Connected == false) return;

            if (_sendBuffer.Count > 0)
            {
                var array = _sendBuffer.ToArray();
                var length = array.Length;
                _stream.Write(array, 0, length);
                _sendBuffer.Clear();
            }
        }

        /// <summary>
        /// Does nothing unless the session is working, so a second call, or a call before Open, has
        /// no effect. Disposing the client first makes the blocking Read fail. Interrupt wakes the
        /// thread from Sleep, and Join waits until the loop has exited.
        /// </summary>
        public void Close()
        {
            if (_working)
            {
                _client.Dispose();
                _working = false;
                _thread.Interrupt();
                _thread.Join();
            }
        }
    }
}
