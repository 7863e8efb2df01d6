/*
 * Reads a service's status through IServiceController and prints either the whole status object as
 * JSON or a text line built from its Status and ServiceName. It always exits with Success,
 * whatever the status, so the exit code does not tell a running service from a stopped one.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Service;

public class ServiceStatusCommand : AsyncCommand<ServiceCommandSettings>
{
    private readonly IServiceController _controller;
    private readonly IOutputFormatter _output;

    public ServiceStatusCommand(IServiceController controller, IOutputFormatter output)
    {
        _controller = controller;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, ServiceCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var info = _controller.GetStatus(settings.ServiceName);
        if (_output.IsJson)
            _output.WriteSuccess("", info);
        else
            Console.WriteLine(TextResultFormatter.FormatServiceStatus(info.Status, info.ServiceName));
        return Task.FromResult(ExitCodes.Success);
    }
}
