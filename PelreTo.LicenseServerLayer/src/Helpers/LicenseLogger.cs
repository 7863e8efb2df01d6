/*
 * Appends timestamped, level-tagged lines to a daily log file in a logs folder under the app data
 * folder. All four public level methods funnel into one private writer that swallows any write
 * failure.
 */
using PelreTo.DatabaseLayer.Helpers;
using System;
using System.IO;

namespace PelreTo.LicenseServerLayer.Helpers;

/// <summary>
/// Simple file logger for license validation diagnostics
/// </summary>
public static class LicenseLogger
{
    /// <summary>
    /// Set once by the static constructor, so the file name carries the date of first use. A
    /// process running past midnight keeps writing to the earlier day's file.
    /// </summary>
    private static readonly string LogFilePath;

    /// <summary>
    /// An exception thrown here is not caught, so it surfaces as a TypeInitializationException at
    /// the first logging call.
    /// </summary>
    static LicenseLogger()
    {
        // Store logs in the app data folder
        LogFilePath = System.IO.Path.Combine(Database.GetAppDataFolder(), "logs", $"License_{DateTime.Now:yyyyMMdd}.log");

        // Ensure directory exists
        var dir = System.IO.Path.GetDirectoryName(LogFilePath);
        if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
        {
            System.IO.Directory.CreateDirectory(dir);
        }
    }

    public static void LogInfo(string message, string sessionId = "")
    {
        Log("INFO", message, sessionId, "");
    }

    public static void LogDebug(string message, string sessionId = "")
    {
        Log("DEBUG", message, sessionId, "");
    }

    public static void LogError(string message, string sessionId = "", string exceptionDetails = "")
    {
        Log("ERROR", message, sessionId, exceptionDetails);
    }

    public static void LogWarning(string message, string sessionId = "")
    {
        Log("WARN", message, sessionId, "");
    }

    private static void Log(string level, string message, string sessionId = "", string exceptionDetails = "")
    {
        try
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // With an empty session id, the line reads "[timestamp] [INFO] [] message".
            var logLine = $"[{timestamp}] [{level}] [{sessionId}] {message}";

            if (!string.IsNullOrEmpty(exceptionDetails))
            {
                // Exception details follow on their own line, separated by a bare "\n".
                logLine += $"\nException: {exceptionDetails}";
            }

            // Each call opens, appends to and closes the file, creating it if it does not exist.
            System.IO.File.AppendAllText(LogFilePath, logLine + Environment.NewLine);
        }
        catch
        {
            // Silently fail - logging should never break the app
        }
    }
}
