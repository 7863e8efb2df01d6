/*
 * Deletes log rows older than a cutoff from the raw, device and system log tables in SQLite.
 * Before deleting, it counts the matching rows, and it can shrink the database file afterwards.
 * Retention runs take a cutoff in days and handle all three tables. Manual runs take hours and a
 * type list, then pause both log writers, VACUUM, and resume them. A preview does only the counts.
 * Each database step opens its own connection. Rows whose timestamp SQLite's datetime() cannot
 * parse are counted and deleted together with old rows.
 */
namespace PelreTo.Utilities;

using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Services;

public static class LogDatabaseCleaner
{
  /// <summary>
  /// Rows removed per DELETE statement. With at most 100 passes, one table loses at most 500,000
  /// rows per call.
  /// </summary>
  private const int DefaultChunkSize = 5000;

  /// <summary>
  /// Runs log retention policy - deletes logs older than specified days.
  /// </summary>
  public static LogCleanupResult RunRetentionPolicy(PelreTo.Core.Models.LogRetentionSettings settings)
  {
    // Only the raw-log writer's backlog is recorded here, not the auxiliary writer's.
    var result = new LogCleanupResult
    {
      WriterQueueDepthAtStart = RawLogWriter.PendingCount
    };
    var sw = System.Diagnostics.Stopwatch.StartNew();

    // A setting of zero or less skips all counting and deletion, but a run with zero totals is
    // still logged. Retention runs do not compact the file.
    if (settings.TimeRetentionDays > 0)
    {
      // The cutoff is local time. For example, 30 days at noon gives noon thirty days earlier.
      var cutoffDate = DateTime.Now.AddDays(-settings.TimeRetentionDays);

      var (rawMatched, rawUnparseable) = CountTableOlderThan("raw_logs", cutoffDate);
      var (deviceMatched, deviceUnparseable) = CountTableOlderThan("device_logs", cutoffDate);
      var (systemMatched, systemUnparseable) = CountTableOlderThan("system_logs", cutoffDate);

      // The matched totals include unparseable rows because the delete removes those as well.
      result.RawMatched = rawMatched + rawUnparseable;
      result.DeviceMatched = deviceMatched + deviceUnparseable;
      result.SystemMatched = systemMatched + systemUnparseable;
      result.UnparseableTimestamps = rawUnparseable + deviceUnparseable + systemUnparseable;

      result.DeviceDeleted = ClearTableOlderThan("device_logs", cutoffDate);
      result.RawDeleted = ClearTableOlderThan("raw_logs", cutoffDate);
      result.SystemDeleted = ClearTableOlderThan("system_logs", cutoffDate);
    }

    sw.Stop();
    result.DurationMs = sw.ElapsedMilliseconds;

    Logger.LogSystem(
      LogComponent.LOG_MAINTENANCE,
      $"Retention policy run ({settings.TimeRetentionDays} days): deleted {result.RawDeleted} raw, {result.DeviceDeleted} device, {result.SystemDeleted} system in {result.DurationMs}ms " +
      $"(writer queue at start: {result.WriterQueueDepthAtStart})"
    );

    return result;
  }

  /// <summary>
  /// Runs manual cleanup - deletes logs older than specified hours.
  /// </summary>
  public static LogCleanupResult RunManualCleanup(int keepHours, List<string>? types = null)
  {
    var selected = NormalizeTypes(types);
    var result = new LogCleanupResult
    {
      WriterQueueDepthAtStart = RawLogWriter.PendingCount
    };
    var sw = System.Diagnostics.Stopwatch.StartNew();
    // For example, keepHours 24 at 12:00 gives 12:00 the previous day. A value of 0 makes the
    // cutoff now, and a negative value puts it in the future.
    var cutoffDate = DateTime.Now.AddHours(-keepHours);

    if (selected.Contains("raw"))
    {
      var (matched, unparseable) = CountTableOlderThan("raw_logs", cutoffDate);
      result.RawMatched = matched + unparseable;
      result.UnparseableTimestamps += unparseable;
      result.RawDeleted = ClearTableOlderThan("raw_logs", cutoffDate);
    }
    if (selected.Contains("device"))
    {
      var (matched, unparseable) = CountTableOlderThan("device_logs", cutoffDate);
      result.DeviceMatched = matched + unparseable;
      result.UnparseableTimestamps += unparseable;
      result.DeviceDeleted = ClearTableOlderThan("device_logs", cutoffDate);
    }
    if (selected.Contains("system"))
    {
      var (matched, unparseable) = CountTableOlderThan("system_logs", cutoffDate);
      result.SystemMatched = matched + unparseable;
      result.UnparseableTimestamps += unparseable;
      result.SystemDeleted = ClearTableOlderThan("system_logs", cutoffDate);
    }

    sw.Stop();
    result.DurationMs = sw.ElapsedMilliseconds;

    Logger.LogSystem(
      LogComponent.LOG_MAINTENANCE,
      $"Manual cleanup (keepHours={keepHours}, types={string.Join(",", selected)}): " +
      $"deleted {result.RawDeleted} raw, {result.DeviceDeleted} device, {result.SystemDeleted} system in {result.DurationMs}ms"
    );

    // Compaction runs after every manual cleanup, even when nothing was deleted.
    CompactAfterCleanup(result);
    return result;
  }

