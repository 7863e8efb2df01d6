/*
 * Builds the per-test options UI schema for evaluator types that implement
 * ITestExtraOptionsSchema, and can fill in values from a test's stored JSON. The static field list
 * is fetched by reflection once per type and kept in the shared cache. Merging makes new records
 * with `with`, so the cached field records are never changed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace PelreTo.Evaluators
{
    public static class TestExtraOptionsSchemaHelper
    {
        /// <summary>
        /// Returns true if the test type has a static GetTestOptionsSchema method.
        /// </summary>
        public static bool HasTestOptions(Type evaluatorType)
        {
            return StaticSchemaReflectionHelper.HasInterface(typeof(ITestExtraOptionsSchema), evaluatorType);
        }


        /// <summary>
        /// Returns the UI schema with current values pre-populated.
        /// currentJson is the raw ExtraOptions string for the test.
        /// </summary>
        public static List<ExtraOptionField>? GetSchema(Type evaluatorType, string? currentJson = null)
        {
            var schema = StaticSchemaReflectionHelper.GetOrAddSchema(evaluatorType, t =>
            {
                var iface = typeof(ITestExtraOptionsSchema);

                if (!iface.IsAssignableFrom(t)) return null;

                return (List<ExtraOptionField>)t.GetMethod(nameof(ITestExtraOptionsSchema.GetTestOptionsSchema),
                                                  System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!;
            });

            // With no JSON, the cached list itself is returned and shared with every such caller.
            if (schema == null || currentJson == null) return schema;

            return MergeValues(schema, currentJson);
        }


        private static List<ExtraOptionField> MergeValues(List<ExtraOptionField> fields, string currentJson)
        {
            Dictionary<string, object>? parsed = null;
            // Malformed JSON is ignored, which leaves parsed null, so the fields keep their schema
            // defaults.
            try
            {
                parsed = JsonSerializer.Deserialize<Dictionary<string, object>>(currentJson);
            }
            catch
            {
            }

            if (parsed == null || parsed.Count == 0)
                return fields;

            return fields.Select(f =>
            {
                object? stored = ResolveStoredValue(parsed, f.Key, f.LegacyKey);
                if (stored == null) return f;

                // System.Text.Json gives object-typed values as JsonElement, so each is converted
                // by field type. For example, stored true on a checkbox becomes bool true, and 5
                // on a number becomes int 5.
                return f.Type switch
                {
                    "checkbox" => f with
                    {
                        Value = stored is JsonElement b ? b.GetBoolean() : (object?)stored
                    },
                    "number" => f with
                    {
                        Value = stored is JsonElement n ? n.GetInt32() : (object?)stored
                    },
                    _ => f with
                    {
                        Value = stored is JsonElement s ? s.GetString() : stored?.ToString()
                    }
                };
            }).ToList();
        }


        /// <summary>
        /// Reads a stored value from either the new flat key or the legacy nested path.
        /// </summary>
        private static object? ResolveStoredValue(
            Dictionary<string, object> parsed,
            string key,
            string? legacyKey)
        {
            // The flat key wins. A missing key or a null value there falls through to the legacy
            // path.
            if (parsed.TryGetValue(key, out var v) && v != null)
                return v;

            if (string.IsNullOrEmpty(legacyKey))
                return null;

            object? current = parsed;
            // A legacy path "a.b" looks up "a" in the top-level dictionary, then property "b"
            // inside the JsonElement found there.
            foreach (var part in legacyKey.Split('.'))
            {
                current = TryGetMember(current, part);
                if (current == null) return null;
            }

            return current;
        }


        private static object? TryGetMember(object? container, string member)
        {
            if (container is Dictionary<string, object> dict)
                return dict.TryGetValue(member, out var v) ? v : null;

            // Arrays, strings and other non-object elements end the walk with null.
            if (container is JsonElement je && je.ValueKind == JsonValueKind.Object)
                return je.TryGetProperty(member, out var p) ? p : null;

            return null;
        }
    }
}
