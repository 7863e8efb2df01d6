/*
 * Reads the web UI deployment status for an optional source path and prints it, either as a JSON
 * object under the success envelope or as four aligned text lines. The exit code does not reflect
 * the status: whenever GetStatus returns, the command returns 0.
 */
using PelreTo.Operations;
using PelreTo.CLI.Output;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.WebUi;

public class WebUiStatusCommand(IWebUiManager manager, IOutputFormatter output) : AsyncCommand<WebUiStatusSettings>
{
    protected override Task<int> ExecuteAsync(CommandContext context, WebUiStatusSettings settings, CancellationToken cancellationToken)
    {
        output.SetFormat(settings.Format);

        var status = manager.GetStatus(settings.SourcePath);

        if (output.IsJson)
            output.WriteSuccess("", new
            {
                isDeployed = status.IsDeployed,
                nodeJsAvailable = status.NodeJsAvailable,
                nodeJsVersion = status.NodeJsVersion,
                wwwrootPath = status.WwwrootPath,
                fileCount = status.FileCount
            });
        else
        {
            Console.WriteLine($"Deployed:     {status.IsDeployed}");
            // The Node.js version is shown only when Node.js is available; otherwise the line
            // reads "not found".
            Console.WriteLine($"Node.js:      {(status.NodeJsAvailable ? "available (" + status.NodeJsVersion + ")" : "not found")}");
            Console.WriteLine($"WWWRoot:      {status.WwwrootPath}");
            Console.WriteLine($"File count:   {status.FileCount}");
        }

        return Task.FromResult(0);
    }
}
