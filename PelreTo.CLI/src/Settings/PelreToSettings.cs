using System.ComponentModel;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Settings;

/// <summary>
/// Base settings shared by all CLI commands.
/// </summary>
public class PelreToSettings : CommandSettings
{
    /// <summary>
    /// Output format: "json" for JSON output, "text" for human-readable text.
    /// </summary>
    [CommandOption("--format <json|text>")]
    [Description("Output format (default: json)")]
    [DefaultValue("json")]
    public string Format { get; set; } = "json";
}
