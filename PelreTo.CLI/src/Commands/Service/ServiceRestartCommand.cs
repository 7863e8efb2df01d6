/*
 * Restarts a service through IServiceController and reports the outcome as JSON, plain text or an
 * error. Success exits with Success. A false return from Restart is written as a restart_failed
 * error and exits with ServiceFail.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Service;

public class ServiceRestartCommand : AsyncCommand<ServiceCommandSettings>
{
    private readonly IServiceController _controller;
    private readonly IOutputFormatter _output;

    public ServiceRestartCommand(IServiceController controller, IOutputFormatter output)
    {
        _controller = controller;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ServiceCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var success = _controller.Restart(settings.ServiceName);
        if (success)
        {
            // "PelreTo" appears only in messages. The controller receives the raw, possibly
            // null, name.
            var svcName = settings.ServiceName ?? "PelreTo";
            if (_output.IsJson)
                _output.WriteSuccess("", new { service = svcName, action = "restarted" });
            else
                Console.WriteLine($"Service '{svcName}' restarted successfully");
            return Task.FromResult(ExitCodes.Success);
        }
        else
        {
            // The code passed to WriteError is GeneralError, but the exit code this command
            // returns is ServiceFail.
            _output.WriteError("restart_failed", $"Failed to restart service '{settings.ServiceName ?? "PelreTo"}'", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.ServiceFail);
        }
    }
}
