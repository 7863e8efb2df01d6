namespace PelreTo.Services;

using System.Collections.Concurrent;
using System.Threading;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;

/// <summary>
/// Background writer for DeviceLog and SystemLog entries (raw logs have their own
/// RawLogWriter). Bounded queue, batched saves, retry with backoff; a permanent batch failure
/// DROPS the batch (error log entry + counter) instead of throwing, so a database outage can
/// cost diagnostic log rows but never service availability.
/// </summary>
public static class AuxLogWriter
{
  private const int QueueCapacity = 20000;
  private const int BatchSize = 256;
  private const int BatchWindowMs = 50;
  private const int MaxSaveAttempts = 5;

  private sealed class PendingAuxLog
  {
    public DeviceLog? Device { get; init; }
    public SystemLog? System { get; init; }
  }

  /// <summary>
  /// Bounded to 20000 entries; TryAdd fails at once when full, so producers never block.
  /// </summary>
  private static readonly BlockingCollection<PendingAuxLog> Queue = new(QueueCapacity);

  // Held reset during maintenance so the writer loop does not start a save.
  private static readonly ManualResetEventSlim NotPaused = new(initialState: true);

  private static long _pendingCount;
  private static long _droppedDevice;
  private static long _droppedSystem;
  private static int _started;

  // ------------------------------------------------------------------ public API

  public static void EnqueueDevice(DeviceLog log)
  {
    EnsureStarted();
    // Counting before the add keeps PendingCount from dipping below the real backlog while the
    // writer is taking the item.
    Interlocked.Increment(ref _pendingCount);
    if (!Queue.TryAdd(new PendingAuxLog { Device = log }))
    {
      Interlocked.Increment(ref _droppedDevice);
      Interlocked.Decrement(ref _pendingCount);
    }
  }

  public static void EnqueueSystem(SystemLog log)
  {
    EnsureStarted();
    Interlocked.Increment(ref _pendingCount);
    if (!Queue.TryAdd(new PendingAuxLog { System = log }))
    {
      Interlocked.Increment(ref _droppedSystem);
      Interlocked.Decrement(ref _pendingCount);
    }
  }

  /// <summary>
  /// Waits only on the counter, so it returns false on timeout even if the writer is still saving.
  /// </summary>
  public static bool Flush(TimeSpan timeout)
  {
    var deadline = DateTime.UtcNow + timeout;
    while (Interlocked.Read(ref _pendingCount) > 0 && DateTime.UtcNow < deadline)
    {
      Thread.Sleep(20);
    }
    return Interlocked.Read(ref _pendingCount) == 0;
  }

  public static long PendingCount => Interlocked.Read(ref _pendingCount);

  public static long DroppedDeviceCount => Interlocked.Read(ref _droppedDevice);

  public static long DroppedSystemCount => Interlocked.Read(ref _droppedSystem);

  /// <summary>Flush pending entries and hold the writer loop idle until ResumeFromMaintenance.</summary>
  public static bool PauseForMaintenance(TimeSpan timeout)
  {
    var drained = Flush(timeout);
    // The gate closes after draining, so entries enqueued during maintenance wait in the queue
    // rather than being written.
    NotPaused.Reset();
    return drained;
  }

  public static void ResumeFromMaintenance() => NotPaused.Set();

  // ------------------------------------------------------------------ writer loop

  private static void EnsureStarted()
  {
    if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
    var thread = new Thread(WriterLoop)
    {
      IsBackground = true,
      Name = "AuxLogWriter",
      Priority = ThreadPriority.BelowNormal
    };
    thread.Start();
    // On exit, up to 3 seconds are given to drain; what is still queued after that is lost.
    AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush(TimeSpan.FromSeconds(3));
  }

  private static void WriterLoop()
  {
    var batch = new List<PendingAuxLog>(BatchSize);
    while (true)
    {
      try
      {
        // Checked before the blocking Take and again before saving, so a pause that starts while a
        // batch is collected still holds back the write.
        NotPaused.Wait();

        PendingAuxLog first;
        try { first = Queue.Take(); }
        catch (ObjectDisposedException) { break; }

        batch.Clear();
        batch.Add(first);
        var windowEnd = DateTime.UtcNow.AddMilliseconds(BatchWindowMs);
        // A batch closes at 256 entries or 50 ms after the first one arrives, whichever comes
        // first.
        while (batch.Count < BatchSize && DateTime.UtcNow < windowEnd)
        {
          if (Queue.TryTake(out var next, 2)) batch.Add(next);
        }
        NotPaused.Wait();

        var deviceLogs = batch.Where(i => i.Device != null).Select(i => i.Device!).ToList();
        var systemLogs = batch.Where(i => i.System != null).Select(i => i.System!).ToList();

        var droppedDevice = SaveWithRetry(deviceLogs, DeviceLog.SaveDeviceLogsBatch);
        var droppedSystem = SaveWithRetry(systemLogs, SystemLog.SaveSystemLogsBatch);
        // Decremented after both saves, whether rows were saved or dropped, so Flush can finish
        // during an outage.
        Interlocked.Add(ref _pendingCount, -batch.Count);
        ReportDropsIfRecovered(droppedDevice, droppedSystem);
      }
      catch (Exception ex)
      {
        Logger.LogSystem(
          LogComponent.LOG_MAINTENANCE,
          "AuxLogWriter loop error: " + ex.Message,
          logLevel: LogLevel.ERROR
        );
      }
    }
  }

  /// <summary>
  /// Retries transient failures with backoff; on exhaustion DROPS the batch (returns its
  /// size) rather than throwing, so one unreachable database can never wedge or kill the
  /// writer loop.
  /// </summary>
  private static int SaveWithRetry<T>(List<T> batch, Action<List<T>> save)
  {
    if (batch.Count == 0) return 0;
    for (var attempt = 1; attempt <= MaxSaveAttempts; attempt++)
    {
      try
      {
        save(batch);
        return 0;
      }
      catch (Exception ex)
      {
        if (attempt == MaxSaveAttempts)
        {
          Logger.LogSystem(
            LogComponent.LOG_MAINTENANCE,
            $"AuxLogWriter dropped {batch.Count} entries after {attempt} failed attempts: {ex.Message}",
            logLevel: LogLevel.ERROR
          );
          return batch.Count;
        }
        // Backoff is 400, 800, 1600, 3200 ms for attempts one to four, capped at 5000.
        Thread.Sleep(Math.Min(200 * (1 << attempt), 5000));
      }
    }
    return 0;
  }

  private static void ReportDropsIfRecovered(int droppedDevice, int droppedSystem)
  {
    if (droppedDevice > 0) Interlocked.Add(ref _droppedDevice, droppedDevice);
    if (droppedSystem > 0) Interlocked.Add(ref _droppedSystem, droppedSystem);

    // Dropped counters build up until a batch has no drops, then are reported once and reset to
    // zero; so the public dropped counts fall back to zero after recovery, including counts from a
    // full queue.
    if (droppedDevice > 0 || droppedSystem > 0) return; // already logged at drop time

    // Recovered (a save succeeded): report the accumulated drops once and reset.
    var totalDevice = Interlocked.Exchange(ref _droppedDevice, 0);
    var totalSystem = Interlocked.Exchange(ref _droppedSystem, 0);
    if (totalDevice > 0 || totalSystem > 0)
    {
      Logger.LogSystem(
        LogComponent.LOG_MAINTENANCE,
        $"AuxLogWriter dropped {totalDevice} device and {totalSystem} system log entries during a database outage; " +
        "logging has recovered (raw log entries remain protected by their own journal)",
        logLevel: LogLevel.WARN
      );
    }
  }
}
