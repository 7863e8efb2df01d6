/*
 * Gives callers an instance over the static Logger, VerboseLogger, ExceptionLogger and
 * DatabaseLogService, passing every call straight through. Only DatabaseLogService's error event
 * is forwarded, and it is re-raised with this facade as sender. Stored-log queries pair a paged
 * list method with a count method that takes the same filter, so callers fetch one page and the
 * total separately. Dispose detaches the error handler from the static event.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Models.Logging;
using PelreTo.Services;
using System;
using System.Collections.Generic;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Implementation of ILoggingFacade that wraps Logger, VerboseLogger,
/// ExceptionLogger, DatabaseLogService, and DatabaseLogRetrievalService.
/// </summary>
public sealed class LoggingFacade : ILoggingFacade, IDisposable
{
    /// <inheritdoc />
    public event EventHandler<LogServiceEventArgs>? OnLogServiceError;

    /// <summary>
    /// Each instance adds its own handler to the static error event, which keeps this facade
    /// reachable until Dispose.
    /// </summary>
    public LoggingFacade()
    {
        // Subscribe to static DatabaseLogService events and forward them
        DatabaseLogService.OnLogServiceError += ForwardLogServiceError;
    }

    private void ForwardLogServiceError(object? sender, LogServiceEventArgs e)
    {
        // The original sender is replaced by this facade, and with no subscribers the error is
        // dropped here.
        OnLogServiceError?.Invoke(this, e);
    }

    #region Logger Methods

    /// <inheritdoc />
    public void LogSystem(
        LogComponent component,
        string message,
        string sessionId = "",
        LogLevel logLevel = LogLevel.INFO,
        string exceptionDetails = "")
    {
        // With all defaults, a call logs at INFO with an empty session ID and empty exception
        // details.
        Logger.LogSystem(component, message, sessionId, logLevel, exceptionDetails);
    }

    /// <inheritdoc />
    public string FormatLogMessage(LogMessage message, FormatStyle style = FormatStyle.Rich)
    {
        return Logger.FormatLogMessage(message, style);
    }

    /// <inheritdoc />
    public void ResetLogCache()
    {
        Logger.ResetLogCache();
    }

    /// <inheritdoc />
    public bool LogDeviceErrors()
    {
        // Each call asks Logger again; the facade keeps no copy of the result.
        return Logger.LogDeviceErrors();
    }

    /// <inheritdoc />
    public bool LogLIS()
    {
        return Logger.LogLIS();
    }

    #endregion

    #region VerboseLogger Methods

    /// <inheritdoc />
    public void LogVerbose(
        string deviceName,
        string category,
        string message,
        string sessionId = "",
        Dictionary<string, string>? metadata = null)
    {
        // This overload takes the category as free text and the next takes a VerboseCategory; each
        // reaches the VerboseLogger.Log overload with the same parameter type.
        VerboseLogger.Log(deviceName, category, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogVerbose(
        string deviceName,
        VerboseCategory category,
        string message,
        string sessionId = "",
        Dictionary<string, string>? metadata = null)
    {
        VerboseLogger.Log(deviceName, category, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public bool IsVerboseEnabled(string deviceName)
    {
        // The check is keyed by device name, the same key SetDeviceVerbose takes.
        return VerboseLogger.IsVerboseEnabledForDevice(deviceName);
    }

    /// <inheritdoc />
    public void SetDeviceVerbose(string deviceName, bool enabled)
    {
        VerboseLogger.SetDeviceVerbose(deviceName, enabled);
    }

    /// <inheritdoc />
    public void ClearVerboseCache()
    {
        VerboseLogger.ClearDeviceVerboseCache();
    }

    #endregion

    #region ExceptionLogger Methods

    /// <inheritdoc />
    public void LogException(
        string component,
        Exception ex,
        string sessionId = "",
        Dictionary<string, string>? context = null)
    {
        // A null context is passed on as null.
        ExceptionLogger.LogException(component, ex, sessionId, context);
    }

    #endregion

    #region DatabaseLogService Methods

    /// <inheritdoc />
    public void PrepareLogging()
    {
        DatabaseLogService.Prepare();
    }

    /// <inheritdoc />
    public void EnsureLogDatabaseInitialized()
    {
        DatabaseLogService.EnsureLogDatabaseInitialized();
    }

    /// <inheritdoc />
    public void ReloadMinimumLogLevel()
    {
        DatabaseLogService.ReloadMinimumLogLevel();
    }

    /// <inheritdoc />
    public LogStatistics GetLogStatistics(LogFilter? filter = null)
    {
        // A null filter is passed on, and the service decides how to read it.
        return DatabaseLogService.GetLogStatistics(filter);
    }

    /// <inheritdoc />
    public List<DeviceLog> GetDeviceLogs(LogFilter? filter = null, int pageSize = 100, int pageNumber = 1)
    {
        // The defaults ask for page 1 with 100 rows. Pass the same filter to GetDeviceLogsCount to
        // get the total that goes with the page.
        return DatabaseLogService.GetDeviceLogs(filter, pageSize, pageNumber);
    }

    /// <inheritdoc />
    public int GetDeviceLogsCount(LogFilter? filter = null)
    {
        return DatabaseLogService.GetDeviceLogsCount(filter);
    }

    /// <inheritdoc />
    public List<RawLog> GetRawLogs(LogFilter? filter = null, int pageSize = 100, int pageNumber = 1)
    {
        return DatabaseLogService.GetRawLogs(filter, pageSize, pageNumber);
    }

    /// <inheritdoc />
    public int GetRawLogsCount(LogFilter? filter = null)
    {
        return DatabaseLogService.GetRawLogsCount(filter);
    }

    /// <inheritdoc />
    public List<SystemLog> GetSystemLogs(LogFilter? filter = null, int pageSize = 100, int pageNumber = 1)
    {
        return DatabaseLogService.GetSystemLogs(filter, pageSize, pageNumber);
    }

    /// <inheritdoc />
    public int GetSystemLogsCount(LogFilter? filter = null)
    {
        return DatabaseLogService.GetSystemLogsCount(filter);
    }

    /// <inheritdoc />
    public List<SessionSummary> GetDeviceLogSessionSummaries(LogFilter? filter = null, int pageSize = 50, int pageNumber = 1)
    {
        // Session summaries default to 50 per page, half the 100 used by the other list queries.
        return DatabaseLogService.GetDeviceLogSessionSummaries(filter, pageSize, pageNumber);
    }

    /// <inheritdoc />
    public int GetDeviceLogSessionSummariesCount(LogFilter? filter = null)
    {
        return DatabaseLogService.GetDeviceLogSessionSummariesCount(filter);
    }

    #endregion

    /// <summary>
    /// Disposes the facade and unsubscribes from events.
    /// </summary>
    public void Dispose()
    {
        // Removes the handler added in the constructor; a second call does nothing.
        DatabaseLogService.OnLogServiceError -= ForwardLogServiceError;
    }
}
