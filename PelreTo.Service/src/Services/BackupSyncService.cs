/*
 * Keeps off-site destinations in step with local backups by tying the shared
 * DestinationSyncManager to this hosted service's lifetime. At start it gives the manager a
 * callback that lists local backup files and subscribes to DatabaseBackupService's static created
 * and deleted events. It then runs one reconcile, and after that drains the manager's queue every
 * 30 seconds and reconciles on every tenth pass. The event handlers only queue work and catch
 * their own errors. Both subscriptions are removed in a finally block, so a stopped service gets
 * no more events.
 */
using PelreTo.Facades;
using PelreTo.BackupLayer;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelreTo.Services;

/// <summary>
/// Long-running worker that feeds DestinationSyncManager its inputs: a reaction
/// to every created or deleted backup, and a periodic queue drain and reconcile.
/// </summary>
public sealed class BackupSyncService : BackgroundService
{
    // Queue drain runs every 30s so off-site copies land promptly; a full reconcile
    // runs every 10th pass (5 min) rather than every pass.
    private const int TicksBetweenReconciles = 10;

    private readonly ILogger<BackupSyncService> _logger;
    private readonly IBackupFacade _backup;
    /// <summary>
    /// Counts successful drains; reconcile runs when it reaches 10, 20, 30 and so on.
    /// </summary>
    private int _tick;

    public BackupSyncService(ILogger<BackupSyncService> logger, IBackupFacade backup)
    {
        _logger = logger;
        _backup = backup;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var sync = DestinationSyncManager.Instance;
        // Registered before the first reconcile so the manager can already list local files at
        // startup.
        sync.SetLocalArtifactsProvider(GetLocalArtifacts);

        // These events are static, so they hold a reference to this instance until the finally
        // block unsubscribes.
        DatabaseBackupService.BackupCreated += OnBackupCreated;
        DatabaseBackupService.BackupDeleted += OnBackupDeleted;

        _logger.LogInformation("BackupSyncService: started");

        try
        {
            // One reconcile pass at startup, before the first queue drain.
            try
            {
                // A failed startup reconcile is only logged; the drain loop still starts.
                await sync.ReconcileAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "BackupSyncService: startup reconcile failed");
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await sync.ProcessQueueAsync().ConfigureAwait(false);

                    _tick++;
                    // A throw from ProcessQueueAsync skips the increment, so failed passes don't
                    // count toward the next reconcile.
                    if (_tick % TicksBetweenReconciles == 0)
                        await sync.ReconcileAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "BackupSyncService: sync pass failed");
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            // Runs on a normal break and on an unexpected exception alike, so the handlers never
            // outlive the loop.
            DatabaseBackupService.BackupCreated -= OnBackupCreated;
            DatabaseBackupService.BackupDeleted -= OnBackupDeleted;
        }
    }

    /// <summary>
    /// Exceptions are caught here because an event handler's exception would otherwise propagate
    /// back into the code raising BackupCreated.
    /// </summary>
    private void OnBackupCreated(string backupPath)
    {
        try
        {
            DestinationSyncManager.Instance.NotifyArtifact(backupPath);
            _logger.LogInformation("BackupSyncService: queued off-site sync for {FileName}", Path.GetFileName(backupPath));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "BackupSyncService: failed to queue off-site sync");
        }
    }

    /// <summary>
    /// Mirrors a local prune or manual delete to the off-site destinations.
    /// </summary>
    private void OnBackupDeleted(string fileName)
    {
        try
        {
            // The deleted event supplies a bare file name, whereas the created event supplies a
            // full path.
            DestinationSyncManager.Instance.NotifyLocalDeletion(fileName);
            _logger.LogInformation("BackupSyncService: queued off-site mirror deletion for {FileName}", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "BackupSyncService: failed to queue off-site mirror deletion");
        }
    }

    /// <summary>
    /// Returns full paths of local backup files, or an empty array if the folder is missing or
    /// listing fails, so the manager sees no local backups instead of an exception.
    /// </summary>
    private string[] GetLocalArtifacts()
    {
        try
        {
            var folder = _backup.GetBackupFolder();
            if (!Directory.Exists(folder))
                return Array.Empty<string>();

            // Keeps names such as PelreTo_Backup_a.zip and drops PelreTo_Backup_a.zip.meta,
            // case-insensitively.
            return Directory.GetFiles(folder, "PelreTo_Backup_*.*")
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
