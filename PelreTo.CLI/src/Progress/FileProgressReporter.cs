/*
 * Writes progress events as compact camelCase JSON objects, one per line, to a file opened at
 * construction. Each report builds a dictionary from step, status and the caller's details, then
 * writes it through a writer that flushes every line, so a reader polling the file sees each entry
 * as soon as it is reported.
 */
using PelreTo.Operations;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PelreTo.CLI.Progress
{
    /// <summary>
    /// File-based progress reporter for Web UI.
    /// Writes JSONL progress to a temp file that can be polled by SignalR hub.
    /// </summary>
    public class FileProgressReporter : IProgressReporter, System.IDisposable
    {
        private readonly StreamWriter _writer;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public FileProgressReporter(string filePath)
        {
            // FileMode.Create empties any file already at this path, and FileShare.ReadWrite lets
            // other processes open it while this writer holds it.
            var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(stream, System.Text.Encoding.UTF8) { AutoFlush = true };
        }

        public void ReportStep(string stepName, string status, object? details = null)
        {
            var entry = BuildEntry(stepName, status, details);
            _writer.WriteLine(JsonSerializer.Serialize(entry, JsonOptions));
        }

        public void ReportProgress(string stepName, int progressPercent, object? details = null)
        {
            var entry = BuildEntry(stepName, "in_progress", details);
            // This is set after the details merge, so the percent replaces any "progress" key that
            // came from details.
            entry["progress"] = progressPercent;
            _writer.WriteLine(JsonSerializer.Serialize(entry, JsonOptions));
        }

        private static Dictionary<string, object> BuildEntry(string step, string status, object? details)
        {
            var dict = new Dictionary<string, object>
            {
                ["step"] = step,
                ["status"] = status
            };

            if (details != null)
            {
                // Details are copied over step and status, so a details key named "status"
                // replaces the status passed in.
                foreach (var prop in ObjectToDictionary(details))
                {
                    dict[prop.Key] = prop.Value;
                }
            }

            return dict;
        }

        private static Dictionary<string, object> ObjectToDictionary(object obj)
        {
            if (obj is Dictionary<string, object> dict)
                return dict;

            // Other objects make a JSON round trip with camelCase names, so new { FileCount = 3 }
            // gives the key fileCount. A value that is not a JSON object, such as 42, makes the
            // deserialize throw and becomes { details: "42" }.
            try
            {
                var json = JsonSerializer.Serialize(obj, JsonOptions);
                return JsonSerializer.Deserialize<Dictionary<string, object>>(json, JsonOptions)
                       ?? new Dictionary<string, object>();
            }
            catch
            {
                return new Dictionary<string, object> { ["details"] = obj.ToString() ?? "" };
            }
        }

        public void Dispose()
        {
            _writer?.Dispose();
        }
    }
}
