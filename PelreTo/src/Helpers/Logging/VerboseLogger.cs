/*
 * Decides per device whether verbose output is on and caches that answer. Each message then goes
 * to the monitor facade and, when the setting is on, to a per-device dated file.
 * IsVerboseEnabledForDevice fills the cache on first use from the analyzer list and the global
 * setting. SetDeviceVerbose overrides an entry, and ClearDeviceVerboseCache drops every entry and
 * the cached file flag so both are read again.
 */
using System.Collections.Concurrent;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Facades;
using PelreTo.Facades.Implementations;

namespace PelreTo.Helpers.Logging;

/// <summary>
/// Step-by-step device workflow messages, for the devices that have verbose logging on (the
/// analyzer's VerboseLogging flag, or the global EnableVerboseLogging setting). They go to the live
/// monitor and, with the VerboseLoggingToFile setting, to a daily file in the logs folder.
/// </summary>
public static class VerboseLogger
{
    /// <summary>
    /// Stays the null facade until Initialize runs. Messages logged before then reach no monitor
    /// but can still be written to the file.
    /// </summary>
    private static IMonitorFacade _monitor = NullMonitorFacade.Instance;
    private static readonly ConcurrentDictionary<string, bool> _deviceCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _fileLock = new();
    /// <summary>
    /// Null means the setting has not been read yet. Log reads it once and keeps the answer until
    /// ClearDeviceVerboseCache.
    /// </summary>
    private static bool? _toFile;

    public static void Initialize(IMonitorFacade monitor) => _monitor = monitor ?? NullMonitorFacade.Instance;

    public static void Log(string deviceName, VerboseCategory category, string message, string sessionId = "",
        Dictionary<string, string>? metadata = null)
        => Log(deviceName, category.ToString(), message, sessionId, metadata);

    public static void Log(string deviceName, string category, string message, string sessionId = "",
        Dictionary<string, string>? metadata = null)
    {
        try
        {
            if (!IsVerboseEnabledForDevice(deviceName)) return;
            var text = $"[{category}] {message}";
            _monitor.LogDevice(deviceName, text, sessionId, metadata);
            if (_toFile ??= IsSettingOn("VerboseLoggingToFile")) WriteToFile(deviceName, text, sessionId);
        }
        catch
        {
            // Verbose output never breaks device processing.
        }
    }

    public static bool IsVerboseEnabledForDevice(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName)) return false;
        // Keys are trimmed and compared case-insensitively, so " Hema " and "hema" share one
        // entry. A lookup that throws caches false until the cache is cleared or SetDeviceVerbose
        // overrides it.
        return _deviceCache.GetOrAdd(deviceName.Trim(), name =>
        {
            try
            {
                var analyzer = Analyzer.GetAllAnalyzers()
                    .FirstOrDefault(a => string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
                return analyzer?.VerboseLogging == true || IsSettingOn("EnableVerboseLogging");
            }
            catch
            {
                return false;
            }
        });
    }

    public static void SetDeviceVerbose(string deviceName, bool enabled)
    {
        if (!string.IsNullOrWhiteSpace(deviceName)) _deviceCache[deviceName.Trim()] = enabled;
    }

    public static void ClearDeviceVerboseCache()
    {
        _deviceCache.Clear();
        _toFile = null;
    }

    private static bool IsSettingOn(string name) =>
        bool.TryParse(Setting.GetSettingsByName(name)?.Value, out var on) && on;

    private static void WriteToFile(string deviceName, string text, string sessionId)
    {
        var dir = Path.Combine(Database.GetAppDataFolder(), "logs");
        // Replaces each character that is not allowed in a file name with an underscore, so any
        // device name yields one usable file name.
        var safeName = string.Concat(deviceName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // Serialises writers from all devices, so lines from concurrent calls do not interleave in
        // the same file.
        lock (_fileLock)
        {
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"Verbose_{safeName}_{DateTime.Now:yyyyMMdd}.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{sessionId}] {text}{Environment.NewLine}");
        }
    }
}
