/*
 * Serializes command results and errors to indented camel-case JSON inside a few envelope shapes.
 * The two flat shapes carry a success flag, while the structured error nests all its fields under
 * an error object.
 */
using System.Text.Json;

namespace PelreTo.CLI.Output;

public static class JsonResultFormatter
{
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Format(object data)
    {
        return JsonSerializer.Serialize(data, _options);
    }

    public static string FormatError(string error, string message, int exitCode = 1)
    {
        var wrapper = new { success = false, error, message, exitCode };
        return JsonSerializer.Serialize(wrapper, _options);
    }

    /// <summary>
    /// Unlike FormatError, this envelope has no success flag, and the category is written as its
    /// enum name, e.g. "Privilege".
    /// </summary>
    public static string FormatStructuredError(CliError cliError)
    {
        var wrapper = new { error = new { code = cliError.Code, category = cliError.Category.ToString(), message = cliError.Message, exitCode = cliError.ExitCode, details = cliError.Details } };
        return JsonSerializer.Serialize(wrapper, _options);
    }

    /// <summary>
    /// OutputFormatter passes the message itself as data when it has no data object, so data may be
    /// a plain string.
    /// </summary>
    public static string FormatSuccess(object data)
    {
        var wrapper = new { success = true, data };
        return JsonSerializer.Serialize(wrapper, _options);
    }

    public static string FormatPrivilegeError()
    {
        var wrapper = new { success = false, error = "elevated_privileges_required", message = "This command requires administrator/root privileges. Run as administrator (Windows) or with sudo (Linux)." };
        return JsonSerializer.Serialize(wrapper, _options);
    }
}
