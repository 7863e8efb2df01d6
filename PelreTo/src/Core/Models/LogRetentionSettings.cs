/*
 * Holds log retention and alert thresholds in mutable properties whose initialisers match the
 * values CreateDefault sets, so both places must change together. Validate gathers every failed
 * rule into a list of messages instead of throwing, so callers can show all problems at once, and
 * an empty list means the settings pass. GetLiveRetentionCutoffDate turns the day count into a
 * cutoff date.
 */
using PelreTo.Core.Constants;
using System;
using System.Collections.Generic;

namespace PelreTo.Core.Models
{
    public class LogRetentionSettings
    {
        /// <summary>
        /// A TimeRetentionDays of 0 yields DateTime.MinValue, a cutoff that no date precedes.
        /// Otherwise the cutoff is computed from local time, for example 90 gives the current
        /// moment minus 90 days with the time of day kept.
        /// </summary>
        public DateTime GetLiveRetentionCutoffDate()
        {
            if (TimeRetentionDays == 0) return DateTime.MinValue;
            return DateTime.Now.AddDays(-TimeRetentionDays);
        }

        // ==================== Time-Based Retention ====================
        public int TimeRetentionDays { get; set; } = 90;

        // ==================== Size-Based Alerts ====================
        public long LogSizeWarningBytes { get; set; } = 524_288_000;
        public long LogSizeCriticalBytes { get; set; } = 1_073_741_824;
        public int DiskFreeWarningPct { get; set; } = 15;
        public int DiskFreeCriticalPct { get; set; } = 5;

        // ==================== Write-Rate Alerts ====================
        public int LogRateWarningPerMin { get; set; } = 10;
        public int LogRateCriticalPerMin { get; set; } = 30;

        // ==================== Factory Methods ====================
        public static LogRetentionSettings CreateDefault() => new()
        {
            TimeRetentionDays = 90,
            LogSizeWarningBytes = 524_288_000,
            LogSizeCriticalBytes = 1_073_741_824,
            DiskFreeWarningPct = 15,
            DiskFreeCriticalPct = 5,
            LogRateWarningPerMin = 10,
            LogRateCriticalPerMin = 30
        };

        // ==================== Validation ====================
        public IList<string> Validate()
        {
            List<string> errors = [];

            // Zero is exempt and passes, while any other value below 7 fails. For example 5 and -5
            // fail, and 0 and 7 pass.
            if (TimeRetentionDays != 0 && TimeRetentionDays < 7)
                errors.Add($"Live retention must be at least {7} days");

            // The range is inclusive, so 10,485,760 passes and 10,485,759 fails. Zero and negative
            // sizes also fail here.
            ValidateLongLimit(nameof(LogSizeWarningBytes), LogSizeWarningBytes,
                10_485_760, long.MaxValue, errors);

            ValidateLongLimit(nameof(LogSizeCriticalBytes), LogSizeCriticalBytes,
                52_428_800, long.MaxValue, errors);

            // This check runs only when both sizes are positive. For example, a warning of 600 MB
            // with a critical of 500 MB adds this error, and equal values add it too.
            if (LogSizeCriticalBytes <= LogSizeWarningBytes &&
                LogSizeWarningBytes > 0 && LogSizeCriticalBytes > 0)
                errors.Add("LogSizeCriticalBytes must be greater than LogSizeWarningBytes");

            ValidateIntLimit(nameof(DiskFreeWarningPct), DiskFreeWarningPct,
                1, 99, errors);

            ValidateIntLimit(nameof(DiskFreeCriticalPct), DiskFreeCriticalPct,
                1, 99, errors);

            // Critical is the lower free-space percentage. For example, warning 15 with critical 5
            // passes, and warning 5 with critical 15 fails. The zero guards skip this check, but
            // zero has already failed the range checks above.
            if (DiskFreeWarningPct != 0 && DiskFreeCriticalPct != 0 &&
                DiskFreeCriticalPct >= DiskFreeWarningPct)
                errors.Add("DiskFreeCriticalPct must be less than DiskFreeWarningPct");

            return errors;
        }

        /// <summary>
        /// Both bounds are inclusive, and the message carries the property name passed in by the
        /// caller.
        /// </summary>
        private static void ValidateLongLimit(string name, long value, long min, long max, IList<string> errors)
        {
            if (value < min || value > max)
                errors.Add($"{name} must be between {min} and {max}");
        }

        private static void ValidateIntLimit(string name, int value, int min, int max, IList<string> errors)
        {
            if (value < min || value > max)
                errors.Add($"{name} must be between {min} and {max}");
        }
    }
}
