using System;
using System.Diagnostics;
using System.Threading;

namespace CommonLibs
{
    /// <summary>
    /// A periodic timer on its own thread: ticks never overlap, and a late tick is made up at once, so the
    /// average rate stays one tick per Interval.
    /// </summary>
    public class MultimediaTimer
    {
        private Thread _thread = null;

        private volatile bool _running = false;

        /// <summary>
        /// Period in milliseconds.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Timer resolution in milliseconds.
        /// </summary>
        public int Resolution { get; set; }

        public event EventHandler Elapsed;

        public void Start()
        {
            Stop();
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.Highest };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }
            _thread = null;
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            long ticks = 0;
            while (_running)
            {
                long wait = ++ticks * Interval - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
                if (_running)
                {
                    Elapsed?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
