/*
 * Takes the port range as one positional string such as 8000-9000. It defaults to empty, which the
 * scan command rejects as a single part.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Port;

public class PortScanSettings : PelreToSettings
{
    [CommandArgument(0, "<range>")]
    [Description("Port range (e.g. 8000-9000)")]
    public string Range { get; set; } = "";
}
