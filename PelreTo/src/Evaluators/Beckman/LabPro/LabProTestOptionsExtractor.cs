using System.Collections.Generic;
using System.Text.Json;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Evaluators.Beckman.LabPro;

/// <summary>
/// Typed result from parsing a test's ExtraOptions.
/// All three interpretation-text fields are optional (nullable).
/// InterpretationChannel defaults to "Systemic".
/// </summary>
public record LabProParsedOptions(
    string InterpretationChannel,   // "Systemic" | "Urine"
    string? SusceptibleText,
    string? IntermediateText,
    string? ResistantText
);

public static class LabProTestOptionsExtractor
{
    /// <summary>
    /// Extract the LabPro evaluator's known fields from a test's ExtraOptions JSON.
    /// Handles both flat keys (SusceptibleText, IntermediateText, ResistantText) and
    /// the nested InterpretationTexts dict.
    /// InterpretationChannel defaults to "Systemic" when absent.
    /// </summary>
    public static LabProParsedOptions Extract(TestData test)
    {
        // A null parse result is treated as no options, so the channel is "Systemic" and all texts
        // are null.
        var options = TestData.ParseExtraOptions(test.ExtraOptions)
                      ?? new Dictionary<string, object?>();

        var channel = StringFromDict(options, "InterpretationChannel") ?? "Systemic";
        // Only the exact, case-sensitive strings "Systemic" and "Urine" are kept; anything else,
        // such as "urine", falls back to "Systemic".
        if (channel != "Systemic" && channel != "Urine") channel = "Systemic";

        string? s = null, i = null, r = null;

        // Flat-key style:
        s = StringFromDict(options, "SusceptibleText");
        i = StringFromDict(options, "IntermediateText");
        r = StringFromDict(options, "ResistantText");

        // Nested-dict style:
        var nested = options.TryGetValue("InterpretationTexts", out var nestedVal)
                     && nestedVal is not null
            ? ObjectToDict(nestedVal)
            : null;
        if (nested is not null)
        {
            // Flat keys take precedence, and nested S/I/R only fill fields still null. A flat key
            // set to an empty string is not null, so it still blocks the nested value. With flat
            // SusceptibleText "Sens" and nested S "X", the result is "Sens".
            s ??= StringFromDict(nested, "S");
            i ??= StringFromDict(nested, "I");
            r ??= StringFromDict(nested, "R");
        }

        return new LabProParsedOptions(channel, s, i, r);
    }

    private static string? StringFromDict(Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var v) || v is null) return null;
        if (v is JsonElement el)
        {
            // Non-string JSON values come back as raw text, so the number 5 gives "5" and an
            // object gives its JSON text. JSON null and a missing key both give null.
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Null => null,
                _ => el.GetRawText()
            };
        }
        return v.ToString();
    }

    private static Dictionary<string, object?>? ObjectToDict(object obj)
    {
        if (obj is Dictionary<string, object?> d) return d;
        // A nested value is accepted only as a dictionary or a JSON object; any other shape
        // returns null, and the nested texts are then ignored.
        if (obj is JsonElement el && el.ValueKind == JsonValueKind.Object)
        {
            var dict = new Dictionary<string, object?>();
            foreach (var prop in el.EnumerateObject())
                dict[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()
                    : prop.Value.ToString();
            return dict;
        }
        return null;
    }
}
