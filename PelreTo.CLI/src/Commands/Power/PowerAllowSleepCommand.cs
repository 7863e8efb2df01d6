/*
 * Turns sleep prevention off through IPowerManager. A true result is reported as success with
 * action allow_sleep. A false result is reported as a privilege error and exits with
 * PermissionError, the only failure path this command has.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Power;

public class PowerAllowSleepCommand : AsyncCommand<PowerAllowSleepSettings>
{
    private readonly IPowerManager _powerManager;
    private readonly IOutputFormatter _output;

    public PowerAllowSleepCommand(IPowerManager powerManager, IOutputFormatter output)
    {
        _powerManager = powerManager;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, PowerAllowSleepSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var result = _powerManager.AllowSleep();
        if (result)
        {
            _output.WriteSuccess("Sleep prevention disabled", new { action = "allow_sleep", status = "sleep_allowed" });
            return Task.FromResult(ExitCodes.Success);
        }
        else
        {
            // Every false return from AllowSleep is reported as a lack of privileges; no other
            // failure reason is told apart.
            _output.WritePrivilegeError();
            return Task.FromResult(ExitCodes.PermissionError);
        }
    }
}
