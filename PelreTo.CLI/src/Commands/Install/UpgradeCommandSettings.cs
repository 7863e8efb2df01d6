using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Settings for the install upgrade command.
/// </summary>
public class UpgradeCommandSettings : PelreToSettings
{
    /// <summary>
    /// Path to source/published files.
    /// </summary>
    [CommandOption("--source-path")]
    [Description("Path to source/published files")]
    public string? SourcePath { get; set; }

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
    /// Version being upgraded to.
    /// </summary>
    [CommandOption("--version")]
    [Description("Version being upgraded to")]
    public string? Version { get; set; }

    /// <summary>
    /// Path to write structured JSON result.
    /// </summary>
    [CommandOption("--result-file")]
    [Description("Write structured JSON result to this file")]
    public string? ResultFile { get; set; }

    /// <summary>
    /// Create desktop shortcut (default: true).
    /// </summary>
    [CommandOption("--desktop-shortcut")]
    [DefaultValue(true)]
    [Description("Create desktop shortcut (default: true)")]
    public bool DesktopShortcut { get; set; } = true;

    /// <summary>
    /// Create Start Menu shortcut (default: true).
    /// </summary>
    [CommandOption("--start-menu-shortcut")]
    [DefaultValue(true)]
    [Description("Create Start Menu shortcut (default: true)")]
    public bool StartMenuShortcut { get; set; } = true;
}
