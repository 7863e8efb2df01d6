/*
 * Asks IPortChecker whether a single port is free and reports the answer either as JSON with port
 * and available, or as formatted text. The exit code carries the answer as well: Success when the
 * port is available and GeneralError when it is not, so scripts can test it without parsing
 * output.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Port;

public class PortCheckCommand : AsyncCommand<PortCheckSettings>
{
    private readonly IPortChecker _checker;
    private readonly IOutputFormatter _output;

    public PortCheckCommand(IPortChecker checker, IOutputFormatter output)
    {
        _checker = checker;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, PortCheckSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var available = _checker.IsPortAvailable(settings.Port);
        var result = new { port = settings.Port, available };

        if (_output.IsJson)
            _output.WriteSuccess("", result);
        else
            Console.WriteLine(TextResultFormatter.FormatPortCheck(settings.Port, available));

        return Task.FromResult(available ? ExitCodes.Success : ExitCodes.GeneralError);
    }
}
