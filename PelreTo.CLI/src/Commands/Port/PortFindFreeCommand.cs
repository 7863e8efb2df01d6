/*
 * Asks IPortChecker for a free port, starting from an optional preferred one, and prints the port
 * as JSON or as text.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Port;

public class PortFindFreeCommand : AsyncCommand<PortFindFreeSettings>
{
    private readonly IPortChecker _checker;
    private readonly IOutputFormatter _output;

    public PortFindFreeCommand(IPortChecker checker, IOutputFormatter output)
    {
        _checker = checker;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, PortFindFreeSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var port = _checker.FindFreePort(settings.PreferredPort);

        // FindFreePort signals failure by returning 0, which becomes a no_free_port error and a
        // GeneralError exit. Any other value is treated as the port found.
        if (port == 0)
        {
            _output.WriteError("no_free_port", "No available port found", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.GeneralError);
        }

        if (_output.IsJson)
            _output.WriteSuccess("", new { port });
        else
            Console.WriteLine($"Free port found: {port}");

        return Task.FromResult(ExitCodes.Success);
    }
}