  /// <summary>
  /// Counts rows the manual cleanup would delete, without deleting anything.
  /// </summary>
  public static LogCleanupPreview PreviewManualCleanup(int keepHours, List<string>? types = null)
  {
    // Uses the same normalization and cutoff as RunManualCleanup, so its totals match what a
    // cleanup started at the same moment would count.
    var selected = NormalizeTypes(types);
    var cutoffDate = DateTime.Now.AddHours(-keepHours);
    var result = new LogCleanupPreview();

    if (selected.Contains("raw"))
    {
      var (matched, unparseable) = CountTableOlderThan("raw_logs", cutoffDate);
      result.Raw = matched + unparseable;
      result.UnparseableTimestamps += unparseable;
    }
    if (selected.Contains("device"))
    {
      var (matched, unparseable) = CountTableOlderThan("device_logs", cutoffDate);
      result.Device = matched + unparseable;
      result.UnparseableTimestamps += unparseable;
    }
    if (selected.Contains("system"))
    {
      var (matched, unparseable) = CountTableOlderThan("system_logs", cutoffDate);
      result.System = matched + unparseable;
      result.UnparseableTimestamps += unparseable;
    }
    return result;
  }

  /// <summary>
  /// A null or empty list means all three types. Otherwise entries are trimmed, lowercased, limited
  /// to the three known names and deduplicated. For example, [" Raw", "DEVICE", "raw", "x"] gives
  /// ["raw", "device"]. A non-empty list of only unknown names gives an empty list, so nothing is
  /// processed.
  /// </summary>
  private static List<string> NormalizeTypes(List<string>? types)
  {
    if (types == null || types.Count == 0)
    {
      return ["raw", "device", "system"];
    }
    return types
      .Where(t => !string.IsNullOrWhiteSpace(t))
      .Select(t => t.Trim().ToLowerInvariant())
      .Where(t => t is "raw" or "device" or "system")
      .Distinct()
      .ToList();
  }

  /// <summary>
  /// Reclaim the disk space released by a completed cleanup. Pauses both log writers for the
  /// vacuum duration and records the before/after file size on the result.
  /// </summary>
  public static void CompactAfterCleanup(LogCleanupResult result)
  {
    // The raw writer is resumed in the finally block only when this call returned true.
    var rawPaused = RawLogWriter.PauseForMaintenance(TimeSpan.FromSeconds(15));
    // AuxLogWriter resets its pause flag whether or not its queue drained in 5 seconds, so it is
    // always resumed below.
    AuxLogWriter.PauseForMaintenance(TimeSpan.FromSeconds(5));
    try
    {
      var compaction = CompactDatabase();
      result.CompactionBeforeBytes = compaction.BeforeBytes;
      result.CompactionAfterBytes = compaction.AfterBytes;
      result.CompactionDurationMs = compaction.DurationMs;
    }
    catch (Exception ex)
    {
      // A failure leaves the three compaction fields at zero. The deletions have already been
      // committed by then.
      result.CompactionError = ex.Message;
      Logger.LogSystem(
        LogComponent.LOG_MAINTENANCE,
        "Database compaction failed after cleanup (deleted rows are safe; file size unchanged): " + ex.Message,
        logLevel: LogLevel.ERROR
      );
    }
    finally
    {
      if (rawPaused) RawLogWriter.ResumeFromMaintenance();
      AuxLogWriter.ResumeFromMaintenance();
    }
  }

