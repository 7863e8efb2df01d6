/*
 * Mirrors finished backup artifacts to every enabled destination through one process-wide
 * instance. NotifyArtifact and ReconcileAsync add per-destination copy jobs to an in-memory queue,
 * and notifications mark destinations dirty. ProcessQueueAsync sends due jobs, reschedules
 * failures through SyncBackoff, then sweeps remote files that no longer exist locally. A single
 * lock guards the queue, the dirty set and the status map, and sends and listings run outside it.
 * Configs are reloaded from DestinationSettingsStore on each pass, so a disabled or removed
 * destination loses its pending work on the next ProcessQueueAsync.
 */
using PelreTo.BackupLayer.Security;

namespace PelreTo.BackupLayer;

/// <summary>
/// Best-effort mirror that copies finished artifacts to enabled destinations and
/// replays failures against the backoff schedule.
/// </summary>
public sealed class DestinationSyncManager
{
    /// <summary>
    /// Created once when the type initializes; the private constructor keeps other code from
    /// building a second queue.
    /// </summary>
    public static DestinationSyncManager Instance { get; } = new();
    private DestinationSyncManager() {}

    private readonly object _lock = new();
    private readonly List<QueueItem> _queue = [];

    /// <summary>
    /// Destinations whose mirror may be stale and still need a sweep. A deletion marks
    /// every destination pending — deletions don't enqueue copies, so without this the
    /// mirror waits for the next backup to sweep the orphan.
    /// </summary>
    private readonly HashSet<string> _mirrorPending = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries are created on demand by GetStatuses or TouchStatus and are never removed here, so a
    /// deleted destination's status stays in the list.
    /// </summary>
    private readonly Dictionary<string, DestinationStatus> _statuses = new();
    /// <summary>
    /// Supplies full paths of local artifacts; when unset, both ReconcileAsync and the sweep in
    /// ProcessQueueAsync work from an empty list.
    /// </summary>
    private Func<string[]>? _localArtifactsProvider;

    public void SetLocalArtifactsProvider(Func<string[]> provider) => _localArtifactsProvider = provider;

    public List<DestinationStatus> GetStatuses()
    {
        lock (_lock)
        {
            // Seeds a blank status for each enabled destination not seen yet, so new destinations
            // appear before their first sync. The returned list is new, but the status objects in
            // it are the live ones.
            foreach (var cfg in DestinationSettingsStore.Instance.Load().Where(c => c.Enabled))
                _statuses.TryAdd(cfg.Id, new DestinationStatus { DestinationId = cfg.Id });
            return _statuses.Values.ToList();
        }
    }

    public void NotifyArtifact(string localPath)
    {
        try
        {
            var configs = DestinationSettingsStore.Instance.Load().Where(c => c.Enabled).ToList();
            lock (_lock)
            {
                foreach (var cfg in configs)
                {
                    // Dedupes on destination plus full local path. A repeated notify for the same
                    // file adds nothing and does not set the dirty mark.
                    if (_queue.Any(q => q.DestinationId == cfg.Id && q.LocalPath == localPath)) continue;
                    // FileName is kept separately because deletions and reconcile match queued
                    // jobs by name, not by path.
                    _queue.Add(new QueueItem { DestinationId = cfg.Id, LocalPath = localPath, FileName = Path.GetFileName(localPath) });
                    _mirrorPending.Add(cfg.Id);
                }
            }
        }
        catch { /* never propagate into the backup pipeline */ }
    }

