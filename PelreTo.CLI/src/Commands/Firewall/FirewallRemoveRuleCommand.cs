/*
 * Removes one firewall rule by name through the rule manager. The privilege check runs first and
 * exits with 5. A null or empty --name then gives a usage error with exit 1. Finally, RemoveRule's
 * boolean decides between a JSON or text confirmation with exit 0 and a "remove_failed" error with
 * exit 1.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Firewall;

/// <summary>
/// Remove firewall rule — Spectre.Console.Cli command.
/// </summary>
public class FirewallRemoveRuleCommand : AsyncCommand<FirewallRemoveRuleSettings>
{
    private readonly IFirewallRuleManager _manager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public FirewallRemoveRuleCommand(IFirewallRuleManager manager, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _manager = manager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, FirewallRemoveRuleSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        if (!_manager.IsAvailable())
        {
            _output.WritePrivilegeError();
            return Task.FromResult(5);
        }

        // Name has no default, so an omitted --name arrives as null and is caught here together
        // with an empty string; whitespace-only names pass through to RemoveRule.
        if (string.IsNullOrEmpty(settings.Name))
        {
            _output.WriteError("missing_name", "Usage: firewall remove-rule --name <name>");
            return Task.FromResult(1);
        }

        // The boolean is the only outcome this command sees, so every false result is reported
        // with the same "remove_failed" message.
        if (_manager.RemoveRule(settings.Name))
        {
            if (_output.IsJson)
            {
                _output.WriteSuccess("", new { name = settings.Name, status = "removed" });
            }
            else
            {
                Console.WriteLine($"Firewall rule '{settings.Name}' removed");
            }
            return Task.FromResult(0);
        }
        else
        {
            _output.WriteError("remove_failed", $"Failed to remove firewall rule '{settings.Name}'");
            return Task.FromResult(1);
        }
    }
}