  /// <summary>
  /// Physically compacts logs.db and returns before/after sizes plus duration.
  /// </summary>
  public static DatabaseCompactionResult CompactDatabase()
  {
    var header = new FileInfo(LogDatabase.GetLogDatabaseFileName());
    var beforeBytes = header.Exists ? header.Length : 0L;
    var sw = System.Diagnostics.Stopwatch.StartNew();

    using (var conn = LogDatabase.GetSqLiteConnection())
    {
      conn.Open();
      // 5-minute busy timeout so VACUUM waits for in-flight writers rather than failing.
      conn.Execute("PRAGMA busy_timeout=300000;");
      // SQLite applies a changed auto_vacuum mode to an existing database only when VACUUM
      // rebuilds it, so this must come before the VACUUM.
      conn.Execute("PRAGMA auto_vacuum=INCREMENTAL;");
      // Up to three attempts cover a transient lock conflict during VACUUM.
      for (var attempt = 1; ; attempt++)
      {
        // The exception filter retries attempts 1 and 2 after a 10-second sleep each. A third
        // failure propagates to the caller, which for CompactAfterCleanup is its catch block.
        try
        {
          conn.Execute("VACUUM;");
          break;
        }
        catch (Exception ex) when (attempt < 3)
        {
          Logger.LogSystem(
            LogComponent.LOG_MAINTENANCE,
            $"VACUUM attempt {attempt} failed, retrying in 10s: {ex.Message}",
            logLevel: LogLevel.WARN
          );
          Thread.Sleep(TimeSpan.FromSeconds(10));
        }
      }
    }

    sw.Stop();
    // Refresh is needed because FileInfo caches the length read when it was created.
    header.Refresh();
    var afterBytes = header.Exists ? header.Length : 0L;

    Logger.LogSystem(
      LogComponent.LOG_MAINTENANCE,
      $"Log database compacted: {beforeBytes} -> {afterBytes} bytes in {sw.ElapsedMilliseconds}ms"
    );

    return new DatabaseCompactionResult
    {
      BeforeBytes = beforeBytes,
      AfterBytes = afterBytes,
      DurationMs = sw.ElapsedMilliseconds
    };
  }

  private static int ClearTableOlderThan(string table, DateTime cutoff)
  {
    // This text format is the one SQLite's datetime() accepts, and the invariant culture keeps the
    // digits and separators fixed.
    var cutoffStr = cutoff.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    var total = 0;
    using var conn = LogDatabase.GetSqLiteConnection();
    conn.Open();
    // Each pass deletes rows older than the cutoff plus any whose timestamp does not parse
    // as a datetime (NULL/malformed), since those could never age out otherwise.
    for (var pass = 0; pass < 100; pass++)
    {
      int deleted;
      int remaining;
      using (var tx = conn.BeginTransaction())
      {
        // Each chunk is committed in its own transaction, so a failure in a later pass keeps the
        // rows already deleted. The table name is spliced into the SQL text; callers here pass
        // only the three fixed names.
        deleted = conn.Execute(
          $"DELETE FROM [{table}] WHERE id IN (SELECT id FROM [{table}] WHERE datetime(timestamp) < datetime(@Cutoff) OR datetime(timestamp) IS NULL LIMIT {DefaultChunkSize})",
          new { Cutoff = cutoffStr }, transaction: tx);
        tx.Commit();
        total += deleted;
      }
      // The recount uses the same predicate as the delete, so zero means the table is fully
      // cleaned.
      remaining = conn.QuerySingle<int>(
        $"SELECT COUNT(*) FROM [{table}] WHERE datetime(timestamp) < datetime(@Cutoff) OR datetime(timestamp) IS NULL",
        new { Cutoff = cutoffStr });
      if (remaining == 0) break;
      // Matching rows remain but none were deleted, so further passes would not make progress.
      if (deleted == 0)
      {
        Logger.LogSystem(LogComponent.LOG_MAINTENANCE,
          $"Cleanup anomaly on [{table}]: {remaining} rows still match after deletion pass",
          logLevel: LogLevel.WARN);
        break;
      }
      if (pass == 99)
      {
        Logger.LogSystem(LogComponent.LOG_MAINTENANCE,
          $"Cleanup of [{table}] left {remaining} matching rows after maximum passes",
          logLevel: LogLevel.WARN);
      }
    }
    return total;
  }

