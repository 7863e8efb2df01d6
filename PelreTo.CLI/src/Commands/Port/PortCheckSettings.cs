/*
 * Takes the port to check as the first positional argument, parsed as an int.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Port;

public class PortCheckSettings : PelreToSettings
{
    [CommandArgument(0, "<port>")]
    [Description("Port number to check")]
    public int Port { get; set; }
}