    /// <summary>
    /// Drop queued copies of an artifact removed locally. Every enabled destination is
    /// marked dirty, not just those still holding the file, so each one gets swept for
    /// anything that has gone extra.
    /// </summary>
    public void NotifyLocalDeletion(string fileName)
    {
        try
        {
            foreach (var cfg in DestinationSettingsStore.Instance.Load().Where(c => c.Enabled))
            {
                lock (_lock)
                {
                    // Matches on file name only, so a queued copy of a same-named file from
                    // another path is dropped too.
                    _queue.RemoveAll(q => q.DestinationId == cfg.Id && q.FileName == fileName);
                    _mirrorPending.Add(cfg.Id);
                }
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>Compare local artifact list to remote state. Missing files get queued; remote extras go through the mirror sweep.</summary>
    public async Task ReconcileAsync()
    {
        var localArtifacts = _localArtifactsProvider?.Invoke() ?? Array.Empty<string>();
        // No artifacts is no reason to bail when a destination still mirrors stale
        // files — deleting the last backup is exactly when the orphan sweep matters.
        if (localArtifacts.Length == 0 && !DestinationSettingsStore.Instance.Load().Any(c => c.Enabled))
            return;
        // Names, not paths, are what the mirror sweep compares against remote listings.
        var localNames = localArtifacts.Select(Path.GetFileName).ToList();
        foreach (var cfg in DestinationSettingsStore.Instance.Load().Where(c => c.Enabled))
        {
            try
            {
                using var driver = DestinationRegistry.Create(cfg);
                var remote = await driver.ListAsync().ConfigureAwait(false);
                UpdateRemoteStats(cfg.Id, remote);
                // Matching is case-insensitive, so a local file whose name differs from the remote
                // one only by case counts as present.
                var remoteNames = remote.Select(f => f.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
                lock (_lock)
                {
                    foreach (var localPath in localArtifacts)
                    {
                        var localName = Path.GetFileName(localPath);
                        if (remoteNames.Contains(localName)) continue;
                        // Skips names already queued for this destination, so reconcile does not
                        // double a job that NotifyArtifact added.
                        if (_queue.Any(q => q.DestinationId == cfg.Id && q.FileName == localName)) continue;
                        _queue.Add(new QueueItem { DestinationId = cfg.Id, LocalPath = localPath, FileName = localName });
                    }
                }
                // Sweeps here but leaves the dirty flag set, since only ProcessQueueAsync clears
                // it. DeleteRemoteExtrasAsync lists the destination a second time.
                await DeleteRemoteExtrasAsync(cfg, driver, localNames).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed driver creation or listing is recorded on the status, and the loop
                // moves on to the next destination.
                TouchStatus(cfg.Id, s => s.LastError = "Reconcile failed: " + ex.Message);
            }
        }
    }

    public async Task ProcessQueueAsync()
    {
        List<QueueItem> due;
        HashSet<string> dirty;
        lock (_lock)
        {
            // Snapshots due items and dirty ids under the lock. Sends then run without holding it,
            // so notifications can proceed during network calls.
            due = _queue.Where(q => q.NextAttemptUtc <= DateTime.UtcNow).ToList();
            dirty = [.. _mirrorPending];
        }
        // Example: due items for A and B plus dirty {B, C} give targets {A, B, C}. C only gets the
        // sweep, because it has no due copies.
        var targets = due.Select(q => q.DestinationId).Concat(dirty).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        foreach (var destinationId in targets)
        {
            var cfg = DestinationSettingsStore.Instance.Load().FirstOrDefault(c => c.Id == destinationId && c.Enabled);
            // A destination that is gone or disabled loses all its queued items and its dirty
            // mark.
            if (cfg is null) { lock (_lock) { _queue.RemoveAll(q => q.DestinationId == destinationId); _mirrorPending.Remove(destinationId); } continue; }

            using var driver = DestinationRegistry.Create(cfg);
            // Counts failures in this pass only. Any single failure postpones the sweep and keeps
            // the destination dirty.
            var sendFailures = 0;
            foreach (var item in due.Where(q => q.DestinationId == destinationId))
            {
                try
                {
                    var result = await driver.SendAsync(item.LocalPath).ConfigureAwait(false);
                    if (result.Success)
                    {
                        // A sent item leaves the queue, and the status write resets the
                        // destination's failure streak.
                        lock (_lock) _queue.Remove(item);
                        TouchStatus(destinationId, status =>
                        {
                            status.Ok = true;
                            status.LastSuccessAt = DateTime.Now;
                            status.ConsecutiveFailures = 0;
                            status.LastError = null;
                        });
                    }
                    else
                    {
                        sendFailures++;
                        // FailItem pushes this item's next attempt out by the backoff delay and
                        // records the error on the status.
                        FailItem(item, result.Message);
                    }
                }
                catch (Exception ex)
                {
                    sendFailures++;
                    FailItem(item, ex.Message);
                }
            }

            // The sweep runs for every destination that may be stale — newly added
            // ones included — but only once every due copy went through; the dirty
            // flag is cleared after the sweep.
            if (sendFailures == 0)
            {
                // Local names are read again here, so files added or removed while the sends ran
                // are taken into account.
                var localNames = (_localArtifactsProvider?.Invoke() ?? []).Select(Path.GetFileName).ToList();
                await DeleteRemoteExtrasAsync(cfg, driver, localNames).ConfigureAwait(false);
                // Cleared even if some remote deletes failed, because DeleteRemoteExtrasAsync
                // records those errors instead of throwing.
                lock (_lock) _mirrorPending.Remove(destinationId);
            }
        }
    }

    public void SetProtection(string destinationId, ProtectionLevel protection)
        => TouchStatus(destinationId, s => s.Protection = protection);

    public async Task SyncNowAsync(string destinationId)
    {
        var cfg = DestinationSettingsStore.Instance.Find(destinationId);
        // Returns without doing anything for unknown or disabled ids.
        if (cfg is null || !cfg.Enabled) return;
        // Reconcile covers every enabled destination, not just this one, so others may gain queued
        // copies as well.
        await ReconcileAsync().ConfigureAwait(false);
        // Marking this destination's items due now bypasses their backoff. The next pass also
        // processes other destinations whose items are already due.
        lock (_lock)
            foreach (var item in _queue.Where(q => q.DestinationId == destinationId))
                item.NextAttemptUtc = DateTime.UtcNow;
        await ProcessQueueAsync().ConfigureAwait(false);
    }

    /// <summary>Download a single remote artifact for restore. Caller is responsible for cleanup.</summary>
    public async Task<string> FetchToTempAsync(string destinationId, string fileName)
    {
        // Unlike SyncNowAsync, this does not check Enabled, so a disabled destination can still be
        // fetched from.
        var cfg = DestinationSettingsStore.Instance.Find(destinationId)
                  ?? throw new InvalidOperationException("Destination not found");
        using var driver = DestinationRegistry.Create(cfg);
        var tempDir = Path.Combine(Path.GetTempPath(), $"pelreto-fetch-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        // GetFileName strips any directory part from the remote name, so the file always lands
        // inside the fresh temp directory.
        var tempPath = Path.Combine(tempDir, Path.GetFileName(fileName));
        await driver.FetchAsync(fileName, tempPath).ConfigureAwait(false);
        return tempPath;
    }

    // ------------------------------------------------------------------
    // helpers

    private async Task DeleteRemoteExtrasAsync(DestinationConfig config, IBackupDestination driver, List<string> localNames)
    {
        if (config.ManagedExternally) return;
        try
        {
            var remote = await driver.ListAsync().ConfigureAwait(false);
            UpdateRemoteStats(config.Id, remote);
            // DestinationMirror picks which remote names to delete, given the local names and the
            // fresh listing.
            foreach (var remoteName in DestinationMirror.SelectRemoteDeletions(localNames, remote, config.ManagedExternally))
            {
                // A failed delete is recorded, and the loop continues with the next name.
                try { await driver.DeleteAsync(remoteName).ConfigureAwait(false); }
                catch (Exception delEx) { TouchStatus(config.Id, s => s.LastError = $"Mirror delete failed for {remoteName}: {delEx.Message}"); }
            }
        }
        catch (Exception ex)
        {
            // Reached when the listing itself fails; nothing is deleted then.
            TouchStatus(config.Id, s => s.LastError = "Mirror pass failed: " + ex.Message);
        }
    }

    private void FailItem(QueueItem item, string error)
    {
        item.Attempts++;
        // Attempts grows by one per failure, and SyncBackoff maps the new count to the wait before
        // the next try.
        item.NextAttemptUtc = DateTime.UtcNow + SyncBackoff.DelayFor(item.Attempts);
        TouchStatus(item.DestinationId, s =>
        {
            s.Ok = false;
            s.LastError = error;
            // Counts across all items of the destination and is reset by any successful send.
            s.ConsecutiveFailures++;
        });
    }

    private void UpdateRemoteStats(string destinationId, List<DestinationFileInfo> files)
        => TouchStatus(destinationId, s =>
        {
            s.RemoteCount = files.Count;
            s.RemoteSize = files.Sum(f => f.Size);
        });

    private void TouchStatus(string destinationId, Action<DestinationStatus> update)
    {
        lock (_lock)
        {
            // Creates a status on first touch, so updates for ids that GetStatuses never listed
            // are still recorded.
            if (!_statuses.TryGetValue(destinationId, out var status))
            {
                status = new DestinationStatus { DestinationId = destinationId };
                _statuses[destinationId] = status;
            }
            lock (status)
            {
                update(status);
                // Recomputed after each update, so PendingCount reflects the queue as of the last
                // touch, not live.
                status.PendingCount = _queue.Count(q => q.DestinationId == destinationId);
            }
        }
    }
}
