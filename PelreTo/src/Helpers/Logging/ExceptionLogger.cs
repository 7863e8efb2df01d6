/*
 * Turns an exception into one EXCEPTION log part, serializes it to JSON and writes it through
 * DatabaseLogService at ERROR level. The full LogException overload gathers exception and caller
 * metadata, adds caller-supplied context, and renders the text with the recursive FormatException.
 * The specialized methods only build a context dictionary for their area and pass it to that
 * overload. Because they call it themselves, the caller-info attributes record the wrapper's own
 * name and file rather than the original call site. LogLISConnectionException also writes a second
 * row with the exception's own log string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using PelreTo.Services;
using PelreTo.Enums.Logging;
using PelreTo.Models.Logging;
using PelreTo.LisLayer.Exceptions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PelreTo.Helpers.Logging;

/// <summary>
/// Centralized exception logging helper that formats exception details for database storage.
/// Provides consistent error tracking with context information.
/// </summary>
public static class ExceptionLogger
{
    public static void LogException(
        string component, 
        Exception ex, 
        string sessionId = "",
        Dictionary<string, string>? context = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        // Everything runs inside this try, so any failure is swallowed and nothing is logged. That
        // includes a null ex, which throws at ex.GetType().
        try
        {
            var metadata = new Dictionary<string, string>
            {
                ["ExceptionType"] = ex.GetType().FullName ?? ex.GetType().Name,
                ["Source"] = ex.Source ?? "Unknown",
                ["HResult"] = ex.HResult.ToString(),
                ["TargetSite"] = ex.TargetSite?.ToString() ?? "Unknown",
                ["CallerMember"] = memberName,
                ["CallerFile"] = Path.GetFileName(sourceFilePath),
                ["CallerFilePath"] = sourceFilePath,
                ["CallerLine"] = sourceLineNumber.ToString(),
                ["Timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            };
            
            // Add context if provided
            if (context != null)
            {
                foreach (var kvp in context)
                {
                    // Built-in keys win over context keys. For example, the ExceptionType that
                    // LogLISConnectionException sets to the short type name is dropped, because
                    // metadata already holds the full type name under that key.
                    if (!metadata.ContainsKey(kvp.Key))
                    {
                        metadata[kvp.Key] = kvp.Value;
                    }
                }
            }
            
            var logMessage = new LogMessage
            {
                Parts = new List<LogMessagePart>
                {
                    new LogMessagePart
                    {
                        // All exception detail is packed into a single part: the formatted text
                        // goes in Content and the key/value details go in Metadata.
                        Type = MessagePartType.EXCEPTION,
                        Content = FormatException(ex),
                        Metadata = metadata
                    }
                }
            };
            
            // Generate sessionId if not provided
            if (string.IsNullOrEmpty(sessionId))
            {
                // Uses the raw component before the SYSTEM fallback below. "EVALUATOR" gives
                // "EVALUATOR_" plus the current Unix seconds, while a null component gives "_"
                // plus the seconds.
                sessionId = $"{component}_{DateTimeOffset.Now.ToUnixTimeSeconds()}";
            }
            
            var jsonMessage = JsonSerializer.Serialize(logMessage.Parts);
            // The complete ex.ToString() goes in the last argument, alongside the formatted JSON.
            DatabaseLogService.LogSystemMessage(
                (component ?? "SYSTEM").ParseLogComponent(),
                jsonMessage,
                sessionId,
                LogLevel.ERROR,
                ex.ToString()
            );
        }
        catch
        {
            // Fail silently to prevent cascading failures in exception logging
        }
    }
    
    /// <summary>
    /// Formats exception details with full inner exception chain and stack trace.
    /// </summary>
    private static string FormatException(Exception ex, int depth = 0)
    {
        var sb = new StringBuilder();
        // Two spaces per nesting level, so the second inner exception (depth 2) is indented four
        // spaces.
        var indent = new string(' ', depth * 2);
        
        // Header for first exception
        if (depth == 0)
        {
            sb.AppendLine($"❌ {ex.GetType().Name}");
            sb.AppendLine($"   {ex.Message}");
        }
        else
        {
            sb.AppendLine($"{indent}↳ Inner Exception #{depth}: {ex.GetType().Name}");
            sb.AppendLine($"{indent}  {ex.Message}");
        }
        
        // Stack trace
        if (!string.IsNullOrEmpty(ex.StackTrace))
        {
            sb.AppendLine();
            sb.AppendLine($"{indent}Stack Trace:");
            // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF line endings from
            // producing blank lines. Each frame is then trimmed and re-indented at the current
            // depth.
            var lines = ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                sb.AppendLine($"{indent}  {line.Trim()}");
            }
        }
        
        // Exception data
        if (ex.Data.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"{indent}Additional Data:");
            foreach (var key in ex.Data.Keys)
            {
                sb.AppendLine($"{indent}  {key}: {ex.Data[key]}");
            }
        }
        
        // Inner exception (recursive)
        if (ex.InnerException != null)
        {
            sb.AppendLine();
            if (depth == 0)
            {
                // The separator appears only between the outermost exception and its first inner
                // one. Deeper levels are told apart by indentation alone.
                sb.AppendLine("═══════════════════════════════════════════════════════════════");
            }
            // Follows the InnerException chain one level at a time. For an AggregateException this
            // property yields only the first inner exception.
            sb.AppendLine(FormatException(ex.InnerException, depth + 1));
        }
        
        return sb.ToString();
    }

    
    /// <summary>
    /// Simple convenience method for logging exceptions without additional context.
    /// </summary>
    public static void LogException(string component, Exception ex, string sessionId = "")
    {
        // Passing four arguments binds to the full overload. Its caller-info parameters therefore
        // receive this method's name and this file.
        LogException(component, ex, sessionId, null);
    }
    
    /// <summary>
    /// Specialized method for logging exceptions in the evaluator service with device/session context.
    /// </summary>
    public static void LogEvaluatorException(
        Exception ex, 
        string deviceName, 
        string sampleId, 
        string sessionId, 
        string operation = "")
    {
        // Empty strings are still stored, so these keys always appear in the metadata even when
        // blank.
        var context = new Dictionary<string, string>
        {
            ["DeviceName"] = deviceName,
            ["SampleId"] = sampleId,
            ["Operation"] = operation
        };
        
        LogException("EVALUATOR", ex, sessionId, context);
    }
    
    /// <summary>
    /// Specialized method for logging exceptions in the LIS API service.
    /// </summary>
    public static void LogLISException(
        Exception ex, 
        string operation,
        string sampleId = "",
        string sessionId = "")
    {
        var context = new Dictionary<string, string>
        {
            ["Operation"] = operation,
            ["SampleId"] = sampleId
        };
        
        LogException("LIS_API", ex, sessionId, context);
    }
    
    /// <summary>
    /// Specialized method for logging LIS connection exceptions with connection type and target details.
    /// Automatically captures connection-specific metadata from LIS exception types.
    /// </summary>
    public static void LogLISConnectionException(
        LISConnectionException ex, 
        string operation,
        string deviceName = "",
        string sampleId = "",
        string sessionId = "")
    {
        var context = new Dictionary<string, string>
        {
            ["Operation"] = operation,
            ["ExceptionType"] = ex.GetType().Name
        };
        
        // Unlike the other wrappers, device and sample are added only when non-empty.
        if (!string.IsNullOrEmpty(deviceName))
            context["DeviceName"] = deviceName;
            
        if (!string.IsNullOrEmpty(sampleId))
            context["SampleId"] = sampleId;

        // Only the first matching case applies. Any other LISConnectionException subtype gets no
        // ConnectionType entry.
        switch (ex)
        {
            case LISHttpException httpEx:
                context["ConnectionType"] = "HTTP";
                context["HttpStatusCode"] = httpEx.HttpStatusCode.ToString();
                context["HttpMethod"] = httpEx.HttpMethod;
                context["Url"] = httpEx.Url;
                context["RequestId"] = httpEx.RequestId;
                context["AttemptNumber"] = httpEx.AttemptNumber.ToString();
                break;
            case LISSqlException sqlEx:
                context["ConnectionType"] = "SQL";
                context["Server"] = sqlEx.Server;
                context["Database"] = sqlEx.Database;
                if (sqlEx.SqlErrorNumber.HasValue)
                    context["SqlErrorNumber"] = sqlEx.SqlErrorNumber.Value.ToString();
                break;
            case LISConfigurationException:
                context["ConnectionType"] = "Configuration";
                break;
        }
        
        // If sessionId is empty, the generated id stays local to LogException. The details row
        // below is then written with the empty value and shares no id with this row.
        LogException("LIS_API", ex, sessionId, context);
        
        var detailsMessage = ex.ToLogString();
        // The second row under LIS_DETAILS is written only when ToLogString returns text.
        if (!string.IsNullOrEmpty(detailsMessage))
        {
            Logger.LogSystem(
                LogComponent.LIS_DETAILS,
                detailsMessage,
                sessionId,
                LogLevel.ERROR
            );
        }
    }
    
    /// <summary>
    /// Specialized method for logging exceptions in database operations.
    /// </summary>
    public static void LogDatabaseException(
        Exception ex,
        string operation,
        string tableName = "",
        string sessionId = "")
    {
        // TableName is recorded even when left at its empty default.
        var context = new Dictionary<string, string>
        {
            ["Operation"] = operation,
            ["TableName"] = tableName
        };
        
        LogException("DATABASE", ex, sessionId, context);
    }
}
