/*
 * Runs uninstallation through the install manager and reports the result on the console and
 * optionally in a JSON result file. When the progress reporter is the Spectre implementation, the
 * call runs inside an AnsiConsole status spinner whose context is lent to the reporter for the
 * duration. Any other reporter gets a plain await. Exceptions are reported as a failed progress
 * step and turned into a failed result, so one reporting path handles every outcome. Exit codes
 * are 0 on success, 5 for not_admin or not_root, and 1 otherwise.
 */
using PelreTo.CLI.Output;
using PelreTo.CLI.Progress;
using PelreTo.Operations;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Uninstall PelreTo — Spectre.Console.Cli command.
/// </summary>
public class InstallUninstallCommand : AsyncCommand<UninstallCommandSettings>
{
    private readonly IInstallManager _installManager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;
    private readonly IProgressReporter _progress;

    public InstallUninstallCommand(
        IInstallManager installManager,
        PelreTo.CLI.Output.IOutputFormatter output,
        IProgressReporter progress)
    {
        _installManager = installManager;
        _output = output;
        _progress = progress;
    }

    protected override async Task<int> ExecuteAsync(CommandContext context, UninstallCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var options = new UninstallOptions(settings.InstallDir, settings.ServiceName);

        InstallResult result;
        try
        {
            // The reporter's runtime type alone decides whether a spinner is shown; any other
            // reporter type skips Spectre status output entirely.
            if (_progress is SpectreProgressReporter spectreProgress)
            {
                result = await Spectre.Console.AnsiConsole.Status()
                    .Spinner(Spectre.Console.Spinner.Known.Dots)
                    .SpinnerStyle(Spectre.Console.Style.Parse("green"))
                    .StartAsync("Starting uninstallation...", async ctx =>
                    {
                        // The context is set before UninstallAsync so steps reported during the
                        // operation can update the spinner. It is cleared in finally so the
                        // reporter never keeps the context of a finished status display, even when
                        // the operation throws.
                        spectreProgress.SetStatusContext(ctx);
                        try
                        {
                            return await _installManager.UninstallAsync(options);
                        }
                        finally
                        {
                            spectreProgress.ClearStatusContext();
                        }
                    });
            }
            else
            {
                result = await _installManager.UninstallAsync(options);
            }
        }
        catch (Exception ex)
        {
            // The failure is reported as a progress step before the result is built, so progress
            // output carries the exception message as well as the final error.
            _progress.ReportStep("unexpected_error", "failed", new { error = ex.Message });
            result = new InstallResult(false, $"Uninstallation failed unexpectedly: {ex.Message}", "unexpected_error");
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
            _output.WriteError(result.Error ?? "uninstall_failed", result.Message);
            exitCode = result.Error is "not_admin" or "not_root" ? 5 : 1;
            if (!string.IsNullOrEmpty(settings.ResultFile))
            {
                // The file gets the same error code and exit code as the console, falling back to
                // "uninstall_failed" when the result has no Error; write failures are ignored.
                try { File.WriteAllText(settings.ResultFile, JsonResultFormatter.FormatError(result.Error ?? "uninstall_failed", result.Message, exitCode)); }
                catch { }
            }
        }

        return exitCode;
    }
}
