namespace PelreTo.Services;

using System.Collections.Concurrent;
using System.Text.Json;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;

/// <summary>
/// Background writer for RawLog entries, the twin of AuxLogWriter. Raw traffic is not dropped:
/// a batch the database refuses, or an entry that finds the queue full, goes to a journal file
/// beside logs.db (one JSON entry a line), which is written back once saving works again.
/// </summary>
public static class RawLogWriter
{
  private const int QueueCapacity = 20000;
  private const int BatchSize = 256;
  private const int BatchWindowMs = 50;
  private const int MaxSaveAttempts = 5;

  private static readonly BlockingCollection<RawLog> Queue = new(QueueCapacity);
  private static readonly ManualResetEventSlim NotPaused = new(initialState: true);
  private static readonly object JournalLock = new();

  private static long _pendingCount;
  private static int _started;

  public static void Enqueue(RawLog log)
  {
    EnsureStarted();
    Interlocked.Increment(ref _pendingCount);
    if (!Queue.TryAdd(log))
    {
      AppendToJournal([log]);
      Interlocked.Decrement(ref _pendingCount);
    }
  }

  public static long PendingCount => Interlocked.Read(ref _pendingCount);

  public static bool Flush(TimeSpan timeout)
  {
    var deadline = DateTime.UtcNow + timeout;
    while (Interlocked.Read(ref _pendingCount) > 0 && DateTime.UtcNow < deadline)
    {
      Thread.Sleep(20);
    }
    return Interlocked.Read(ref _pendingCount) == 0;
  }

  /// <summary>
  /// Drains the queue, then holds the writer idle until ResumeFromMaintenance. When the queue does
  /// not drain in time the writer is not paused and false is returned.
  /// </summary>
  public static bool PauseForMaintenance(TimeSpan timeout)
  {
    if (!Flush(timeout)) return false;
    NotPaused.Reset();
    return true;
  }

  public static void ResumeFromMaintenance() => NotPaused.Set();

  private static string JournalPath =>
    Path.Combine(Path.GetDirectoryName(LogDatabase.GetLogDatabaseFileName())!, "raw_logs.journal");

  private static void EnsureStarted()
  {
    if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
    var thread = new Thread(WriterLoop)
    {
      IsBackground = true,
      Name = "RawLogWriter",
      Priority = ThreadPriority.BelowNormal
    };
    thread.Start();
    AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush(TimeSpan.FromSeconds(3));
  }

  private static void WriterLoop()
  {
    var batch = new List<RawLog>(BatchSize);
    while (true)
    {
      try
      {
        NotPaused.Wait();
        ReplayJournal();

        RawLog first;
        try { first = Queue.Take(); }
        catch (ObjectDisposedException) { break; }

        batch.Clear();
        batch.Add(first);
        var windowEnd = DateTime.UtcNow.AddMilliseconds(BatchWindowMs);
        while (batch.Count < BatchSize && DateTime.UtcNow < windowEnd)
        {
          if (Queue.TryTake(out var next, 2)) batch.Add(next);
        }
        NotPaused.Wait();

        if (!SaveWithRetry(batch)) AppendToJournal(batch);
        Interlocked.Add(ref _pendingCount, -batch.Count);
      }
      catch (Exception ex)
      {
        Logger.LogSystem(LogComponent.LOG_MAINTENANCE, "RawLogWriter loop error: " + ex.Message, logLevel: LogLevel.ERROR);
      }
    }
  }

  private static bool SaveWithRetry(List<RawLog> batch)
  {
    for (var attempt = 1; attempt <= MaxSaveAttempts; attempt++)
    {
      try
      {
        RawLog.SaveRawLogsBatch(batch);
        return true;
      }
      catch (Exception ex)
      {
        if (attempt == MaxSaveAttempts)
        {
          Logger.LogSystem(LogComponent.LOG_MAINTENANCE,
            $"RawLogWriter could not save {batch.Count} entries after {attempt} attempts, kept in the journal: {ex.Message}",
            logLevel: LogLevel.ERROR);
          return false;
        }
        Thread.Sleep(Math.Min(200 * (1 << attempt), 5000));
      }
    }
    return false;
  }

  private static void AppendToJournal(IEnumerable<RawLog> logs)
  {
    try
    {
      lock (JournalLock)
      {
        File.AppendAllLines(JournalPath, logs.Select(l => JsonSerializer.Serialize(l)));
      }
    }
    catch (Exception ex)
    {
      Logger.LogSystem(LogComponent.LOG_MAINTENANCE, "RawLogWriter journal write failed: " + ex.Message, logLevel: LogLevel.ERROR);
    }
  }

  /// <summary>Writes journalled entries to the database; what still fails goes back to the journal.</summary>
  private static void ReplayJournal()
  {
    List<RawLog> logs;
    lock (JournalLock)
    {
      if (!File.Exists(JournalPath)) return;
      // A torn last line (crash during a write) is skipped.
      logs = File.ReadAllLines(JournalPath).Select(ParseJournalLine).OfType<RawLog>().ToList();
      File.Delete(JournalPath);
    }
    var saved = 0;
    try
    {
      foreach (var chunk in logs.Chunk(BatchSize))
      {
        RawLog.SaveRawLogsBatch(chunk.ToList());
        saved += chunk.Length;
      }
    }
    catch
    {
      AppendToJournal(logs.Skip(saved));
    }
  }

  private static RawLog? ParseJournalLine(string line)
  {
    try { return JsonSerializer.Deserialize<RawLog>(line); }
    catch (JsonException) { return null; }
  }
}
