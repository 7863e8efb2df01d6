/*
 * Runs a minute-by-minute background loop that reads the local clock and makes two separate
 * checks: whether a daily backup is due and whether a weekly restore test is due. Each check
 * passes settings and last-run data from the backup facade to a static policy's Evaluate method.
 * It acts through the facade only when the decision says to run, then logs the outcome. Errors
 * from a pass are logged and the loop carries on, while cancellation during the wait ends it.
 */
using PelreTo.Facades;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelreTo.Services;

/// <summary>
/// Hourly is too coarse for a 23:00 backup window, so this service wakes every
/// minute and asks DailyBackupPolicy whether it is time.
/// </summary>
public sealed class BackupSchedulerService : BackgroundService
{
    private readonly IBackupFacade _backup;
    private readonly ILogger<BackupSchedulerService> _logger;

    public BackupSchedulerService(IBackupFacade backup, ILogger<BackupSchedulerService> logger)
    {
        _backup = backup;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("BackupSchedulerService: started (daily at {Time})", _backup.DailyBackupTime);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Both checks share this one try, so a throw from the daily check also skips that
                // minute's restore test; the next pass tries both again.
                EvaluateAndRun();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "BackupSchedulerService: daily backup evaluation failed");
            }

            try
            {
                // Passing the token lets shutdown cut the wait short instead of sitting out the
                // full minute.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void EvaluateAndRun()
    {
        // Both checks get one local (not UTC) timestamp, so they judge the same instant.
        var now = DateTime.Now;
        RunDailyEvaluation(now);
        RunWeeklyRestoreTest(now);
    }

    private void RunDailyEvaluation(DateTime now)
    {
        // When no daily backup exists yet, last is null and the policy receives a null creation
        // date.
        var last = _backup.GetLastDailyBackup();
        var decision = DailyBackupPolicy.Evaluate(
            _backup.DailyBackupEnabled,
            _backup.DailyBackupTime,
            now,
            last?.CreatedDate,
            _backup.PendingChanges);

        if (!decision.ShouldRun)
            return;

        var result = _backup.CreateDailyBackup();
        if (result.Success)
            _logger.LogInformation("BackupSchedulerService: daily backup created: {Path}", result.BackupPath);
        else
            _logger.LogError("BackupSchedulerService: daily backup failed: {Error}", result.ErrorMessage);
    }

    private void RunWeeklyRestoreTest(DateTime now)
    {
        var decision = WeeklyRestoreTestPolicy.Evaluate(
            _backup.RestoreTestEnabled,
            _backup.RestoreTestDay,
            now,
            _backup.LastRestoreTestAt);

        if (!decision.ShouldRun)
            return;

        var result = _backup.RunRestoreTest();
        if (result.Success)
            _logger.LogInformation("BackupSchedulerService: {Message} ({Duration} ms)", result.Message, result.DurationMs);
        else
            _logger.LogError("BackupSchedulerService: {Message}", result.Message);
    }
}
