/*
 * Starts a service through IServiceController and reports the outcome as JSON, plain text or an
 * error. Success exits with Success. A false return from Start is written as a start_failed error
 * and exits with ServiceFail rather than GeneralError.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Service;

public class ServiceStartCommand : AsyncCommand<ServiceCommandSettings>
{
    private readonly IServiceController _controller;
    private readonly IOutputFormatter _output;

    public ServiceStartCommand(IServiceController controller, IOutputFormatter output)
    {
        _controller = controller;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ServiceCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var success = _controller.Start(settings.ServiceName);
        if (success)
        {
            // The fallback name is for display only; Start was called with the raw, possibly null,
            // ServiceName.
            var svcName = settings.ServiceName ?? "PelreTo";
            if (_output.IsJson)
                _output.WriteSuccess("", new { service = svcName, action = "started" });
            else
                Console.WriteLine($"Service '{svcName}' started successfully");
            return Task.FromResult(ExitCodes.Success);
        }
        else
        {
            // The error message names "PelreTo" when no service name was given.
            _output.WriteError("start_failed", $"Failed to start service '{settings.ServiceName ?? "PelreTo"}'", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.ServiceFail);
        }
    }
}
