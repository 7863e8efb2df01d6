/*
 * Shared by the service start, stop, restart and status commands. --service-name is optional and
 * stays null when omitted.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Service;

public class ServiceCommandSettings : PelreToSettings
{
    [CommandOption("--service-name")]
    [Description("Name of the service")]
    public string? ServiceName { get; set; }
}
