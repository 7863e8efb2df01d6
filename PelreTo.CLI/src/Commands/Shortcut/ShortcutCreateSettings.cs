/*
 * Options for shortcut creation: an optional install directory that falls back to the OS default
 * path, and --no-desktop, a flag that drops only the desktop shortcut.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Shortcut;

public class ShortcutCreateSettings : PelreToSettings
{
    [CommandOption("--install-dir")]
    [Description("Installation directory (default: OS default install path)")]
    public string? InstallDir { get; set; }

    [CommandOption("--no-desktop")]
    [Description("Do not create desktop shortcut")]
    public bool NoDesktop { get; set; }
}
