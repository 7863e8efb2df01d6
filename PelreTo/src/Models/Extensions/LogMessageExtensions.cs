using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Models.Logging;
using System.Text.Json;

namespace PelreTo.Models.Extensions
{
    /// <summary>
    /// Extension methods برای DeviceLog - برای دسترسی آسان به پارت‌های پیام
    /// </summary>
    public static class DeviceLogExtensions
    {
        /// <summary>
        /// دریافت پارت‌های پیام از DeviceLog
        /// </summary>
        /// <param name="log">DeviceLog instance</param>
        /// <returns>لیست پارت‌های پیام</returns>
        public static List<LogMessagePart> GetMessageParts(this DeviceLog log)
        {
            // Any failure returns an empty list instead of throwing, so a corrupt stored value
            // shows up as a message with no parts.
            try
            {
                // Null, empty or whitespace-only JSON means the message has no parts and is not an
                // error.
                if (string.IsNullOrWhiteSpace(log.MessageContentJson))
                    return new List<LogMessagePart>();
                
                // A literal JSON "null" deserializes to null and is turned into an empty list
                // here.
                return JsonSerializer.Deserialize<List<LogMessagePart>>(log.MessageContentJson) ?? new List<LogMessagePart>();
            }
            catch
            {
                // Deserialization errors are swallowed without logging, so a bad record looks the
                // same as an empty one.
                return new List<LogMessagePart>();
            }
        }
        
        /// <summary>
        /// دریافت پیام فرمت شده از DeviceLog
        /// </summary>
        /// <param name="log">DeviceLog instance</param>
        /// <param name="style">سبک نمایش</param>
        /// <returns>پیام فرمت شده</returns>
        public static string GetFormattedMessage(this DeviceLog log, FormatStyle style = FormatStyle.Rich)
        {
            var parts = log.GetMessageParts();
            // Wraps the stored parts in a message so the shared formatter renders device and raw
            // logs the same way.
            var logMessage = new LogMessage { Parts = parts };
            return Logger.FormatLogMessage(logMessage, style);
        }
    }
    
    /// <summary>
    /// Extension methods برای RawLog - برای دسترسی آسان به پارت‌های پیام
    /// </summary>
    public static class RawLogExtensions
    {
        /// <summary>
        /// دریافت پارت‌های پیام از RawLog
        /// </summary>
        /// <param name="log">RawLog instance</param>
        /// <returns>لیست پارت‌های پیام</returns>
        public static List<LogMessagePart> GetMessageParts(this RawLog log)
        {
            try
            {
                // Same rule as for device logs: blank JSON means no parts.
                if (string.IsNullOrWhiteSpace(log.MessageContentJson))
                    return new List<LogMessagePart>();
                
                return JsonSerializer.Deserialize<List<LogMessagePart>>(log.MessageContentJson) ?? new List<LogMessagePart>();
            }
            catch
            {
                // Same fallback as for device logs: errors yield an empty list rather than an
                // exception.
                return new List<LogMessagePart>();
            }
        }
        
        /// <summary>
        /// دریافت پیام فرمت شده از RawLog
        /// </summary>
        /// <param name="log">RawLog instance</param>
        /// <param name="style">سبک نمایش</param>
        /// <returns>پیام فرمت شده</returns>
        public static string GetFormattedMessage(this RawLog log, FormatStyle style = FormatStyle.Rich)
        {
            var parts = log.GetMessageParts();
            var logMessage = new LogMessage { Parts = parts };
            return Logger.FormatLogMessage(logMessage, style);
        }
    }
}
