/*
 * Checks a backup file named by --path without changing it. The verdict becomes an exit code,
 * console output and an optional JSON result file. BackupRestoreHelper.Validate does the
 * inspection, and any exception it throws becomes an invalid result, so every run reaches the
 * reporting steps. DescribeReason turns the reason code into the sentence used both in the console
 * error and in the result file's message field.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelreTo.CLI.Output;
using PelreTo.Operations;
using Spectre.Console.Cli;

namespace PelreTo.CLI.Commands.Install;

/// <summary>
/// Non-interactive, read-only backup validation: it inspects a backup ZIP (or .db)
/// and returns a structured verdict.
/// </summary>
public class BackupValidateCommand : AsyncCommand<BackupValidateCommandSettings>
{
    private readonly IOutputFormatter _output;

    public BackupValidateCommand(IOutputFormatter output)
    {
        _output = output;
    }

    protected override Task<int> ExecuteAsync(CommandContext context, BackupValidateCommandSettings settings, CancellationToken cancellationToken)
    {
        _output.SetFormat(settings.Format);

        BackupRestoreHelper.BackupValidationResult result;
        try
        {
            result = BackupRestoreHelper.Validate(settings.Path, null);
        }
        catch (Exception ex)
        {
            // An exception becomes an invalid result with reason "validation_error".
            // DescribeReason has no arm for that code, so the message reads "validation failed
            // (validation_error)".
            result = new BackupRestoreHelper.BackupValidationResult(false, "validation_error", null, "", ex.Message);
        }

        // Only two exit codes come out of this command: Success for a valid backup and
        // GeneralError for every kind of invalid one, including a thrown exception.
        int exitCode = result.Valid ? ExitCodes.Success : ExitCodes.GeneralError;

        if (result.Valid)
        {
            _output.WriteSuccess($"Backup is valid (database version {result.BackupVersion}).",
                new { valid = true, databaseVersion = result.BackupVersion, appVersion = result.AppVersion });
        }
        else
        {
            // A null reason is reported with the code "invalid_backup". DescribeReason(null) still
            // falls to its default arm, so the sentence reads "validation failed ()".
            _output.WriteError(result.Reason ?? "invalid_backup",
                $"Backup is not restorable: {DescribeReason(result.Reason)}",
                exitCode);
        }

        if (!string.IsNullOrEmpty(settings.ResultFile))
        {
            try
            {
                // The failure JSON is built with Format rather than FormatError so it can carry
                // the backup and app versions and the detail text next to the reason, message and
                // exit code.
                string json = result.Valid
                    ? JsonResultFormatter.FormatSuccess(new
                    {
                        valid = true,
                        databaseVersion = result.BackupVersion,
                        appVersion = result.AppVersion
                    })
                    : JsonResultFormatter.Format(new
                    {
                        success = false,
                        reason = result.Reason ?? "invalid_backup",
                        message = DescribeReason(result.Reason),
                        exitCode,
                        databaseVersion = result.BackupVersion,
                        appVersion = result.AppVersion,
                        error = result.Detail
                    });
                File.WriteAllText(settings.ResultFile, json);
            }
            catch
            {
                // Best-effort result file - never fail validation because of this.
            }
        }

        return Task.FromResult(exitCode);
    }

    /// <summary>
    /// Maps each known reason code to a readable sentence. Any other code, null included, is echoed
    /// inside "validation failed (...)" so no code is lost.
    /// </summary>
    private static string DescribeReason(string? reason) => reason switch
    {
        "file_not_found" => "the backup file was not found",
        "invalid_zip" => "the archive is not a valid PelreTo backup",
        "not_sqlite" => "the file is not a SQLite database backup",
        "integrity_check_failed" => "the database inside the backup failed the integrity check",
        "unsupported_backup_schema" => "the backup database has an unsupported schema",
        "unknown_backup_version" => "the backup database version could not be determined",
        "newer_than_installer" => "the backup database version is newer than this installer",
        _ => $"validation failed ({reason})"
    };
}
