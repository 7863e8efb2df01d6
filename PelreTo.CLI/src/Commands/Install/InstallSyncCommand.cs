/*
 * Rewrites the installation's recorded metadata through the install manager's SyncMetadataAsync
 * and reports the outcome on the console and optionally in a JSON result file. Any exception from
 * the sync becomes a failed InstallResult with error "unexpected_error", so every path reaches the
 * same reporting code. Success exits 0. The errors "not_admin" and "not_root" exit 5, and all
 * other failures exit 1.
 */
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Sync installation metadata: rewrite the registered version to match
/// the running binary.
/// </summary>
public class InstallSyncCommand : AsyncCommand<SyncCommandSettings>
{
    private readonly IInstallManager _installManager;
    private readonly PelreTo.CLI.Output.IOutputFormatter _output;

    public InstallSyncCommand(IInstallManager installManager, PelreTo.CLI.Output.IOutputFormatter output)
    {
        _installManager = installManager;
        _output = output;
    }

    protected override async Task<int> ExecuteAsync(CommandContext context, SyncCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        // Null InstallDir or Version values are passed to SyncOptions unchanged.
        var options = new SyncOptions(settings.InstallDir, settings.Version);

        InstallResult result;
        try
        {
            result = await _installManager.SyncMetadataAsync(options);
        }
        catch (Exception ex)
        {
            result = new InstallResult(false, $"Metadata sync failed unexpectedly: {ex.Message}", "unexpected_error");
        }

        int exitCode;
        if (result.Success)
        {
            _output.WriteSuccess(result.Message, new { installPath = result.InstallPath });
            exitCode = 0;
            if (!string.IsNullOrEmpty(settings.ResultFile))
            {
                // Errors while writing the result file are swallowed, so a bad --result-file path
                // never changes the exit code or the console output already written.
                try { File.WriteAllText(settings.ResultFile, JsonResultFormatter.FormatSuccess(new { installPath = result.InstallPath })); }
                catch { }
            }
        }
        else
        {
            _output.WriteError(result.Error ?? "sync_failed", result.Message);
            // Example: an Error of "not_root" gives 5, while "unexpected_error" or null gives 1;
            // the same code is also written into the result file below.
            exitCode = result.Error is "not_admin" or "not_root" ? 5 : 1;
            if (!string.IsNullOrEmpty(settings.ResultFile))
            {
                try { File.WriteAllText(settings.ResultFile, JsonResultFormatter.FormatError(result.Error ?? "sync_failed", result.Message, exitCode)); }
                catch { }
            }
        }

        return exitCode;
    }
}
