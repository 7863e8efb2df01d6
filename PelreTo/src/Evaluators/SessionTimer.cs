namespace PelreTo.Evaluators
{
    /// <summary>
    /// One-shot session timeout of an evaluator. Start and Reset arm it for the evaluator's
    /// current timeout in seconds; it fires once, under the evaluator's lock, unless it was stopped
    /// or re-armed in the meantime.
    /// </summary>
    public sealed class SessionTimer
    {
        private readonly object _sync;
        private readonly Func<int> _seconds;
        private readonly Action _elapsed;
        private System.Threading.Timer? _timer;
        private int _generation;

        public SessionTimer(object sync, Func<int> seconds, Action elapsed)
        {
            _sync = sync;
            _seconds = seconds;
            _elapsed = elapsed;
        }

        public void Start()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                var generation = ++_generation;
                _timer = new System.Threading.Timer(_ => Fire(generation), null, Math.Max(0, _seconds()) * 1000L, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Restarts the countdown from now.
        /// </summary>
        public void Reset() => Start();

        public void Stop()
        {
            lock (_sync)
            {
                _generation++;
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Fire(int generation)
        {
            lock (_sync)
            {
                // A callback already queued before a Stop or a re-arm belongs to an old generation.
                if (generation != _generation) return;
                _generation++;
                _elapsed();
            }
        }
    }
}
