/*
 * Stores the seven retention and alert values as name/value text rows in the settings table of the
 * SQLite log database, and serialises each operation on one per-instance lock. LoadSettings starts
 * from CreateDefault and overlays whatever rows exist. A value that fails to parse falls back to
 * LogRetentionDefaults, and any database error returns plain defaults. SaveSettings writes each
 * row, raises a settings-updated event per row, then clears the LogCleaner cache, and exceptions
 * reach the caller. ResetToDefaults saves the defaults and swallows errors. SettingsExist looks
 * only for the time-retention row.
 */
using Dapper;
using PelreTo.Core.Constants;
using PelreTo.Core.Interfaces;
using PelreTo.Core.Models;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using System;
using System.Data;
using System.Linq;
using LogCleaner = PelreTo.Models.LogCleaner;

namespace PelreTo.Data.Settings
{
    public class LogRetentionSettingsRepository : ILogRetentionSettingsRepository
    {
        /// <summary>
        /// The lock is an instance field, so it serialises calls only on the same repository
        /// object.
        /// </summary>
        private readonly object _lockObj = new();

        /// <summary>
        /// These are the setting_name keys. The SQL in LoadSettings repeats them as literals, so
        /// renaming one means editing both.
        /// </summary>
        private const string SettingTimeRetentionDays = "LogTimeRetentionDays";
        private const string SettingLogSizeWarningBytes = "LogSizeWarningBytes";
        private const string SettingLogSizeCriticalBytes = "LogSizeCriticalBytes";
        private const string SettingDiskFreeWarningPct = "DiskFreeWarningPct";
        private const string SettingDiskFreeCriticalPct = "DiskFreeCriticalPct";
        private const string SettingLogRateWarningPerMin = "LogRateWarningPerMin";
        private const string SettingLogRateCriticalPerMin = "LogRateCriticalPerMin";

        public LogRetentionSettings LoadSettings()
        {
            lock (_lockObj)
            {
                // Starting from defaults means any setting with no stored row keeps its default
                // value.
                var settings = LogRetentionSettings.CreateDefault();

                try
                {
                    using var conn = LogDatabase.GetSqLiteConnection();
                    conn.Open();

                    const string sql = @"
                    SELECT setting_name, setting_value
                    FROM settings
                    WHERE setting_name IN (
                        'LogTimeRetentionDays',
                        'LogSizeWarningBytes', 'LogSizeCriticalBytes',
                        'DiskFreeWarningPct', 'DiskFreeCriticalPct',
                        'LogRateWarningPerMin', 'LogRateCriticalPerMin'
                    )
                ";

                    // Dapper maps the two selected columns to the tuple elements by position, so
                    // the column order in the SELECT matters.
                    var results = conn.Query<(string name, string value)>(sql).ToList();

                    foreach (var (name, value) in results)
                    {
                        // Names the switch does not recognise are ignored, and the IN filter
                        // already limits rows to the seven keys.
                        ApplySetting(settings, name, value);
                    }
                }
                catch (Exception)
                {
                    // Silent - return defaults on error
                }

                // Loaded values are returned without running Validate. After an exception this is
                // still the untouched default object, because the overlay happens only after the
                // query has completed.
                return settings;
            }
        }

        public LogRetentionSettings SaveSettings(LogRetentionSettings settings)
        {
            lock (_lockObj)
            {
                try
                {
                    using var conn = LogDatabase.GetSqLiteConnection();
                    conn.Open();

                    // Save each setting
                    SaveSetting(conn, SettingTimeRetentionDays, settings.TimeRetentionDays.ToString());
                    // Each write is its own statement with no enclosing transaction, so if a later
                    // write throws, the rows written before it stay stored.
                    SaveSetting(conn, SettingLogSizeWarningBytes, settings.LogSizeWarningBytes.ToString());
                    SaveSetting(conn, SettingLogSizeCriticalBytes, settings.LogSizeCriticalBytes.ToString());
                    SaveSetting(conn, SettingDiskFreeWarningPct, settings.DiskFreeWarningPct.ToString());
                    SaveSetting(conn, SettingDiskFreeCriticalPct, settings.DiskFreeCriticalPct.ToString());
                    SaveSetting(conn, SettingLogRateWarningPerMin, settings.LogRateWarningPerMin.ToString());
                    SaveSetting(conn, SettingLogRateCriticalPerMin, settings.LogRateCriticalPerMin.ToString());

                    // Invalidate LogCleaner cache
                    LogCleaner.ClearCache();

                    // The same instance passed in is returned, not a reloaded copy.
                    return settings;
                }
                catch (Exception)
                {
                    // The exception is rethrown unchanged, keeping its stack trace.
                    throw;
                }
            }
        }

