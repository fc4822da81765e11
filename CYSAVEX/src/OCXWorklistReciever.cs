/*
 * Runs a single process-wide listener on TCP port 2005 on all interfaces. A background thread
 * accepts connections and starts an OCXClientSession for each one, forwarding every session's
 * Updated event through its own Updated event. Start launches the accept thread. Stop stops the
 * listener, closes every session and waits for that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace CYSAVEX
{
    /// <summary>
    /// Values sent in the result byte of an acknowledgement frame; the session sends SUCCESS and
    /// FAIL.
    /// </summary>
    public enum OCXWorklistResultEnum
    {
        SUCCESS = 0,
        DISCONNECT = 1,
        SAVECOMPLETE = 2,
        MEMORYFULL = 3,
        DUPLICATEDID = 4,
        NO_ID = 5,
        FAIL = 6,
    }

    public class OCXWorklistReciever
    {
        public delegate void OCXWorklistUpdateCallback();
        public event OCXWorklistUpdateCallback Updated;

        /// <summary>
        /// True from a successful Start until Stop, or until the accept loop fails.
        /// </summary>
        public bool IsWorking { get; private set; } = false;

        Thread _thread = null;

        TcpListener _listener = null;

        /// <summary>
        /// Every session accepted since Start, kept so that Stop can close them.
        /// </summary>
        List<OCXClientSession> _sessions = new List<OCXClientSession>();

        const int _port = 2005;

        static readonly OCXWorklistReciever _instance = new OCXWorklistReciever();

        private OCXWorklistReciever() { }

        public static OCXWorklistReciever GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Returns false when already running or when creating the listener throws. Listening
        /// itself begins on the new thread.
        /// </summary>
        public bool Start(string ip)
        {
            if (IsWorking) return false;

            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                
                IsWorking = true;

                _thread = new Thread(Listen) { Priority = ThreadPriority.Normal };

                _thread.Start();

                return true;
            }
            catch (Exception ex)
            {

            }

            return false;
        }

        /// <summary>
        /// AcceptTcpClient blocks. When Stop stops the listener, the accept call throws, and the
        /// catch stops the listener and clears IsWorking, which ends the thread.
        /// </summary>
        private void Listen()
        {
            try
            {
                _listener.Start();

                while (IsWorking)
                {
                    var client = _listener.AcceptTcpClient();

                    var session = new OCXClientSession(client);

                    session.Updated += WorklistUpdated;

                    _sessions.Add(session);

                    session.Open();
                }
            }
            catch (Exception ex)
            {
                _listener.Stop();

                IsWorking = false;
            }
        }

        /// <summary>
        /// Stopping the listener first releases the blocked accept call. Sessions are unsubscribed
        /// before closing, so no Updated event escapes during shutdown, and the thread is then
        /// joined.
        /// </summary>
        public void Stop()
        {
            if (IsWorking)
            {
                _listener.Stop();

                foreach (var session in _sessions)
                {
                    session.Updated -= WorklistUpdated;
                    session.Close();
                }

                IsWorking = false;

                _thread.Interrupt();

                _thread.Join();
            }
        }

        private void WorklistUpdated()
        {
            Updated?.Invoke();
        }
    }
}
