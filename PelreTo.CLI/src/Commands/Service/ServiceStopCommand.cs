/*
 * Stops a service through IServiceController and reports the outcome as JSON, plain text or an
 * error. Success exits with Success. A false return from Stop is written as a stop_failed error
 * and exits with ServiceFail.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Service;

public class ServiceStopCommand : AsyncCommand<ServiceCommandSettings>
{
    private readonly IServiceController _controller;
    private readonly IOutputFormatter _output;

    public ServiceStopCommand(IServiceController controller, IOutputFormatter output)
    {
        _controller = controller;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ServiceCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var success = _controller.Stop(settings.ServiceName);
        if (success)
        {
            // The fallback name is for display only; Stop was called with the raw, possibly null,
            // ServiceName.
            var svcName = settings.ServiceName ?? "PelreTo";
            if (_output.IsJson)
                _output.WriteSuccess("", new { service = svcName, action = "stopped" });
            else
                Console.WriteLine($"Service '{svcName}' stopped successfully");
            return Task.FromResult(ExitCodes.Success);
        }
        else
        {
            _output.WriteError("stop_failed", $"Failed to stop service '{settings.ServiceName ?? "PelreTo"}'", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.ServiceFail);
        }
    }
}
