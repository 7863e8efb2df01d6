/*
 * Shows all PelreTo firewall rules from the rule manager once the privilege check passes;
 * otherwise it exits with 5. JSON mode always emits the rule list with its count, even when the
 * list is empty. Text mode prints a notice for no rules, or one padded line per rule showing
 * Active or Inactive from its Enabled flag. The exit code is 0 whenever the manager is available.
 */
using System.Linq;
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Firewall;

/// <summary>
/// List all PelreTo firewall rules — Spectre.Console.Cli command.
/// </summary>
public class FirewallListRulesCommand : AsyncCommand<FirewallListRulesSettings>
{
    private readonly IFirewallRuleManager _manager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public FirewallListRulesCommand(IFirewallRuleManager manager, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _manager = manager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, FirewallListRulesSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        if (!_manager.IsAvailable())
        {
            _output.WritePrivilegeError();
            return Task.FromResult(5);
        }

        var rules = _manager.ListRules();

        if (_output.IsJson)
        {
            _output.WriteSuccess("", new { rules, count = rules.Count });
        }
        else
        {
            if (rules.Count == 0)
            {
                Console.WriteLine("No PelreTo firewall rules found.");
            }
            else
            {
                // Rows are joined with a literal "\n" rather than the platform newline. Each row
                // pads the name to 40 columns and the port to 6, the same layout the cleanup
                // listing uses.
                Console.WriteLine(string.Join("\n", rules.Select(r => $"  {r.Name,-40} {r.Protocol}/{r.Port,-6} {(r.Enabled ? "Active" : "Inactive")}")));
            }
        }
        return Task.FromResult(0);
    }
}
