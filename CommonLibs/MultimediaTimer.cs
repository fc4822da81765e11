using System;
using System.Threading;

namespace CommonLibs
{
    /// <summary>
    /// A periodic timer whose ticks never overlap: a tick that comes while the last one still runs is skipped.
    /// </summary>
    public class MultimediaTimer
    {
        private Timer _timer = null;

        private int _running = 0;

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
            _timer = new Timer(Tick, null, Interval, Interval);
        }

        public void Stop()
        {
            if (_timer != null)
            {
                using (var done = new ManualResetEvent(false))
                {
                    _timer.Dispose(done);
                    done.WaitOne();
                }
                _timer = null;
            }
        }

        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref _running, 1) == 0)
            {
                try
                {
                    Elapsed?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    Volatile.Write(ref _running, 0);
                }
            }
        }
    }
}
