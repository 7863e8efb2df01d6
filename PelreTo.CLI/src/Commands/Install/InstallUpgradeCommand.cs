/*
 * Runs an upgrade through the install manager, passing source path, install directory, service
 * name, version and both shortcut flags. When the progress reporter is the Spectre implementation,
 * the call runs inside an AnsiConsole status spinner whose context is lent to the reporter. Any
 * other reporter gets a plain await. Exceptions become a failed progress step and a failed result,
 * so success and failure share one reporting path to the console and the optional JSON result
 * file. Exit code 5 covers privilege errors and "dotnet_missing"; other failures give 1.
 */
using PelreTo.CLI.Output;
using PelreTo.CLI.Progress;
using PelreTo.Operations;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Upgrade PelreTo — Spectre.Console.Cli command.
/// </summary>
public class InstallUpgradeCommand : AsyncCommand<UpgradeCommandSettings>
{
    private readonly IInstallManager _installManager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;
    private readonly IProgressReporter _progress;

    public InstallUpgradeCommand(
        IInstallManager installManager,
        PelreTo.CLI.Output.IOutputFormatter output,
        IProgressReporter progress)
    {
        _installManager = installManager;
        _output = output;
        _progress = progress;
    }

    protected override async Task<int> ExecuteAsync(CommandContext context, UpgradeCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        // Pass --desktop-shortcut / --start-menu-shortcut through (parity with fresh install).
        var options = new UpgradeOptions(
            settings.SourcePath,
            settings.InstallDir,
            settings.ServiceName,
            settings.Version,
            settings.DesktopShortcut,
            settings.StartMenuShortcut);

        InstallResult result;
        try
        {
            // The reporter's runtime type alone decides whether a spinner is shown; any other
            // reporter type gets no Spectre status output.
            if (_progress is SpectreProgressReporter spectreProgress)
            {
                result = await Spectre.Console.AnsiConsole.Status()
                    .Spinner(Spectre.Console.Spinner.Known.Dots)
                    .SpinnerStyle(Spectre.Console.Style.Parse("green"))
                    .StartAsync("Starting upgrade...", async ctx =>
                    {
                        // The context is set before UpgradeAsync so progress steps can update the
                        // spinner, and cleared in finally so it is released even when the upgrade
                        // throws.
                        spectreProgress.SetStatusContext(ctx);
                        try
                        {
                            return await _installManager.UpgradeAsync(options);
                        }
                        finally
                        {
                            spectreProgress.ClearStatusContext();
                        }
                    });
            }
            else
            {
                result = await _installManager.UpgradeAsync(options);
            }
        }
        catch (Exception ex)
        {
            // This records the exception in progress output before it is folded into the
            // "unexpected_error" result that the code below reports.
            _progress.ReportStep("unexpected_error", "failed", new { error = ex.Message });
            result = new InstallResult(false, $"Upgrade failed unexpectedly: {ex.Message}", "unexpected_error");
        }

        int exitCode;
        if (result.Success)
        {
            _output.WriteSuccess(result.Message, new { installPath = result.InstallPath });
            exitCode = 0;
            if (!string.IsNullOrEmpty(settings.ResultFile))
            {
                try { File.WriteAllText(settings.ResultFile, JsonResultFormatter.FormatSuccess(new { installPath = result.InstallPath })); }
                catch { }
            }
        }
        else
        {
            _output.WriteError(result.Error ?? "upgrade_failed", result.Message);
            // Example: "dotnet_missing" maps to 5 like "not_admin" and "not_root", while
            // "unexpected_error" from the catch above, or a null Error, falls to 1.
            exitCode = result.Error switch
            {
                "not_admin" or "not_root" => 5,
                "dotnet_missing" => 5,
                _ => 1
            };
            if (!string.IsNullOrEmpty(settings.ResultFile))
            {
                // The file carries the same error code and exit code as the console, with
                // "upgrade_failed" when Error is null; any write error is swallowed and leaves the
                // exit code unchanged.
                try { File.WriteAllText(settings.ResultFile, JsonResultFormatter.FormatError(result.Error ?? "upgrade_failed", result.Message, exitCode)); }
                catch { }
            }
        }

        return exitCode;
    }
}
