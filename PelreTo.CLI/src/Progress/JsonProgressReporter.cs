/*
 * Writes each progress event to standard output as one compact camelCase JSON object per line,
 * built from step, status, an optional percent and the caller's details. It flushes after every
 * line so that a process reading the output gets each event at once.
 */
using PelreTo.Operations;
using System.Collections.Generic;
using System.Text.Json;

namespace PelreTo.CLI.Progress
{
    /// <summary>
    /// Progress reporter that outputs JSON Lines format to stdout.
    /// Each progress event is a single JSON object on its own line.
    /// </summary>
    public class JsonProgressReporter : IProgressReporter
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public void ReportStep(string stepName, string status, object? details = null)
        {
            var entry = new Dictionary<string, object>
            {
                ["step"] = stepName,
                ["status"] = status
            };

            if (details != null)
            {
                // Details keys overwrite entries that already exist under the same name, so a
                // "step" key in details replaces stepName.
                foreach (var prop in ObjectToDictionary(details))
                {
                    entry[prop.Key] = prop.Value;
                }
            }

            System.Console.WriteLine(JsonSerializer.Serialize(entry, JsonOptions));
            System.Console.Out.Flush();
        }

        public void ReportProgress(string stepName, int progressPercent, object? details = null)
        {
            var entry = new Dictionary<string, object>
            {
                ["step"] = stepName,
                ["status"] = "in_progress",
                ["progress"] = progressPercent
            };

            if (details != null)
            {
                // Here progress is set before the merge, so a "progress" key in details replaces
                // progressPercent, unlike in the file reporter.
                foreach (var prop in ObjectToDictionary(details))
                {
                    entry[prop.Key] = prop.Value;
                }
            }

            System.Console.WriteLine(JsonSerializer.Serialize(entry, JsonOptions));
            System.Console.Out.Flush();
        }

        private static Dictionary<string, object> ObjectToDictionary(object obj)
        {
            // A passed dictionary is returned as is, and its keys are written unchanged because
            // PropertyNamingPolicy does not rename dictionary keys. Other objects get camelCase
            // names from the round trip, and anything that cannot become a JSON object falls back
            // to its ToString under "details".
            if (obj is Dictionary<string, object> dict)
                return dict;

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
    }
}
