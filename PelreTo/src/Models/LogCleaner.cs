/*
 * Runs log maintenance on static state shared by every call. Run compares the clock with the last
 * cleanup time to decide whether today's retention cleanup is due, and if so hands it to
 * LogMaintenanceRunner. At most every five minutes it also samples the log file size, the free
 * disk space and the number of system log rows written in the last minute, and logs an alert only
 * when a metric's severity changes. ForceCleanup applies the cached retention settings, compacts
 * the database only when rows were deleted, and stamps its finish time, which IsDue and
 * GetMaintenanceInfo read to schedule the next run.
 */
using PelreTo.Core.Constants;
using PelreTo.Core.Models;
using PelreTo.Data.Settings;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Logging.Health;
using PelreTo.Services;
using PelreTo.Utilities;
using Dapper;

namespace PelreTo.Models
{
    /// <summary>
    /// Log maintenance watchdog. Run is the cheap periodic tick (the service calls it every 10 s):
    /// once a day from LogRetentionDefaults.CleanupHour it starts the retention cleanup through
    /// LogMaintenanceRunner, and every few minutes it checks the log size, disk space and write
    /// rate against the alert thresholds.
    /// </summary>
    public class LogCleaner
    {
        private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromMinutes(5);
        private static readonly object _lock = new();
        /// <summary>
        /// Null means not loaded yet; the Settings getter fills it on first read, and ClearCache
        /// makes the next read reload it from the repository.
        /// </summary>
        private static LogRetentionSettings? _settings;
        /// <summary>
        /// Null until the first ForceCleanup in this process, so after a restart the first tick at
        /// or after CleanupHour runs the cleanup again.
        /// </summary>
        private static DateTime? _lastRunAt;
        /// <summary>
        /// MinValue makes the first Run perform a health check at once.
        /// </summary>
        private static DateTime _lastHealthCheck = DateTime.MinValue;
        /// <summary>
        /// Keyed by metric label; a metric with no entry yet is reported on its first evaluation if
        /// it is Warning or Critical.
        /// </summary>
        private static readonly Dictionary<string, AlertSeverity> _lastSeverity = new();

        public static void ClearCache()
        {
            lock (_lock) _settings = null;
        }

        private static LogRetentionSettings Settings
        {
            get { lock (_lock) return _settings ??= new LogRetentionSettingsRepository().LoadSettings(); }
        }

        public static LogMaintenanceInfo GetMaintenanceInfo()
        {
            var now = DateTime.Now;
            var todayRun = now.Date.AddHours(LogRetentionDefaults.CleanupHour);
            // Example with a CleanupHour of 3: at 01:00 the next run is 03:00 today; at 05:00 with
            // today's run done it is 03:00 tomorrow; at 05:00 without it, and with no maintenance
            // running, it is now.
            return new LogMaintenanceInfo
            {
                LastRunAt = _lastRunAt,
                NextRunAt = IsDue(now) ? now : now < todayRun ? todayRun : todayRun.AddDays(1)
            };
        }

        public static void Run()
        {
            var now = DateTime.Now;
            // Until ForceCleanup finishes and sets _lastRunAt, IsDue stays true for today, so the
            // IsRunning test inside IsDue is what keeps later ticks from starting the cleanup a
            // second time.
            if (IsDue(now))
                LogMaintenanceRunner.TryStart("policy-daily", () => new LogCleaner().ForceCleanup());
            if (now - _lastHealthCheck >= HealthCheckInterval)
            {
                // The stamp is taken before the check, so a failing check still waits the full
                // interval before the next try.
                _lastHealthCheck = now;
                CheckHealth();
            }
        }

        /// <summary>Runs the retention policy now, then compacts the log database.</summary>
        public LogCleanupResult ForceCleanup()
        {
            try
            {
                var result = LogDatabaseCleaner.RunRetentionPolicy(Settings);
                // Compaction runs only after rows were deleted, since otherwise no space was
                // freed.
                if (result.TotalDeleted > 0) LogDatabaseCleaner.CompactAfterCleanup(result);
                return result;
            }
            finally
            {
                // A failed run counts too, so the daily tick does not retry it every 10 s.
                _lastRunAt = DateTime.Now;
            }
        }

        private static bool IsDue(DateTime now)
        {
            var todayRun = now.Date.AddHours(LogRetentionDefaults.CleanupHour);
            // A run at 23:00 yesterday is before today's CleanupHour and so counts as yesterday's;
            // a run today after CleanupHour makes the next run due tomorrow.
            return now >= todayRun && (_lastRunAt == null || _lastRunAt < todayRun) && !LogMaintenanceRunner.IsRunning;
        }

        private static void CheckHealth()
        {
            try
            {
                var t = AlertThresholdCache.Load();
                var file = new FileInfo(LogDatabase.GetLogDatabaseFileName());
                // A missing file is passed to the evaluator as -1 but shown as 0 bytes in the
                // message.
                Report("log size", HealthEvaluators.EvaluateLogSize(file.Exists ? file.Length : -1, t.LogSizeWarningBytes, t.LogSizeCriticalBytes),
                    $"{(file.Exists ? file.Length : 0)} bytes");
                var drive = new DriveInfo(Path.GetPathRoot(file.FullName)!);
                Report("disk space", HealthEvaluators.EvaluateDiskSpace(drive.AvailableFreeSpace, drive.TotalSize, t.DiskFreeWarningPct, t.DiskFreeCriticalPct),
                    $"{drive.AvailableFreeSpace} of {drive.TotalSize} bytes free");
                using var conn = LogDatabase.GetSqLiteConnection();
                conn.Open();
                // Both sides go through SQLite datetime(), so the stored stamps and the bound are
                // compared in one normalized form; the bound uses the invariant culture so its
                // digits and separators match.
                var rate = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM system_logs WHERE datetime(timestamp) >= datetime(@Since)",
                    new { Since = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) });
                Report("system log rate", HealthEvaluators.EvaluateLogRate(rate, t.LogRateWarningPerMin, t.LogRateCriticalPerMin), $"{rate} per minute");
            }
            catch (Exception ex)
            {
                // An exception at any metric skips the remaining metrics for this round.
                Logger.LogSystem(LogComponent.LOG_MAINTENANCE, "Log health check failed: " + ex.Message, logLevel: LogLevel.WARN);
            }
        }

        /// <summary>Writes an alert when a metric turns Warning or Critical (once per change).</summary>
        private static void Report(string metric, AlertSeverity severity, string value)
        {
            // A repeated severity is silent; a change back to a normal level is stored without
            // logging, so a later relapse alerts again.
            if (_lastSeverity.TryGetValue(metric, out var last) && last == severity) return;
            _lastSeverity[metric] = severity;
            if (severity is AlertSeverity.Warning or AlertSeverity.Critical)
                Logger.LogSystem(LogComponent.LOG_MAINTENANCE, $"Log health {severity}: {metric} at {value}",
                    logLevel: severity == AlertSeverity.Critical ? LogLevel.ERROR : LogLevel.WARN);
        }
    }
}
