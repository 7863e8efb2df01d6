/*
 * Adds a firewall rule for one port through the rule manager. Checks run in a fixed order. First,
 * manager availability fails with a privilege error and exit 5. Next, a non-positive port fails
 * with a usage message and exit 1. Last, AddRule runs: true prints a confirmation as JSON or text
 * and returns 0, and false returns an "add_failed" error with exit 1.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Firewall;

/// <summary>
/// Add firewall rule — Spectre.Console.Cli command.
/// </summary>
public class FirewallAddRuleCommand : AsyncCommand<FirewallAddRuleSettings>
{
    private readonly IFirewallRuleManager _manager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public FirewallAddRuleCommand(IFirewallRuleManager manager, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _manager = manager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, FirewallAddRuleSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        if (!_manager.IsAvailable())
        {
            _output.WritePrivilegeError();
            return Task.FromResult(5);
        }

        // Port is an int with no default, so an omitted --port arrives as 0 and is caught here
        // together with negative values; only values of zero or below are rejected.
        if (settings.Port <= 0)
        {
            _output.WriteError("missing_port", "Usage: firewall add-rule --port <port> [--protocol tcp|udp] [--name <name>]");
            return Task.FromResult(1);
        }

        // Protocol is "tcp" unless --protocol is given, and Name may be null; both are passed to
        // AddRule as they are.
        if (_manager.AddRule(settings.Port, settings.Protocol, settings.Name))
        {
            if (_output.IsJson)
            {
                _output.WriteSuccess("", new { port = settings.Port, protocol = settings.Protocol, name = settings.Name, status = "added" });
            }
            else
            {
                Console.WriteLine($"Firewall rule added for port {settings.Port}/{settings.Protocol}");
            }
            return Task.FromResult(0);
        }
        else
        {
            _output.WriteError("add_failed", $"Failed to add firewall rule for port {settings.Port}");
            return Task.FromResult(1);
        }
    }
}
