using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Models.Logging;
using PelreTo.DatabaseLayer.Models;
using System.Text.Json;

namespace PelreTo.Models.Extensions;

/// <summary>
/// Read-only helpers over stored SystemLog rows. Each call deserializes MessageContentJson again,
/// so a caller that needs several results should call GetMessageParts once and reuse the list.
/// </summary>
public static class SystemLogExtensions
{
    /// <summary>
    /// Deserialize message parts from JSON
    /// </summary>
    public static List<LogMessagePart> GetMessageParts(this SystemLog log)
    {
        // Unreadable or malformed JSON gives an empty list instead of an exception, so a single
        // corrupt row cannot break a log view.
        try
        {
            if (string.IsNullOrWhiteSpace(log.MessageContentJson))
                return new List<LogMessagePart>();

            // A JSON literal null deserializes to null, which is mapped to an empty list so
            // callers never get null.
            return JsonSerializer.Deserialize<List<LogMessagePart>>(log.MessageContentJson)
                   ?? new List<LogMessagePart>();
        }
        catch
        {
            return new List<LogMessagePart>();
        }
    }

    /// <summary>
    /// Get formatted message using the same Logger.FormatLogMessage logic
    /// </summary>
    public static string GetFormattedMessage(this SystemLog log, FormatStyle style = FormatStyle.Rich)
    {
        var parts = log.GetMessageParts();
        // No parts means an empty string, even when ExceptionDetails holds text.
        if (parts.Count == 0)
            return "";

        var logMessage = new LogMessage { Parts = parts };

        return Logger.FormatLogMessage(logMessage, style);
    }

    /// <summary>
    /// Check if this log message has exception details
    /// </summary>
    public static bool HasException(this SystemLog log)
    {
        // True if either a structured EXCEPTION part exists or the legacy ExceptionDetails column
        // is filled.
        return log.GetMessageParts().Any(p => p.Type == MessagePartType.EXCEPTION)
               || !string.IsNullOrEmpty(log.ExceptionDetails);
    }

    /// <summary>
    /// Get the exception type if available
    /// </summary>
    public static string? GetExceptionType(this SystemLog log)
    {
        var exceptionPart = log.GetMessageParts()
            .FirstOrDefault(p => p.Type == MessagePartType.EXCEPTION);
        // Only the first EXCEPTION part is used, and null comes back when that part has no
        // "ExceptionType" metadata.
        return exceptionPart?.Metadata?.GetValueOrDefault("ExceptionType");
    }

    /// <summary>
    /// Get simple text content (useful for quick searches)
    /// </summary>
    public static string GetTextContent(this SystemLog log)
    {
        var textPart = log.GetMessageParts()
            .FirstOrDefault(p => p.Type == MessagePartType.TEXT);
        // Only the first TEXT part is returned, so later text parts are ignored in searches.
        return textPart?.Content ?? "";
    }

    /// <summary>
    /// Check if log level indicates an error.
    /// </summary>
    public static bool IsError(this SystemLog log)
    {
        // The comparison ignores case, so "error" and "Error" both count.
        return log.LogLevel.Equals("ERROR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Check if log level indicates a warning.
    /// </summary>
    public static bool IsWarning(this SystemLog log)
    {
        // Both spellings are accepted because either may be stored in LogLevel.
        return log.LogLevel.Equals("WARN", StringComparison.OrdinalIgnoreCase) ||
               log.LogLevel.Equals("WARNING", StringComparison.OrdinalIgnoreCase);
    }
}
