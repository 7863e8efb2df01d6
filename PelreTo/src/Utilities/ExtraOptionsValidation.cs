/*
 * Checks submitted option values against a field schema. The result splits the input into accepted
 * values, each kept as its string form, and one error message per rejected key. Each entry is
 * looked up by key, turned into a string, then tested by the field's type, and the first failing
 * test records an error and skips that entry.
 */
namespace PelreTo.Utilities;

using System.Linq;

/// <summary>
/// Validates per-driver extra-option values against the driver's declared schema.
/// </summary>
public static class ExtraOptionsValidation
{
  public static (Dictionary<string, string> Values, Dictionary<string, string> Errors) ValidateValues(
    List<PelreTo.Evaluators.ExtraOptionField> schemaFields,
    Dictionary<string, object> values)
  {
    var validatedValues = new Dictionary<string, string>();
    var validationErrors = new Dictionary<string, string>();
    // Duplicate keys in the schema make ToDictionary throw. A schema field with no submitted value
    // yields neither a value nor an error.
    var schemaMap = schemaFields.ToDictionary(f => f.Key, f => f);

    foreach (var kv in values)
    {
      if (!schemaMap.TryGetValue(kv.Key, out var field))
      {
        validationErrors[kv.Key] = $"Unknown field '{kv.Key}'";
        continue;
      }

      // A null value becomes the empty string, which fails the checkbox and number checks and
      // passes text.
      var valueStr = kv.Value?.ToString() ?? "";
      switch (field.Type)
      {
        case "checkbox":
          if (!bool.TryParse(valueStr, out _))
          {
            validationErrors[kv.Key] = $"{field.Label} must be a boolean";
            continue;
          }
          break;
        case "number":
          // Parsing follows the current culture. For example, with Min 1 the value "0.5" parses
          // but fails the lower bound.
          if (!double.TryParse(valueStr, out var numVal))
          {
            validationErrors[kv.Key] = $"{field.Label} must be a number";
            continue;
          }
          if (field.Min.HasValue && numVal < field.Min.Value)
          {
            validationErrors[kv.Key] = $"{field.Label} must be at least {field.Min}";
            continue;
          }
          if (field.Max.HasValue && numVal > field.Max.Value)
          {
            validationErrors[kv.Key] = $"{field.Label} must be at most {field.Max}";
            continue;
          }
          break;
        case "select":
          // With a null option list, any string is accepted.
          if (field.Options != null && !field.Options.Contains(valueStr))
          {
            validationErrors[kv.Key] = $"{field.Label} must be one of: {string.Join(", ", field.Options)}";
            continue;
          }
          break;
        // Any unlisted type, not only "text", is accepted without a check.
        default: // "text"
          break;
      }

      if (!validationErrors.ContainsKey(kv.Key))
      {
        validatedValues[kv.Key] = valueStr;
      }
    }

    return (validatedValues, validationErrors);
  }
}
