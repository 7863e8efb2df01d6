using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Settings for the install restore command.
/// </summary>
public class RestoreCommandSettings : PelreToSettings
{
    /// <summary>
    /// Path to the backup file (.zip or .db).
    /// </summary>
    [CommandOption("--from")]
    [Description("Path to the backup file (.zip or .db) to restore")]
    public string From { get; set; } = "";

    /// <summary>
    /// Installation directory.
    /// </summary>
    [CommandOption("--install-dir")]
    [Description("Installation directory")]
    public string? InstallDir { get; set; }

    /// <summary>
    /// Service name.
    /// </summary>
    [CommandOption("--service-name")]
    [Description("Service name")]
    public string? ServiceName { get; set; }

    /// <summary>
    /// Path to write structured JSON result.
    /// </summary>
    [CommandOption("--result-file")]
    [Description("Write structured JSON result to this file")]
    public string? ResultFile { get; set; }
}
