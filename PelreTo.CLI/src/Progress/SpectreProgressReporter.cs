/*
 * Shows installer step events on the console through Spectre.Console, turning step keys into
 * readable labels and statuses into colored icons. While a status context is attached, in-progress
 * steps only update its live text. Every other event prints a markup line, with optional details
 * flattened to key=value pairs. Progress calls redraw a 20-cell bar in place.
 */
using System.Text.Json;
using PelreTo.Operations;
using Spectre.Console;

namespace PelreTo.CLI.Progress;

public class SpectreProgressReporter : IProgressReporter
{
    /// <summary>
    /// Holds the live status display while one is attached; when null, in-progress steps print as
    /// lines like any other step.
    /// </summary>
    private StatusContext? _ctx;

    public void SetStatusContext(StatusContext ctx) => _ctx = ctx;
    public void ClearStatusContext() => _ctx = null;

    private static readonly Dictionary<string, string> StepLabels = new()
    {
        ["admin_check"] = "Checking administrator privileges",
        ["dotnet_check"] = "Checking .NET Runtime",
        ["port_read"] = "Reading port from configuration",
        ["port_check"] = "Checking port availability",
        ["service_stop"] = "Stopping existing service",
        ["service_delete"] = "Removing existing service",
        ["user_create"] = "Creating service user",
        ["file_copy"] = "Copying files",
        ["ownership_set"] = "Setting file ownership",
        ["config_write"] = "Writing configuration",
        ["registry_write"] = "Writing registry entries",
        ["shortcuts_create"] = "Creating shortcuts",
        ["service_create"] = "Creating service",
        ["service_recovery"] = "Configuring failure recovery",
        ["firewall_add"] = "Adding firewall rule",
        ["service_start"] = "Starting service",
        ["health_check"] = "Running health check",
        ["install_complete"] = "Installation complete",
        ["uninstall_complete"] = "Uninstallation complete",
        ["upgrade_complete"] = "Upgrade complete",
        ["backup_create"] = "Creating backups",
        ["db_integrity"] = "Checking database integrity",
        ["file_restore"] = "Restoring user data",
        ["config_verify"] = "Verifying configuration preservation",
        ["firewall_remove"] = "Removing firewall rule",
        ["registry_delete"] = "Removing registry entries",
        ["shortcuts_delete"] = "Removing shortcuts",
        ["files_delete"] = "Removing installation files",
        ["rollback"] = "Performing rollback"
    };

    public void ReportStep(string stepName, string status, object? details = null)
    {
        var label = StepLabels.GetValueOrDefault(stepName, stepName);

        // Any status other than completed, failed or warning, including in_progress, gets the aqua
        // dot; unknown step names keep their raw key as the label.
        var (icon, color) = status switch
        {
            "completed" => ("✔", "green"),
            "failed" => ("✘", "red"),
            "warning" => ("⚠", "yellow"),
            _ => ("●", "aqua")
        };

        if (_ctx != null && status == "in_progress")
        {
            _ctx.Status($"{label}...");
            return;
        }

        var detailStr = details != null ? FormatDetails(details) : null;

        if (detailStr != null)
        {
            // Details are escaped so that square brackets in them are not parsed as markup.
            AnsiConsole.MarkupLine($"[{color}]{icon}[/] {label} [{color}]{Markup.Escape(detailStr)}[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[{color}]{icon}[/] {label}");
        }
    }

    public void ReportProgress(string stepName, int progressPercent, object? details = null)
    {
        var label = StepLabels.GetValueOrDefault(stepName, stepName);
        // Each cell stands for 5 percent, rounded up, so 42% gives 9 filled cells and 11 empty
        // ones.
        var filled = (int)Math.Ceiling(progressPercent / 5.0);
        var empty = 20 - filled;
        var bar = new string('█', filled) + new string('░', empty);
        // The leading carriage return redraws the same console line, and the newline at 100% or
        // more leaves the finished bar in place.
        AnsiConsole.Markup($"\r  {label} [green]{bar}[/] {progressPercent}%  ");
        if (progressPercent >= 100)
            AnsiConsole.WriteLine();
    }

    /// <summary>
    /// Objects are round-tripped through JSON to read their top-level properties, so an object with
    /// port 8080 and name "api" gives "port=8080, name=api". String values lose their quotes, while
    /// nested values stay as raw JSON.
    /// </summary>
    private static string? FormatDetails(object details)
    {
        if (details is string s) return s;

        try
        {
            var json = JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = false });
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            // An object with no public properties serializes to {} and yields an empty string, so
            // the caller still prints the empty detail markup.
            if (dict == null || dict.Count == 0) return "";

            var parts = dict.Select(kv =>
            {
                var val = kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : kv.Value.ToString();
                return $"{kv.Key}={val}";
            });
            return string.Join(", ", parts);
        }
        catch
        {
            return details.ToString() ?? "";
        }
    }
}
