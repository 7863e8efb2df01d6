/*
 * Holds the options for backup validation: --path names the .zip or .db file and defaults to
 * empty, and --result-file, when set, receives the JSON verdict, while the output format comes
 * from PelreToSettings.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

public class BackupValidateCommandSettings : PelreToSettings
{
    [CommandOption("--path")]
    [Description("Path to the backup file (.zip or .db) to validate")]
    public string Path { get; set; } = "";

    [CommandOption("--result-file")]
    [Description("Write structured JSON result to this file")]
    public string? ResultFile { get; set; }
}
