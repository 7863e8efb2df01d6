using System;
using System.Threading;
using System.Threading.Tasks;

using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Utilities;

namespace PelreTo.Services
{
    /// <summary>
    /// Single-flight coordinator for manual log maintenance operations
    /// (export / archive / wipe via the UI log-browser buttons).
    ///
    /// The watchdog already enforces single-flight on its own automatic
    /// ticks via _logCleanupRunning. Without this runner, the UI buttons
    /// would run on the calling thread - blocking the WinForms UI during
    /// a long copy, and racing the watchdog if the user clicked Wipe
    /// while the watchdog happened to be applying thresholds.
    ///
    /// Caller pattern:
    ///
    ///   if (LogMaintenanceRunner.IsRunning)
    ///       { /* button stays disabled via OnLogMaintenanceBusyChanged */ return; }
    ///   bool started = LogMaintenanceRunner.TryStart(
    ///       kind: "wipe",
    ///       work: () => LogCleanup.WipeNow());
    ///   if (!started) /* raced - log and bail */ return;
    ///   // UI subscribes to PelreToServer.OnLogMaintenanceBusyChanged
    ///   // to learn when the work finished, and LastResult / LastError are
    ///   // populated by then.
    ///
    /// The runner is intentionally schedule-free: it doesn't run the work
    /// on a background thread itself (we do, internally, via Task.Run) and
    /// it doesn't own any timers. That keeps it composable with the
    /// watchdog's existing single-flight flag and keeps it trivial to test.
    /// </summary>
    public static class LogMaintenanceRunner
    {
        /// <summary>
        /// Written by Interlocked and Volatile only; the Last* fields below are plain writes
        /// ordered before the release of this flag.
        /// </summary>
        private static int _running;     // 0 or 1; mutated via Interlocked
        private static LogCleanupResult _lastResult;
        private static string _lastKind;
        private static string _lastError;
        private static DateTime? _lastFinishedAt;

        /// <summary>
        /// True while a maintenance operation is in flight. Safe to call from
        /// any thread (backed by Interlocked.CompareExchange / Volatile.Read).
        /// </summary>
        public static bool IsRunning => Volatile.Read(ref _running) == 1;

        /// <summary>
        /// Last result from a successful run. Null if no run has completed
        /// in this process lifetime (or the last run faulted).
        /// </summary>
        public static LogCleanupResult LastResult => _lastResult;

        /// <summary>"export" / "archive" / "wipe" - kind of the last completed run.</summary>
        public static string LastKind => _lastKind;

        /// <summary>Error message from the last faulted run, or null on success.</summary>
        public static string LastError => _lastError;

        /// <summary>Local time the last run finished (success or fault). Null before the first run.</summary>
        public static DateTime? LastFinishedAt => _lastFinishedAt;

        /// <summary>
        /// Atomically claim the runner and dispatch the work on a thread-pool
        /// thread. Returns false if another maintenance op is already in
        /// flight (caller should bail or show a "busy" message). Never throws.
        ///
        /// `kind` is opaque to the runner - it's stored and exposed via
        /// LastKind so the UI can show "Wipe complete" rather than just
        /// "done". Conventional values: "export", "archive", "wipe".
        ///
        /// Exceptions raised inside `work` are captured to LastError and
        /// the LastResult is left null. The runner does NOT rethrow so a
        /// fire-and-forget caller can't accidentally crash the host.
        /// </summary>
        public static bool TryStart(string kind, Func<LogCleanupResult> work)
        {
            // Claiming the slot with CompareExchange means only one caller can move the flag from
            // 0 to 1; a second concurrent click sees 1 and gets false without scheduling any work.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return false;   // someone else holds the slot

            Task.Run(() =>
            {
                try
                {
                    // work runs on a thread-pool thread, so it must not touch UI controls
                    // directly.
                    _lastResult = work();
                    _lastKind = kind;
                    _lastError = null;
                }
                catch (Exception ex)
                {
                    // The failure is logged and swallowed here; nothing rethrows, so the task
                    // returned by Task.Run never faults and the discarded task cannot surface an
                    // unobserved exception.
                    PelreTo.Helpers.Logging.Logger.LogSystem(
                        LogComponent.LOG_MAINTENANCE,
                        $"Log maintenance operation '{kind}' failed: {ex.Message}",
                        string.Empty,
                        PelreTo.Enums.Logging.LogLevel.ERROR,
                        string.Empty);
                    // A faulted run clears the previous result, so LastResult is non-null only
                    // when the most recent run succeeded.
                    _lastResult = null;
                    _lastKind = kind;
                    _lastError = ex.Message;
                }
                finally
                {
                    // Set in finally so both success and fault stamp a finish time, in local time
                    // from DateTime.Now.
                    _lastFinishedAt = DateTime.Now;
                    // The flag is cleared last, after every Last* field is written, so a caller
                    // that observes IsRunning go false then reads the outcome of the finished run
                    // rather than a partial one.
                    Volatile.Write(ref _running, 0);
                }
            });

            // True means the work was queued, not finished; completion is learned from IsRunning
            // or the busy-changed notification.
            return true;
        }
    }
}
