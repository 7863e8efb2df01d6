/*
 * Builds log messages as lists of typed parts, with factories for plain text, a serialized object,
 * an ASTM or HL7 payload, or several ready parts. Only FromJson and FromProtocol can attach
 * metadata. The extension methods rebuild a message the same way, from deserialized parts, before
 * formatting it.
 */
using PelreTo.Enums.Logging;
using System.Text.Json;

namespace PelreTo.Models.Logging
{
    /// <summary>
    /// پیام لاگ - از ترکیب پارت‌ها
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// قسمت‌های پیام
        /// </summary>
        public List<LogMessagePart> Parts { get; set; } = new List<LogMessagePart>();

        /// <summary>
        /// ساخت LogMessage از متن ساده
        /// </summary>
        public static LogMessage FromText(string text)
        {
            return new LogMessage
            {
                Parts = new List<LogMessagePart>
                {
                    new LogMessagePart
                    {
                        Type = MessagePartType.TEXT,
                        Content = text
                    }
                }
            };
        }

        /// <summary>
        /// ساخت LogMessage از JSON
        /// </summary>
        public static LogMessage FromJson(object obj, string? schemaName = null)
        {
            // Uses default System.Text.Json options, so property names keep their C# casing; for
            // example new { Id = 5 } becomes {"Id":5}.
            var jsonContent = JsonSerializer.Serialize(obj);
            var part = new LogMessagePart
            {
                Type = MessagePartType.JSON_OBJECT,
                Content = jsonContent
            };

            // Metadata stays null when no schema name is given, or when it is empty; otherwise it
            // holds the single key "schema".
            if (!string.IsNullOrEmpty(schemaName))
            {
                part.Metadata = new Dictionary<string, string>
                {
                    { "schema", schemaName }
                };
            }

            return new LogMessage
            {
                Parts = new List<LogMessagePart> { part }
            };
        }

        /// <summary>
        /// ساخت LogMessage از پروتکل
        /// </summary>
        public static LogMessage FromProtocol(string protocol, string data, Dictionary<string, string>? metadata = null)
        {
            // ToUpper makes the match ignore case, so "astm" yields PROTOCOL_ASTM, while any other
            // name, such as "XML", throws before a message is built.
            var type = protocol.ToUpper() switch
            {
                "ASTM" => MessagePartType.PROTOCOL_ASTM,
                "HL7" => MessagePartType.PROTOCOL_HL7,
                _ => throw new ArgumentException($"Unknown protocol: {protocol}. Use 'ASTM' or 'HL7'.", nameof(protocol))
            };

            return new LogMessage
            {
                Parts = new List<LogMessagePart>
                {
                    new LogMessagePart
                    {
                        // The caller's dictionary is stored by reference, so later edits to it
                        // show up in this part.
                        Type = type,
                        Content = data,
                        Metadata = metadata
                    }
                }
            };
        }

        /// <summary>
        /// ساخت LogMessage با چند پارت
        /// </summary>
        public static LogMessage FromMultiple(params LogMessagePart[] parts)
        {
            // ToList copies the array, so changing the passed array afterwards leaves Parts
            // untouched; no arguments give an empty message.
            return new LogMessage
            {
                Parts = parts.ToList()
            };
        }
    }
}