  private static (int Matched, int UnparseableTimestamps) CountTableOlderThan(string table, DateTime cutoff)
  {
    using var conn = LogDatabase.GetSqLiteConnection();
    conn.Open();
    var matched = conn.QuerySingle<int>(
      $"SELECT COUNT(*) FROM [{table}] WHERE datetime(timestamp) < datetime(@Cutoff)",
      new { Cutoff = cutoff.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) });
    // datetime(NULL) < x is NULL, not true, so these rows are never in the first count. The two
    // counts do not overlap, and their sum equals the rows the delete predicate targets.
    var unparseable = conn.QuerySingle<int>(
      $"SELECT COUNT(*) FROM [{table}] WHERE datetime(timestamp) IS NULL");
    return (matched, unparseable);
  }

  /// <summary>
  /// Gets current log database statistics.
  /// </summary>
  public static LogDatabaseStats GetStats()
  {
    try
    {
      using var conn = LogDatabase.GetSqLiteConnection();
      conn.Open();

      // Counts come back as int. A table with no rows gives 0.
      var deviceCount = conn.QuerySingleOrDefault<int>("SELECT COUNT(*) FROM device_logs");
      var rawCount = conn.QuerySingleOrDefault<int>("SELECT COUNT(*) FROM raw_logs");
      var systemCount = conn.QuerySingleOrDefault<int>("SELECT COUNT(*) FROM system_logs");

      // The oldest and newest dates come from device_logs only.
      var minDateStr = conn.QuerySingleOrDefault<string>("SELECT MIN(timestamp) FROM device_logs");
      var maxDateStr = conn.QuerySingleOrDefault<string>("SELECT MAX(timestamp) FROM device_logs");

      return new LogDatabaseStats
      {
        DeviceLogCount = deviceCount,
        RawLogCount = rawCount,
        SystemLogCount = systemCount,
        TotalLogCount = deviceCount + rawCount + systemCount,
        OldestLogDate = minDateStr != null ? DateTime.Parse(minDateStr) : null,
        NewestLogDate = maxDateStr != null ? DateTime.Parse(maxDateStr) : null
      };
    }
    catch (Exception ex)
    {
      Logger.LogSystem(LogComponent.LOG_MAINTENANCE, "Failed to get log stats: " + ex.Message, logLevel: LogLevel.ERROR);
      throw;
    }
  }
}

/// <summary>
/// Result of a cleanup operation.
/// </summary>
public class LogCleanupResult
{
  public int DeviceDeleted { get; set; }
  public int RawDeleted { get; set; }
  public int SystemDeleted { get; set; }
  public int TotalDeleted => DeviceDeleted + RawDeleted + SystemDeleted;
  /// <summary>
  /// The matched counts include unparseable timestamps. They are taken in a separate query before
  /// the delete, so they need not equal the deleted counts.
  /// </summary>
  public int RawMatched { get; set; }
  public int DeviceMatched { get; set; }
  public int SystemMatched { get; set; }
  public int UnparseableTimestamps { get; set; }
  public long DurationMs { get; set; }
  /// <summary>Raw-log writer queue depth when the cleanup started.</summary>
  public long WriterQueueDepthAtStart { get; set; }
  /// <summary>File size before/after the post-cleanup compaction (0 when compaction failed or wasn't run).</summary>
  public long CompactionBeforeBytes { get; set; }
  public long CompactionAfterBytes { get; set; }
  public long CompactionDurationMs { get; set; }
  public string? CompactionError { get; set; }
}

public class LogCleanupPreview
{
  /// <summary>
  /// Each property holds the matched plus unparseable rows for that table. A table that was not
  /// selected stays at 0.
  /// </summary>
  public int Raw { get; set; }
  public int Device { get; set; }
  public int System { get; set; }
  public int Total => Raw + Device + System;
  public int UnparseableTimestamps { get; set; }
}

public class DatabaseCompactionResult
{
  /// <summary>
  /// The sizes are in bytes, and a missing file counts as 0.
  /// </summary>
  public long BeforeBytes { get; set; }
  public long AfterBytes { get; set; }
  public long DurationMs { get; set; }
}

/// <summary>
/// Log database statistics.
/// </summary>
public class LogDatabaseStats
{
  public int DeviceLogCount { get; set; }
  public int RawLogCount { get; set; }
  public int SystemLogCount { get; set; }
  public int TotalLogCount { get; set; }
  /// <summary>
  /// Both dates are null when device_logs is empty.
  /// </summary>
  public DateTime? OldestLogDate { get; set; }
  public DateTime? NewestLogDate { get; set; }
}
