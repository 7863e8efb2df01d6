/*
 * Optional --username for the new service user. When the option is omitted it stays null.
 */
using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.User;

public class UserCreateServiceUserSettings : PelreToSettings
{
    [CommandOption("--username")]
    [Description("Username for the service user")]
    public string? Username { get; set; }
}
