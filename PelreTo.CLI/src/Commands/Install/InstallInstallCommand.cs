/*
 * Runs an installation through IInstallManager with options copied from the command line, then
 * reports the outcome on the console, in the exit code and in an optional JSON result file. With
 * the Spectre progress reporter the install runs inside an animated status spinner, and the
 * reporter borrows the spinner's context for that time; with any other reporter it runs directly.
 * Exceptions from either path become a failed InstallResult, so output and exit-code mapping
 * happen on every run.
 */
using PelreTo.CLI.Output;
using PelreTo.CLI.Progress;
using PelreTo.Operations;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

public class InstallInstallCommand : AsyncCommand<InstallCommandSettings>
{
    private readonly IInstallManager _installManager;
    private readonly IOutputFormatter _output;
    private readonly IProgressReporter _progress;

    public InstallInstallCommand(IInstallManager installManager, IOutputFormatter output, IProgressReporter progress)
    {
        _installManager = installManager;
        _output = output;
        _progress = progress;
    }

    protected override async Task<int> ExecuteAsync(CommandContext context, InstallCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var options = new InstallOptions
        (
            Port: settings.Port,
            InstallDir: settings.InstallDir,
            SourcePath: settings.SourcePath,
            ServiceName: settings.ServiceName,
            Version: settings.Version,
            DesktopShortcut: settings.DesktopShortcut,
            StartMenuShortcut: settings.StartMenuShortcut
        );

        InstallResult result;
        try
        {
            // Only the Spectre reporter can drive a spinner, so this type test chooses between the
            // spinner-wrapped call and the plain call.
            if (_progress is SpectreProgressReporter spectreProgress)
            {
                result = await AnsiConsole.Status()
                    .Spinner(Spectre.Console.Spinner.Known.Dots)
                    .SpinnerStyle(Style.Parse("green"))
                    .StartAsync("Starting installation...", async ctx =>
                    {
                        spectreProgress.SetStatusContext(ctx);
                        try
                        {
                            return await _installManager.InstallAsync(options);
                        }
                        finally
                        {
                            // Clearing in finally detaches the status context even when
                            // InstallAsync throws, so the reporter is not left holding the context
                            // of a spinner that has stopped.
                            spectreProgress.ClearStatusContext();
                        }
                    });
            }
            else
            {
                result = await _installManager.InstallAsync(options);
            }
        }
        catch (Exception ex)
        {
            // The failure is reported through the progress reporter as a step named
            // unexpected_error before it is turned into a result.
            _progress.ReportStep("unexpected_error", "failed", new { error = ex.Message });
            result = new InstallResult(
                Success: false,
                Message: $"Installation failed unexpectedly: {ex.Message}",
                Error: "unexpected_error"
            );
        }

        int exitCode;
        if (result.Success)
        {
            // The reported port prefers the installer's result, then the --port option, then 0.
            // For example, an install that returns no port, run with --port 8080, reports 8080.
            _output.WriteSuccess(result.Message, new { installPath = result.InstallPath, port = result.Port ?? settings.Port ?? 0 });
            exitCode = ExitCodes.Success;
        }
        else
        {
            _output.WriteError(result.Error ?? "install_failed", result.Message, ExitCodes.GeneralError);
            // not_admin, not_root, dotnet_missing and port_in_use all exit with PermissionError,
            // and anything else exits with GeneralError. The console error above is written with
            // GeneralError, while the return value and the result file use this mapped code.
            exitCode = result.Error switch
            {
                "not_admin" or "not_root" => ExitCodes.PermissionError,
                "dotnet_missing" => ExitCodes.PermissionError,
                "port_in_use" => ExitCodes.PermissionError,
                _ => ExitCodes.GeneralError
            };
        }

        // Structured JSON result file. Best-effort only;
        // an unwritable result file must never change the process exit code.
        if (!string.IsNullOrEmpty(settings.ResultFile))
        {
            try
            {
                // The success JSON uses the same installPath and port fallbacks as the console
                // output, so both report the same values.
                string json = result.Success
                    ? JsonResultFormatter.FormatSuccess(new { installPath = result.InstallPath, port = result.Port ?? settings.Port ?? 0 })
                    : JsonResultFormatter.FormatError(result.Error ?? "install_failed", result.Message, exitCode);
                System.IO.File.WriteAllText(settings.ResultFile, json);
            }
            catch
            {
                // Swallow - the result file is optional.
            }
        }

        return exitCode;
    }
}
