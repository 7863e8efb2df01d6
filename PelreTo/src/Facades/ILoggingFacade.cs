using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models.Logging;
using PelreTo.Services;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for logging operations across all categories.
    /// Provides unified access to DEVICE, RAW, SYSTEM, LIS, and VERBOSE logs.
    /// </summary>
    public interface ILoggingFacade
    {
        /// <summary>
        /// Event raised when the log service encounters an error.
        /// </summary>
        event EventHandler<LogServiceEventArgs> OnLogServiceError;

        /// <summary>
        /// Logs a system event.
        /// </summary>
        /// <param name="component">Component generating the log.</param>
        /// <param name="message">Log message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="logLevel">Log level.</param>
        /// <param name="exceptionDetails">Optional exception details.</param>
        void LogSystem(LogComponent component, string message, string sessionId = "",
            LogLevel logLevel = LogLevel.INFO, string exceptionDetails = "");

        /// <summary>
        /// Formats a log message for display.
        /// </summary>
        /// <param name="message">Log message to format.</param>
        /// <param name="style">Formatting style.</param>
        /// <returns>Formatted log message.</returns>
        string FormatLogMessage(LogMessage message, FormatStyle style = FormatStyle.Rich);

        /// <summary>
        /// Resets the log cache.
        /// </summary>
        void ResetLogCache();

        /// <summary>
        /// Determines whether device logging is enabled.
        /// </summary>
        /// <returns>True if device logging is enabled.</returns>
        bool LogDeviceErrors();

        /// <summary>
        /// Determines whether LIS logging is enabled.
        /// </summary>
        /// <returns>True if LIS logging is enabled.</returns>
        bool LogLIS();

        // --- Verbose Logging Methods ---

        /// <summary>
        /// Logs a verbose message for a specific device. Automatically checks profile whitelist.
        /// </summary>
        /// <param name="deviceName">Device name.</param>
        /// <param name="category">Verbose category string.</param>
        /// <param name="message">Log message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogVerbose(string deviceName, string category, string message,
            string sessionId = "", Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs a verbose message for a specific device. Automatically checks profile whitelist.
        /// </summary>
        /// <param name="deviceName">Device name.</param>
        /// <param name="category">Verbose category enum.</param>
        /// <param name="message">Log message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogVerbose(string deviceName, VerboseCategory category, string message,
            string sessionId = "", Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Checks if verbose logging is enabled for a specific device.
        /// </summary>
        /// <param name="deviceName">Device name.</param>
        /// <returns>True if verbose logging is enabled for this device.</returns>
        bool IsVerboseEnabled(string deviceName);

        /// <summary>
        /// Sets verbose logging enabled/disabled for a specific device.
        /// </summary>
        /// <param name="deviceName">Device name.</param>
        /// <param name="enabled">True to enable, false to disable.</param>
        void SetDeviceVerbose(string deviceName, bool enabled);

        /// <summary>
        /// Clears the verbose settings cache. Call after modifying settings.
        /// </summary>
        void ClearVerboseCache();

        // --- Error Dialog Methods ---

        /// <summary>
        /// Logs an exception from any source.
        /// The error is logged with full context and placed in the UI output queue.
        /// The caller is responsible for showing the error modal via TryGetNextQueuedError().
        /// </summary>
        /// <param name="component">Component/module name where error occurred.</param>
        /// <param name="ex">The exception that was caught.</param>
        /// <param name="sessionId">Optional session/device name for context.</param>
        /// <param name="context">Optional additional context key-value pairs.</param>
        void LogException(string component, Exception ex, string sessionId = "",
            Dictionary<string, string>? context = null);

        /// <summary>
        /// Prepares logging database and settings.
        /// </summary>
        void PrepareLogging();

        /// <summary>
        /// Ensures the log database is initialized with proper schema and retention settings.
        /// </summary>
        void EnsureLogDatabaseInitialized();

        /// <summary>
        /// Reloads the minimum log level from settings.
        /// </summary>
        void ReloadMinimumLogLevel();

        /// <summary>
        /// Gets log statistics with optional filtering.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <returns>Log statistics.</returns>
        LogStatistics GetLogStatistics(LogFilter? filter = null);

        /// <summary>
        /// Gets device logs with pagination.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="pageNumber">Page number (1-based).</param>
        /// <returns>List of device logs.</returns>
        List<DeviceLog> GetDeviceLogs(LogFilter? filter = null, int pageSize = 100, int pageNumber = 1);

        /// <summary>
        /// Gets total count of device logs matching filter.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <returns>Total count.</returns>
        int GetDeviceLogsCount(LogFilter? filter = null);

        /// <summary>
        /// Gets raw logs with pagination.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="pageNumber">Page number (1-based).</param>
        /// <returns>List of raw logs.</returns>
        List<RawLog> GetRawLogs(LogFilter? filter = null, int pageSize = 100, int pageNumber = 1);

        /// <summary>
        /// Gets total count of raw logs matching filter.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <returns>Total count.</returns>
        int GetRawLogsCount(LogFilter? filter = null);

        /// <summary>
        /// Gets system logs with pagination.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="pageNumber">Page number (1-based).</param>
        /// <returns>List of system logs.</returns>
        List<SystemLog> GetSystemLogs(LogFilter? filter = null, int pageSize = 100, int pageNumber = 1);

        /// <summary>
        /// Gets total count of system logs matching filter.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <returns>Total count.</returns>
        int GetSystemLogsCount(LogFilter? filter = null);

        /// <summary>
        /// Gets device log session summaries with pagination.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="pageNumber">Page number (1-based).</param>
        /// <returns>List of session summaries.</returns>
        List<SessionSummary> GetDeviceLogSessionSummaries(LogFilter? filter = null, int pageSize = 50, int pageNumber = 1);

        /// <summary>
        /// Gets total count of session summaries matching filter.
        /// </summary>
        /// <param name="filter">Optional log filter.</param>
        /// <returns>Total count.</returns>
        int GetDeviceLogSessionSummariesCount(LogFilter? filter = null);
    }
}
