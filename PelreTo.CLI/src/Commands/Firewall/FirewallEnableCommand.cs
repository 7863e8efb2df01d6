/*
 * Turns the firewall on through the rule manager's EnableFirewall and passes on the message it
 * returns. After the privilege check (exit 5), the returned success flag decides the outcome.
 * Success prints the message as JSON with status "enabled" or as plain text and exits 0. Failure
 * reports an "enable_failed" error with the same message and exits 1.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Firewall;

/// <summary>
/// Enable Windows firewall — Spectre.Console.Cli command.
/// </summary>
public class FirewallEnableCommand : AsyncCommand<FirewallEnableSettings>
{
    private readonly IFirewallRuleManager _manager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public FirewallEnableCommand(IFirewallRuleManager manager, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _manager = manager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, FirewallEnableSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        if (!_manager.IsAvailable())
        {
            _output.WritePrivilegeError();
            return Task.FromResult(5);
        }

        var (success, message) = _manager.EnableFirewall();

        if (success)
        {
            if (_output.IsJson)
            {
                _output.WriteSuccess(message, new { status = "enabled" });
            }
            else
            {
                Console.WriteLine(message);
            }
            return Task.FromResult(0);
        }
        else
        {
            // The 1 passed to WriteError is the same value this method returns as its exit code.
            _output.WriteError("enable_failed", message, 1);
            return Task.FromResult(1);
        }
    }
}
