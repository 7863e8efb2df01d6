/*
 * Parses a start-end range, scans it with IPortChecker and lists only the ports reported as
 * available. The list is written as JSON with the range and a count, or as formatted text. A
 * malformed range is rejected before any scan.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Port;

public class PortScanCommand : AsyncCommand<PortScanSettings>
{
    private readonly IPortChecker _checker;
    private readonly IOutputFormatter _output;

    public PortScanCommand(IPortChecker checker, IOutputFormatter output)
    {
        _checker = checker;
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, PortScanSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        // Splitting on '-' turns "8000-9000" into start 8000 and end 9000. "8000", "8000-9000-1"
        // and "-5-10" give a part count other than two and are rejected.
        var parts = settings.Range.Split('-');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var start) || !int.TryParse(parts[1], out var end))
        {
            _output.WriteError("invalid_range", "Port range must be in format: start-end (e.g. 8000-9000)", ExitCodes.GeneralError);
            return Task.FromResult(ExitCodes.GeneralError);
        }

        // The scan returns port-to-availability pairs; only pairs whose value is true are kept,
        // and their keys become the reported list.
        var availablePorts = _checker.ScanPortRange(start, end)
            .Where(kvp => kvp.Value)
            .Select(kvp => kvp.Key)
            .ToList();

        if (_output.IsJson)
            _output.WriteSuccess("", new { start, end, availablePorts, count = availablePorts.Count });
        else
            Console.WriteLine(TextResultFormatter.FormatPortScan(start, end, availablePorts));

        return Task.FromResult(ExitCodes.Success);
    }
}
