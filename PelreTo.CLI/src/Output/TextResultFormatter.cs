/*
 * Renders results and errors as human-readable text. Generic objects become one "Name: value" line
 * per property, and errors get an ERROR header followed by an indented message. A few helpers
 * format port checks, port scans, service status and health-check reports.
 */
namespace PelreTo.CLI.Output;

public static class TextResultFormatter
{
    public static string FormatSuccess(object? data)
    {
        if (data == null) return "OK";

        var type = data.GetType();
        // Value types and strings print through ToString, e.g. 42 gives "42"; only class instances
        // are expanded into properties.
        if (!type.IsClass || type == typeof(string))
        {
            return data.ToString() ?? "OK";
        }

        // Indexers are skipped because GetValue would need index arguments; an anonymous object
        // with hasPermissions set to true prints as "hasPermissions: True".
        var properties = type.GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToArray();
        if (properties.Length == 0) return data.ToString() ?? "OK";

        var sb = new System.Text.StringBuilder();
        foreach (var prop in properties)
        {
            sb.AppendLine($"{prop.Name}: {prop.GetValue(data)}");
        }
        // TrimEnd drops the final newline, since callers print the result with WriteLine.
        return sb.ToString().TrimEnd();
    }

    public static string FormatError(string error, string message)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"ERROR: {error}");
        sb.AppendLine($"  {message}");
        return sb.ToString();
    }

    public static string FormatStructuredError(CliError cliError)
    {
        var sb = new System.Text.StringBuilder();
        // Produces a header such as "ERROR [Privilege] ELEVATED_PRIVILEGES_REQUIRED (exit 5)".
        sb.AppendLine($"ERROR [{cliError.Category}] {cliError.Code} (exit {cliError.ExitCode})");
        sb.AppendLine($"  {cliError.Message}");
        if (!string.IsNullOrEmpty(cliError.Details))
            sb.AppendLine($"  Details: {cliError.Details}");
        return sb.ToString();
    }

    public static string FormatPrivilegeError()
    {
        return "ERROR: This command requires administrator/root privileges.\n" +
               "  Run as administrator (Windows) or with sudo (Linux).";
    }

    public static string FormatPortCheck(int port, bool available)
    {
        return available ? $"Port {port}: Available" : $"Port {port}: In use";
    }

    public static string FormatPortScan(int startPort, int endPort, List<int> availablePorts)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Port scan {startPort}-{endPort}: {availablePorts.Count} available ports");
        // At most 20 ports are listed, e.g. 25 available ports print the first 20 followed by "...
        // and 5 more".
        if (availablePorts.Count <= 20)
        {
            foreach (var p in availablePorts)
                sb.AppendLine($"  {p}");
        }
        else
        {
            foreach (var p in availablePorts.Take(20))
                sb.AppendLine($"  {p}");
            sb.AppendLine($"  ... and {availablePorts.Count - 20} more");
        }
        return sb.ToString();
    }

    public static string FormatServiceStatus(string status, string serviceName)
    {
        return $"Service '{serviceName}': {status}";
    }

    public static string FormatHealthCheck(Dictionary<string, object> checks)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Health Check Results:");
        // The separator is forty dashes, and entries follow the dictionary's enumeration order.
        sb.AppendLine(new string('-', 40));
        foreach (var check in checks)
        {
            sb.AppendLine($"  {check.Key}: {check.Value}");
        }
        return sb.ToString();
    }
}
