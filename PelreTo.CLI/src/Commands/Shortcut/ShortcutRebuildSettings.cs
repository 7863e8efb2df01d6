/*
 * Optional --install-dir for the rebuild. Null means the install manager's default directory is
 * used.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Shortcut;

public class ShortcutRebuildSettings : PelreToSettings
{
    [CommandOption("--install-dir")]
    [Description("Installation directory (default: OS default install path)")]
    public string? InstallDir { get; set; }
}
