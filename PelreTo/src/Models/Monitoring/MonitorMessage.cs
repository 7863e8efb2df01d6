/*
 * Carries one device or session event to the monitoring view and renders it as a single line for a
 * console. The factory methods fill the device name, text, optional session id and the current
 * local time. FormatForDisplay then prefixes the time of day and swaps protocol control characters
 * for bracketed names, so a raw frame prints on one readable line.
 */
using System;
using System.Collections.Generic;

namespace PelreTo.Models.Monitoring
{
    /// <summary>
    /// Represents a message sent to the monitoring UI
    /// </summary>
    public class MonitorMessage
    {
        public string DeviceName { get; set; } = "";
        /// <summary>
        /// The factories default this to an empty string, so a message built through them never has
        /// a null session id.
        /// </summary>
        public string SessionId { get; set; } = "";
        public MonitorMessageType Type { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// A message built without a factory keeps DateTime.MinValue here, which displays as
        /// [00:00:00].
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// None of the factories set this, so it stays null unless a caller assigns it directly.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }

        /// <summary>
        /// Quick factory methods for common message types
        /// </summary>
        public static MonitorMessage Info(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.INFO, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        public static MonitorMessage Success(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.INFO, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        public static MonitorMessage Error(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.ERROR, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        public static MonitorMessage Warning(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.WARNING, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        public static MonitorMessage Device(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.INFO, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        public static MonitorMessage Lis(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.INFO, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        public static MonitorMessage Session(string deviceName, string message, string sessionId = "") =>
            new() { Type = MonitorMessageType.INFO, DeviceName = deviceName, Message = message, SessionId = sessionId, Timestamp = DateTime.Now };

        /// <summary>
        /// Returns formatted string for display in CLI with control character highlighting
        /// </summary>
        public string FormatForDisplay()
        {
            // Only the time of day is shown, in 24-hour form, so messages from different days can
            // carry the same stamp.
            var timestamp = Timestamp.ToString("HH:mm:ss");
            var cleanMessage = ConvertControlCharactersToReadable(Message);

            // For example, a message at 14:05:09 whose text is "\x06" renders as "[14:05:09]
            // <ACK>".
            return $"[{timestamp}] {cleanMessage}";
        }

        /// <summary>
        /// Converts control characters to readable representation
        /// </summary>
        private static string ConvertControlCharactersToReadable(string message)
        {
            // No replacement token contains a control character, so the order of the calls cannot
            // change the result; for example "\x02ABC\r\n" becomes "<STX>ABC<CR><LF>". Characters
            // not listed here, such as a tab, pass through unchanged.
            return message
                .Replace("\x01", "<SOH>")   // Start of Header
                .Replace("\x02", "<STX>")   // Start of Text  
                .Replace("\x03", "<ETX>")   // End of Text
                .Replace("\x04", "<EOT>")   // End of Transmission
                .Replace("\x05", "<ENQ>")   // Enquiry
                .Replace("\x06", "<ACK>")   // Acknowledgment
                .Replace("\x15", "<NAK>")   // Negative Acknowledgment
                .Replace("\x17", "<ETB>")   // End of Transmission Block
                .Replace("\n", "<LF>")    // Line Feed
                .Replace("\r", "<CR>")    // Carriage Return
                .Replace("\x0B", "<VT>")    // Vertical Tab
                .Replace("\x1C", "<FS>");   // File Separator
        }

    }
}
