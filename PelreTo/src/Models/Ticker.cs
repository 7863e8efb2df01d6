using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelreTo.Models
{
    /// <summary>
    /// A class that represents a periodic event generator.
    /// </summary>
    public class Ticker : IDisposable
    {
        /// <summary>
        /// Volatile so a SetTickTime from another thread is seen by the running loop on its next
        /// sleep.
        /// </summary>
        private volatile int TickTime; // the time between ticks in milliseconds  
        private CancellationTokenSource _cts; // used to cancel the ticker

        /// <summary>
        /// Initializes a new instance of the Ticker class.
        /// </summary>
        /// <param name="tickTime">The time between ticks in milliseconds.</param>
        public Ticker(int tickTime = 1000)
        {
            this.TickTime = tickTime;
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Occurs when the ticker has ticked according to the tick time.
        /// </summary>
        public event EventHandler OnTick;

        /// <summary>
        /// Stops the ticker.
        /// </summary>
        public void Stop()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// Sets the tick time of the ticker.
        /// </summary>
        /// <param name="time">The new tick time in milliseconds.</param>
        public void SetTickTime(int time)
        {
            TickTime = time;
        }

        /// <summary>
        /// Starts the ticker.
        /// </summary>
        public void Start()
        {
            // Cancels any loop already running before a new source replaces it, so a second Start
            // never leaves two loops ticking.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            Task.Run(Run, _cts.Token);
        }

        public void Run()
        {
            // Captures the token once, so this loop stays tied to the source that was current when
            // it began.
            CancellationToken ct = _cts.Token;
            while (!ct.IsCancellationRequested)
            {
                // Sleeps before the first tick, so the first event fires one full TickTime after
                // Start.
                Thread.Sleep(TickTime);
                // Checks again after waking, so a Stop during the sleep suppresses the pending
                // tick.
                if (!ct.IsCancellationRequested)
                    OnTick?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            // Only cancels, so a running loop ends after its current sleep while Stop, a second
            // Dispose and a Start after a device reconnects still find a usable source.
            _cts.Cancel();
        }
    }
}
