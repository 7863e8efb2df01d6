/*
 * Sends command output to stdout and errors to stderr, as JSON or plain text, keeping the chosen
 * format and installer mode as instance state. JSON is the default until SetFormat runs. In
 * installer mode SetFormat is ignored and WriteError and WritePrivilegeError emit structured JSON
 * errors with a category.
 */
namespace PelreTo.CLI.Output;

public class OutputFormatter : IOutputFormatter
{
    public bool IsJson { get; set; } = true;
    public bool IsInstallerMode { get; private set; }

    public void WriteSuccess(string message, object? data = null)
    {
        if (IsJson)
        {
            // Without data, the message becomes the payload, e.g. "Done" gives a data field
            // holding the string "Done".
            Console.WriteLine(JsonResultFormatter.FormatSuccess(data ?? message));
        }
        else
        {
            // In text mode the data's properties print first, then any non-empty message on its
            // own line.
            if (data != null)
            {
                Console.WriteLine(TextResultFormatter.FormatSuccess(data));
                if (!string.IsNullOrEmpty(message))
                    Console.WriteLine(message);
            }
            else
            {
                Console.WriteLine(message ?? "OK");
            }
        }
    }

    public void WriteError(string error, string message, int exitCode = 1)
    {
        // Installer mode turns plain errors into structured ones, deriving the category from the
        // exit code.
        if (IsInstallerMode)
        {
            var cliError = MapToCliError(error, message, exitCode);
            WriteStructuredError(cliError);
            return;
        }

        if (IsJson)
        {
            Console.Error.WriteLine(JsonResultFormatter.FormatError(error, message, exitCode));
        }
        else
        {
            Console.Error.WriteLine(TextResultFormatter.FormatError(error, message));
        }
    }

    public void WriteStructuredError(CliError error)
    {
        if (IsJson || IsInstallerMode)
        {
            Console.Error.WriteLine(JsonResultFormatter.FormatStructuredError(error));
        }
        else
        {
            Console.Error.WriteLine(TextResultFormatter.FormatStructuredError(error));
        }
    }

    public void WritePrivilegeError()
    {
        if (IsInstallerMode)
        {
            var error = new CliError("ELEVATED_PRIVILEGES_REQUIRED", ErrorCategory.Privilege, "This command requires administrator/root privileges. Run as administrator (Windows) or with sudo (Linux).", 5);
            WriteStructuredError(error);
        }
        else if (IsJson)
            Console.Error.WriteLine(JsonResultFormatter.FormatPrivilegeError());
        else
            Console.Error.WriteLine(TextResultFormatter.FormatPrivilegeError());
    }

    public void SetFormat(string format)
    {
        if (IsInstallerMode)
        {
            return;
        }
        // Any value other than exactly "text" selects JSON, so "TEXT" and "yaml" both give JSON.
        IsJson = format != "text";
    }

    public void SetInstallerMode(bool enabled)
    {
        IsInstallerMode = enabled;
    }

    /// <summary>
    /// Maps exit code 2 to license, 3 to service, 4 to config, 5 to prerequisites and anything else
    /// to general; the code is upper-cased, so webui_build_failed becomes WEBUI_BUILD_FAILED.
    /// </summary>
    private static CliError MapToCliError(string error, string message, int exitCode)
    {
        return new CliError(
            Code: error.ToUpperInvariant(),
            Category: exitCode switch
            {
                3 => ErrorCategory.Service,
                2 => ErrorCategory.License,
                4 => ErrorCategory.Config,
                5 => ErrorCategory.Prerequisites,
                _ => ErrorCategory.General
            },
            Message: message,
            ExitCode: exitCode);
    }
}
