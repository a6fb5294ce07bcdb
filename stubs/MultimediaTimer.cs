// Stand-in for Multimedia.Timer (the multimedia timer wrapper): a periodic timer that
// raises Tick every Period ms on a pool thread while running; not the real library.
using System;

namespace Multimedia
{
    public class Timer
    {
        private readonly object sync = new object();
        private readonly object tickSync = new object();
        private System.Threading.Timer timer;
        private int period = 1;

        public event EventHandler Tick;

        public int Period
        {
            get { return period; }
            set
            {
                lock (sync)
                {
                    period = Math.Max(1, value);
                    if (timer != null)
                    {
                        timer.Change(period, period);
                    }
                }
            }
        }

        public bool IsRunning
        {
            get { lock (sync) { return timer != null; } }
        }

        public void Start()
        {
            lock (sync)
            {
                if (timer == null)
                {
                    timer = new System.Threading.Timer(OnTimer, null, period, period);
                }
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void OnTimer(object state)
        {
            // One Tick at a time: a tick that comes while the last one still runs is dropped.
            if (!IsRunning || !System.Threading.Monitor.TryEnter(tickSync))
            {
                return;
            }
            try
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                System.Threading.Monitor.Exit(tickSync);
            }
        }
    }
}
