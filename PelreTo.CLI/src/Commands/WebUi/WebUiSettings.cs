using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.WebUi;

/// <summary>
/// Format comes from the shared base settings. The path options are optional; build, deploy and
/// status all take the source tree.
/// </summary>
public class WebUiSettings : PelreToSettings
{
    [CommandOption("--source-path")]
    [Description("Path to the PelreTo.Web source directory")]
    public string? SourcePath { get; set; }
}

public class WebUiDeploySettings : WebUiSettings
{
    [CommandOption("--target-path")]
    [Description("Target path for deploying wwwroot files")]
    public string? TargetPath { get; set; }
}

/// <summary>
/// This command takes only the source path and the shared base options.
/// </summary>
public class WebUiStatusSettings : WebUiSettings;
