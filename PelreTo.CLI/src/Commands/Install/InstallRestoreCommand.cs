/*
 * Restores the database from the backup given by --from through IInstallManager, then reports the
 * outcome on the console, in the exit code and in an optional JSON result file. With the Spectre
 * progress reporter the restore runs inside a status spinner whose context the reporter borrows;
 * otherwise it runs directly. Any exception becomes a failed result with the code
 * unexpected_error, so reporting always happens.
 */
using PelreTo.CLI.Output;
using PelreTo.CLI.Progress;
using PelreTo.Operations;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

public class InstallRestoreCommand : AsyncCommand<RestoreCommandSettings>
{
    private readonly IInstallManager _installManager;
    private readonly IOutputFormatter _output;
    private readonly IProgressReporter _progress;

    public InstallRestoreCommand(IInstallManager installManager, IOutputFormatter output, IProgressReporter progress)
    {
        _installManager = installManager;
        _output = output;
        _progress = progress;
    }

    protected override async Task<int> ExecuteAsync(CommandContext context, RestoreCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        var options = new RestoreOptions
        (
            BackupPath: settings.From,
            InstallDir: settings.InstallDir,
            ServiceName: settings.ServiceName
        );

        InstallResult result;
        try
        {
            // Only the Spectre reporter can drive a spinner, so this type test decides whether the
            // restore is wrapped in one.
            if (_progress is SpectreProgressReporter spectreProgress)
            {
                result = await AnsiConsole.Status()
                    .Spinner(Spectre.Console.Spinner.Known.Dots)
                    .SpinnerStyle(Style.Parse("green"))
                    .StartAsync("Restoring database from backup...", async ctx =>
                    {
                        spectreProgress.SetStatusContext(ctx);
                        try
                        {
                            return await _installManager.RestoreBackupAsync(options);
                        }
                        finally
                        {
                            // The finally block detaches the status context even when
                            // RestoreBackupAsync throws.
                            spectreProgress.ClearStatusContext();
                        }
                    });
            }
            else
            {
                result = await _installManager.RestoreBackupAsync(options);
            }
        }
        catch (Exception ex)
        {
            // The failure is reported through the progress reporter as a step named
            // unexpected_error before it becomes the result.
            _progress.ReportStep("unexpected_error", "failed", new { error = ex.Message });
            result = new InstallResult(
                Success: false,
                Message: $"Restore failed unexpectedly: {ex.Message}",
                Error: "unexpected_error"
            );
        }

        int exitCode;
        if (result.Success)
        {
            // Success output echoes only the --from path, which is the same value passed to
            // RestoreOptions as BackupPath.
            _output.WriteSuccess(result.Message, new { from = settings.From });
            exitCode = ExitCodes.Success;
        }
        else
        {
            _output.WriteError(result.Error ?? "restore_failed", result.Message, ExitCodes.GeneralError);
            // Only not_admin and not_root map to PermissionError. Every other failure,
            // unexpected_error included, exits with GeneralError.
            exitCode = result.Error is "not_admin" or "not_root" ? ExitCodes.PermissionError : ExitCodes.GeneralError;
        }

        // Structured JSON result file. Best-effort only;
        // an unwritable result file must never change the process exit code.
        if (!string.IsNullOrEmpty(settings.ResultFile))
        {
            try
            {
                // A null error code falls back to restore_failed here, as in the console message,
                // so both outputs name the same code.
                string json = result.Success
                    ? JsonResultFormatter.FormatSuccess(new { from = settings.From })
                    : JsonResultFormatter.FormatError(result.Error ?? "restore_failed", result.Message, exitCode);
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
