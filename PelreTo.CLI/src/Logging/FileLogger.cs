/*
 * Turns each log entry into one line holding a local timestamp with milliseconds, a four-letter
 * level tag, the category and the message, then the exception text if there is one. The line is
 * handed to the writer shared by every logger from the same provider.
 */
using Microsoft.Extensions.Logging;

namespace PelreTo.CLI.Logging;

public class FileLogger : ILogger
{
    private readonly string _categoryName;
    private readonly FileLoggerWriter _writer;

    public FileLogger(string categoryName, FileLoggerWriter writer)
    {
        _categoryName = categoryName;
        _writer = writer;
    }

    /// <summary>
    /// Scopes are not supported; a null scope makes a using block around BeginScope do nothing.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level except None counts as enabled, so this logger does no level filtering of its
    /// own.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var level = logLevel switch
        {
            LogLevel.Trace => "TRCE",
            LogLevel.Debug => "DBUG",
            LogLevel.Information => "INFO",
            LogLevel.Warning => "WARN",
            LogLevel.Error => "FAIL",
            LogLevel.Critical => "CRIT",
            _ => "????"
        };

        var message = formatter(state, exception);
        var logLine = $"{timestamp} [{level}] {_categoryName}: {message}";

        if (exception != null)
        {
            logLine += Environment.NewLine + exception.ToString();
        }

        _writer.WriteLine(logLine);
    }
}
