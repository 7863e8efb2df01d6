/*
 * Optional --preferred port handed to the free-port search. When the option is omitted it stays 0.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Port;

public class PortFindFreeSettings : PelreToSettings
{
    [CommandOption("--preferred")]
    [Description("Preferred port number")]
    [DefaultValue(0)]
    public int PreferredPort { get; set; }
}
