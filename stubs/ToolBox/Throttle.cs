// Replaces the maker's ToolBox library (not available): limits how often a request may start.
using System;
using System.Diagnostics;
using System.Threading;

namespace ToolBox
{
    /// <summary>
    /// At most maxCountPerSecond starts a second for everyone sharing the instance: WaitOne waits
    /// for a free slot and for its turn, Release frees the slot.
    /// </summary>
    public class Throttle
    {
        private readonly SemaphoreSlim slots;
        private readonly TimeSpan interval;
        private readonly string logContext;
        private DateTime next = DateTime.MinValue;

        public Throttle(double maxCountPerSecond, string logContext)
        {
            interval = TimeSpan.FromSeconds(1 / maxCountPerSecond);
            slots = new SemaphoreSlim((int)Math.Ceiling(maxCountPerSecond));
            this.logContext = logContext;
        }

        public void WaitOne()
        {
            slots.Wait();
            TimeSpan wait;
            lock (this)
            {
                DateTime now = DateTime.UtcNow;
                if (next < now)
                    next = now;
                wait = next - now;
                next += interval;
            }
            if (wait > TimeSpan.Zero)
            {
                Trace.WriteLine(string.Format("{0}: throttled for {1:0} ms", logContext, wait.TotalMilliseconds));
                Thread.Sleep(wait);
            }
        }

        public void Release()
        {
            slots.Release();
        }
    }
}
