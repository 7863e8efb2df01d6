/*
 * Turns sleep prevention on through IPowerManager. A true result is reported as success with
 * action prevent_sleep. A false result is reported as a privilege error and exits with
 * PermissionError, the only failure path this command has.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Power;

public class PowerPreventSleepCommand : AsyncCommand<PowerPreventSleepSettings>
{
    private readonly IPowerManager _powerManager;
    private readonly IOutputFormatter _output;

    public PowerPreventSleepCommand(IPowerManager powerManager, IOutputFormatter output)
    {
        _powerManager = powerManager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, PowerPreventSleepSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var result = _powerManager.PreventSleep();
        if (result)
        {
            _output.WriteSuccess("Sleep prevention enabled", new { action = "prevent_sleep", status = "sleep_prevented" });
            return Task.FromResult(ExitCodes.Success);
        }
        else
        {
            // Every false return from PreventSleep is reported as a lack of privileges; no other
            // failure reason is told apart.
            _output.WritePrivilegeError();
            return Task.FromResult(ExitCodes.PermissionError);
        }
    }
}
