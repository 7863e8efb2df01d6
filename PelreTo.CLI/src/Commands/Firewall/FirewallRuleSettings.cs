using System.ComponentModel;
using PelreTo.CLI.Settings;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Firewall;

/// <summary>
/// Settings for firewall add-rule command — Spectre.Console.Cli.
/// </summary>
public class FirewallAddRuleSettings : PelreToSettings
{
    /// <summary>
    /// Port number.
    /// </summary>
    [CommandOption("--port")]
    [Description("Port number for the firewall rule")]
    public int Port { get; set; }

    /// <summary>
    /// Rule name.
    /// </summary>
    [CommandOption("--name")]
    [Description("Name for the firewall rule")]
    public string? Name { get; set; }

    /// <summary>
    /// Protocol (tcp or udp).
    /// </summary>
    [CommandOption("--protocol")]
    [Description("Protocol (tcp or udp)")]
    [DefaultValue("tcp")]
    public string Protocol { get; set; } = "tcp";
}

/// <summary>
/// Settings for firewall remove-rule command — Spectre.Console.Cli.
/// </summary>
public class FirewallRemoveRuleSettings : PelreToSettings
{
    /// <summary>
    /// Rule name.
    /// </summary>
    [CommandOption("--name")]
    [Description("Name of the firewall rule to remove")]
    public string? Name { get; set; }
}

/// <summary>
/// Settings for firewall list-rules command — Spectre.Console.Cli.
/// </summary>
public class FirewallListRulesSettings : PelreToSettings;

/// <summary>
/// Settings for firewall enable command — Spectre.Console.Cli.
/// </summary>
public class FirewallEnableSettings : PelreToSettings;

/// <summary>
/// Settings for firewall restart command — Spectre.Console.Cli.
/// </summary>
public class FirewallRestartSettings : PelreToSettings;
