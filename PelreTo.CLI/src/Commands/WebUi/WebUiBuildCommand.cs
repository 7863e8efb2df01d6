/*
 * Builds the web UI from an optional source path and reports the outcome, setting the output
 * format first so both error and success output follow it.
 */
using PelreTo.Operations;
using PelreTo.CLI.Output;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.WebUi;

public class WebUiBuildCommand(IWebUiManager manager, IOutputFormatter output) : AsyncCommand<WebUiSettings>
{
    protected override async Task<int> ExecuteAsync(CommandContext context, WebUiSettings settings, CancellationToken cancellationToken)
    {
        output.SetFormat(settings.Format);

        var result = await manager.BuildAsync(settings.SourcePath);

        // On failure the manager's message goes out under a fixed error code and the command exits
        // 1, skipping the success output.
        if (!result.Success)
        {
            output.WriteError("webui_build_failed", result.Message);
            return 1;
        }

        if (output.IsJson)
            output.WriteSuccess(result.Message, new { outputPath = result.OutputPath });
        else
            Console.WriteLine(result.Message);

        return 0;
    }
}
