using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace PelreTo.Evaluators
{
    /// <summary>
    /// Type sets how a saved value is read back: "checkbox" as bool, "number" as int, anything else
    /// as string. LegacyKey is a dot-separated path into older saved JSON.
    /// </summary>
    public record ExtraOptionField
    {
        // Core fields
        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public object? Value { get; init; }

        // Optional fields
        public List<string>? Options { get; init; }
        public int? Min { get; init; }
        public int? Max { get; init; }
        public string? DisableWhen { get; init; }
        public string? LegacyKey { get; init; }
    }


    public static class ExtraOptionsHelper
    {
        /// <summary>
        /// Returns true if the evaluator has a static GetSchema method.
        /// </summary>
        public static bool HasExtraOptions(Type evaluatorType)
        {
            return StaticSchemaReflectionHelper.HasInterface(typeof(IHasExtraOptions), evaluatorType);
        }


        /// <summary>
        /// Returns the complete schema for the evaluator, including its UI options.
        /// </summary>
        public static EvaluatorSchema? GetSchema(Type evaluatorType)
        {
            return StaticSchemaReflectionHelper.GetOrAddSchema(evaluatorType, t =>
            {
                var iface = typeof(IHasExtraOptions);

                if (!iface.IsAssignableFrom(t)) return null;

                // The type must expose public static SettingKeyPrefix and GetSchema members. If
                // either is missing, the null-forgiving calls throw.
                string prefix = (string)t.GetProperty(nameof(IHasExtraOptions.SettingKeyPrefix),
                                                      System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
                var fields = (List<ExtraOptionField>)t.GetMethod(nameof(IHasExtraOptions.GetSchema),
                                                  System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!;

                return new EvaluatorSchema(t.Name, prefix, fields);
            });
        }
    }

    public record EvaluatorSchema(
        string EvaluatorName,
        string SettingKeyPrefix,
        List<ExtraOptionField> Fields
    );

    internal static class StaticSchemaReflectionHelper
    {
        /// <summary>
        /// Both schema helpers share this cache, keyed by evaluator type and schema type (an
        /// evaluator may have both schemas). Null results are stored too, so a type without the
        /// interface is checked only once.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, Type), object?> _cache = new();


        public static bool HasInterface(Type interfaceType, Type evaluatorType)
        {
            return interfaceType.IsAssignableFrom(evaluatorType);
        }


        public static TSchema? GetOrAddSchema<TSchema>(
            Type evaluatorType,
            Func<Type, TSchema?> factory)
        {
            // Under contention the factory may run more than once, but only one result is kept.
            return (TSchema?)_cache.GetOrAdd((evaluatorType, typeof(TSchema)), _ => factory(evaluatorType));
        }
    }

}
