/*
 * Deploys web UI files from an optional source path to an optional target path, then reports the
 * result in the chosen format, exiting 0 on success and 1 on failure.
 */
using PelreTo.Operations;
using PelreTo.CLI.Output;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.WebUi;

public class WebUiDeployCommand(IWebUiManager manager, IOutputFormatter output) : AsyncCommand<WebUiDeploySettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, WebUiDeploySettings settings, CancellationToken cancellationToken)
    {
        output.SetFormat(settings.Format);

        var result = await manager.DeployAsync(settings.TargetPath, settings.SourcePath);

        if (!result.Success)
        {
            output.WriteError("webui_deploy_failed", result.Message);
            return 1;
        }

        // Only JSON output carries the target path; text mode prints just the manager's message.
        if (output.IsJson)
            output.WriteSuccess(result.Message, new { targetPath = result.TargetPath });
        else
            Console.WriteLine(result.Message);

        return 0;
    }
}
