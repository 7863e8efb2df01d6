/*
 * Holds the default thresholds for time-based retention, log size, free disk space and write rate,
 * plus the lower bounds used when checking them. LogRetentionSettingsRepository falls back to
 * these values when a stored setting cannot be parsed.
 */
namespace PelreTo.Core.Constants
{
    public static class LogRetentionDefaults
    {
        // Time-based
        public const int TimeRetentionDays = 90;
        public const int MinRetentionDays = 7;
        public const int CleanupHour = 3;
        public const int CleanupChunkSize = 5000;

        // Size-based
        public const long LogSizeWarningBytes = 500L * 1024 * 1024;      // 500 MB
        public const long LogSizeCriticalBytes = 1024L * 1024 * 1024;   // 1 GB
        public const int DiskFreeWarningPct = 15;
        public const int DiskFreeCriticalPct = 5;

        // Write-rate
        public const int LogRateWarningPerMin = 10;
        public const int LogRateCriticalPerMin = 30;

        // Minimum values for validation
        public const long MinLogSizeWarningBytes = 10 * 1024 * 1024;   // 10 MB
        public const long MinLogSizeCriticalBytes = 50 * 1024 * 1024;  // 50 MB
        public const int MinDiskFreeWarningPct = 1;
        public const int MaxDiskFreeWarningPct = 99;
        public const int MinDiskFreeCriticalPct = 1;
        public const int MaxDiskFreeCriticalPct = 99;
    }
}
