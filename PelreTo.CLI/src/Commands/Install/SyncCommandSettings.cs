using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Settings for the install sync command.
/// </summary>
public class SyncCommandSettings : PelreToSettings
{
    /// <summary>
    /// Installation directory.
    /// </summary>
    [CommandOption("--install-dir")]
    [Description("Installation directory (default: detected from registered metadata)")]
    public string? InstallDir { get; set; }

    /// <summary>
    /// Version to write into the metadata. Defaults to the CLI's compiled version.
    /// </summary>
    [CommandOption("--version")]
    [Description("Version to write (default: running binary version)")]
    public string? Version { get; set; }

    /// <summary>
    /// Path to write a structured JSON result.
    /// </summary>
    [CommandOption("--result-file")]
    [Description("Write structured JSON result to this file")]
    public string? ResultFile { get; set; }
}
