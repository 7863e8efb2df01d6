using System.Net;
using System.Text;
using System.Text.Json;
using PelreTo.Enums.Logging;
using PelreTo.Models.Logging;
using PelreTo.Services;

namespace PelreTo.Helpers.Logging;

/// <summary>
/// System log entry point. Messages are stored as the JSON list of their parts (the shape
/// SystemLogExtensions reads back); repeated connection errors are folded by ConnectionLogDedup.
/// </summary>
public static class Logger
{
    private static readonly Dictionary<char, string> ControlNames = new()
    {
        ['\x02'] = "<STX>", ['\x03'] = "<ETX>", ['\x04'] = "<EOT>", ['\x05'] = "<ENQ>", ['\x06'] = "<ACK>",
        ['\x0b'] = "<VT>", ['\x15'] = "<NAK>", ['\x17'] = "<ETB>", ['\x1c'] = "<FS>", ['\r'] = "<CR>"
    };

    public static void LogSystem(LogComponent component, string message, string sessionId = "",
        LogLevel logLevel = LogLevel.INFO, string exceptionDetails = "")
    {
        try
        {
            // Connection failures repeat on every retry; only the first of a window is written and
            // the dedup flush writes one summary row for the rest.
            if (component == LogComponent.CONNECTION && logLevel >= LogLevel.WARN
                && ConnectionLogDedup.Evaluate(message, sessionId).Suppress)
                return;

            var json = JsonSerializer.Serialize(LogMessage.FromText(message ?? "").Parts);
            DatabaseLogService.LogSystemMessage(component, json, sessionId ?? "", logLevel, exceptionDetails ?? "");
        }
        catch
        {
            // Logging never breaks the caller.
        }
    }

    /// <summary>
    /// Plain: the parts' text, protocol control characters named. Rich: the same, HTML-escaped,
    /// each part in a span whose class names its type. Compact: one shortened line with spans.
    /// Raw: the contents unchanged.
    /// </summary>
    public static string FormatLogMessage(LogMessage message, FormatStyle style = FormatStyle.Rich)
    {
        if (message?.Parts == null || message.Parts.Count == 0) return "";
        if (style == FormatStyle.Raw) return string.Concat(message.Parts.Select(p => p.Content));

        var sb = new StringBuilder();
        foreach (var part in message.Parts)
        {
            var text = IsProtocol(part.Type) ? NameControls(part.Content ?? "") : part.Content ?? "";
            if (style == FormatStyle.Compact)
            {
                text = text.Replace("\r", " ").Replace("\n", " ");
                if (text.Length > 120) text = text[..117] + "...";
            }
            if (sb.Length > 0) sb.Append(style == FormatStyle.Compact ? " " : "\n");
            if (style == FormatStyle.Plain)
                sb.Append(text);
            else
                sb.Append("<span class=\"log-").Append(part.Type.ToString().ToLowerInvariant()).Append("\">")
                  .Append(WebUtility.HtmlEncode(text)).Append("</span>");
        }
        return sb.ToString();
    }

    /// <summary>The only cache behind the logger is the system log minimum level.</summary>
    public static void ResetLogCache() => DatabaseLogService.ReloadMinimumLogLevel();

    /// <summary>The LogDeviceErrors setting was removed (migration 20240204): always on.</summary>
    public static bool LogDeviceErrors() => true;

    /// <summary>The LogLIS setting was removed (migration 20240204): always on.</summary>
    public static bool LogLIS() => true;

    private static bool IsProtocol(MessagePartType type) =>
        type is MessagePartType.PROTOCOL_ASTM or MessagePartType.PROTOCOL_HL7 or MessagePartType.RAW_PROTOCOL or MessagePartType.BINARY;

    private static string NameControls(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (!ControlNames.TryGetValue(c, out var name)) sb.Append(c);
            else sb.Append(name).Append(c == '\r' ? "\n" : "");
        }
        return sb.ToString();
    }
}
