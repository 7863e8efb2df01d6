/*
 * Grades log size, free disk space and log rate against warning and critical thresholds, and
 * returns Unknown for negative or unusable inputs. AlertThresholdCache loads the retention
 * settings from the repository once and reuses them. A settings update event clears its loaded
 * flag, so the next Load reads the settings again.
 */
namespace PelreTo.Logging.Health
{
    public static class HealthEvaluators
    {
        public static AlertSeverity EvaluateLogSize(long bytes, long warningBytes, long criticalBytes)
        {
            if (bytes < 0) return AlertSeverity.Unknown;
            if (bytes >= criticalBytes) return AlertSeverity.Critical;
            if (bytes >= warningBytes) return AlertSeverity.Warning;
            return AlertSeverity.Healthy;
        }

        public static AlertSeverity EvaluateDiskSpace(long availableFreeSpace, long totalSize, int warningPct, int criticalPct)
        {
            if (availableFreeSpace < 0 || totalSize <= 0) return AlertSeverity.Unknown;

            // Integer division truncates: 95 free out of 1000 total gives 9, so with warning 20
            // and critical 10 the result is Critical.
            int freePct = (int)(availableFreeSpace * 100 / totalSize);

            if (freePct <= criticalPct) return AlertSeverity.Critical;
            if (freePct <= warningPct) return AlertSeverity.Warning;
            return AlertSeverity.Healthy;
        }

        public static AlertSeverity EvaluateLogRate(int ratePerMinute, int warningPerMin, int criticalPerMin)
        {
            if (ratePerMinute < 0) return AlertSeverity.Unknown;
            // A threshold of zero or less switches that level off; with both levels off, every
            // non-negative rate is Healthy.
            if (warningPerMin <= 0 && criticalPerMin <= 0) return AlertSeverity.Healthy;

            if (criticalPerMin > 0 && ratePerMinute >= criticalPerMin) return AlertSeverity.Critical;
            if (warningPerMin > 0 && ratePerMinute >= warningPerMin) return AlertSeverity.Warning;
            return AlertSeverity.Healthy;
        }
    }

    /// <summary>
    /// Caches LogRetentionSettings for alert threshold lookups. Invalidated on settings change.
    /// </summary>
    public static class AlertThresholdCache
    {
        private static Core.Models.LogRetentionSettings? _cached;
        private static bool _loaded;

        public static Core.Models.LogRetentionSettings Load()
        {
            if (!_loaded)
            {
                var repo = new Data.Settings.LogRetentionSettingsRepository();
                _cached = repo.LoadSettings();
                _loaded = true;
            }
            return _cached!;
        }

        public static void ClearCache() => _loaded = false;

        /// <summary>
        /// The static constructor subscribes before the first Load runs, so any later settings
        /// update forces a reload.
        /// </summary>
        static AlertThresholdCache()
        {
            PelreTo.DatabaseLayer.Models.Setting.OnSettingsUpdated += (_, _) => ClearCache();
        }
    }
}