        public void ResetToDefaults()
        {
            lock (_lockObj)
            {
                try
                {
                    var defaults = LogRetentionSettings.CreateDefault();
                    // SaveSettings takes the same lock again on this thread. This works because C#
                    // lock is re-entrant, so it does not deadlock.
                    SaveSettings(defaults);
                }
                catch (Exception)
                {
                    // Silent
                }
            }
        }

        public bool SettingsExist()
        {
            lock (_lockObj)
            {
                try
                {
                    using var conn = LogDatabase.GetSqLiteConnection();
                    conn.Open();

                    const string sql = "SELECT COUNT(*) FROM settings WHERE setting_name = @Name";
                    // Only the time-retention key is counted, so rows for the other six settings
                    // alone give false.
                    var count = conn.ExecuteScalar<int>(sql, new { Name = SettingTimeRetentionDays });
                    return count > 0;
                }
                catch
                {
                    // Any failure, such as an unreachable database, reads the same as settings
                    // being absent.
                    return false;
                }
            }
        }

        private static void ApplySetting(LogRetentionSettings settings, string name, string value)
        {
            // A null or empty stored value leaves the default already in place.
            if (string.IsNullOrEmpty(value)) return;

            switch (name)
            {
                case SettingTimeRetentionDays:
                    // An unparsable value such as "abc" yields 90 from LogRetentionDefaults, not
                    // an error.
                    settings.TimeRetentionDays = ParseInt(value, LogRetentionDefaults.TimeRetentionDays);
                    break;
                case SettingLogSizeWarningBytes:
                    settings.LogSizeWarningBytes = ParseLong(value, LogRetentionDefaults.LogSizeWarningBytes);
                    break;
                case SettingLogSizeCriticalBytes:
                    settings.LogSizeCriticalBytes = ParseLong(value, LogRetentionDefaults.LogSizeCriticalBytes);
                    break;
                case SettingDiskFreeWarningPct:
                    settings.DiskFreeWarningPct = ParseInt(value, LogRetentionDefaults.DiskFreeWarningPct);
                    break;
                case SettingDiskFreeCriticalPct:
                    settings.DiskFreeCriticalPct = ParseInt(value, LogRetentionDefaults.DiskFreeCriticalPct);
                    break;
                case SettingLogRateWarningPerMin:
                    settings.LogRateWarningPerMin = ParseInt(value, LogRetentionDefaults.LogRateWarningPerMin);
                    break;
                case SettingLogRateCriticalPerMin:
                    settings.LogRateCriticalPerMin = ParseInt(value, LogRetentionDefaults.LogRateCriticalPerMin);
                    break;
            }
        }

        private static void SaveSetting(IDbConnection conn, string name, string value)
        {
            const string sql = @"
            INSERT OR REPLACE INTO settings (setting_name, setting_value)
            VALUES (@Name, @Value)
        ";
            // In SQLite, OR REPLACE overwrites a row only when a UNIQUE or PRIMARY KEY constraint
            // on setting_name conflicts.
            conn.Execute(sql, new { Name = name, Value = value });
            // Raise event so cached values are refreshed
            Setting.RaiseSettingsUpdated(new Setting { Name = name, Value = value });
        }

        private static int ParseInt(string value, int defaultValue)
            => int.TryParse(value, out var result) ? result : defaultValue;

        private static long ParseLong(string value, long defaultValue)
            => long.TryParse(value, out var result) ? result : defaultValue;
    }
}
