using System;
using System.Collections.Concurrent;
using PelreTo.Services;
using PelreTo.Models.Logging;
using System.Text.Json;
using PelreTo.Enums.Logging;
using System.Timers;

namespace PelreTo.Helpers.Logging;

/// <summary>
/// Identifies a log message uniquely.
/// </summary>
public readonly struct DedupKey : IEquatable<DedupKey>
{
    /// <summary>
    /// Equality is ordinal on both strings, so the same message from two sessions forms two
    /// separate buckets.
    /// </summary>
    public readonly string SessionId { get; init; }
    public readonly string Message   { get; init; }

    public DedupKey(string sessionId, string message) =>
        (SessionId, Message) = (sessionId, message);

    public bool Equals(DedupKey other) =>
        SessionId == other.SessionId &&
        Message == other.Message;

    public override bool Equals(object? obj) =>
        obj is DedupKey other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(SessionId, Message);

    public static bool operator ==(DedupKey left, DedupKey right) =>
        left.Equals(right);

    public static bool operator !=(DedupKey left, DedupKey right) =>
        !(left == right);

    public void Deconstruct(out string sessionId, out string message)
    {
        sessionId = SessionId;
        message = Message;
    }
}

/// <summary>
/// Tracks the state of a deduplication group.
/// </summary>
internal class DedupEntry
{
    public string FirstMessage    { get; set; } = "";
    public DateTime FirstSeen     { get; set; }
    /// <summary>
    /// This is a field rather than a property so it can be passed by ref to Interlocked.Increment.
    /// </summary>
    public long Count;  // updated via Interlocked
    public DateTime WindowStart   { get; set; }
}

/// <summary>
/// Decision returned by the dedup evaluator.
/// </summary>
public readonly record struct Decision(bool Suppress);

/// <summary>
/// Connection-error log deduplication. Process-wide singleton.
/// </summary>
public static class ConnectionLogDedup
{
    private static readonly ConcurrentDictionary<DedupKey, DedupEntry>
        _map = new();

    private static readonly System.Timers.Timer _flushTimer;
    private static readonly object _timerLock = new object();
    private static bool _isProcessing = false;
    private static bool _shutdown = false;  // gate flushes during teardown

    public const int WindowSeconds   = 60;
    public const int FlushIntervalMs = 5_000;  // 5 seconds
    public const int MaxCountCap     = 200;    // Force flush on per-bucket-cap breach

    // Time source; internal so it can be replaced.
    internal static Func<DateTime> UtcNowProvider = () => DateTime.UtcNow;

    static ConnectionLogDedup()
    {
        // AutoReset keeps Elapsed firing every FlushIntervalMs on a pool thread. The timer starts
        // the first time the class is used.
        _flushTimer = new System.Timers.Timer(FlushIntervalMs);
        _flushTimer.Elapsed += FlushTimer_Elapsed;
        _flushTimer.AutoReset = true;
        _flushTimer.Start();
    }

    /// <summary>
    /// Evaluates whether a connection error should be logged or deduped.
    /// Returns Decision(true) if suppressed, Decision(false) if should be logged.
    /// </summary>
    public static Decision Evaluate(string message, string sessionId)
    {
        try
        {
            if (string.IsNullOrEmpty(message))
                return new Decision(false); // nothing to dedupe

            // A null session maps to empty, so null and empty sessions share one bucket.
            var key = new DedupKey(sessionId ?? "", message);
            var now = UtcNowProvider();

            // Under contention the factory may run more than once, but only one entry is stored
            // and returned to every caller. Count starts at 0 so that the increment below decides
            // who is first.
            var entry = _map.GetOrAdd(key, _ => new DedupEntry
            {
                FirstMessage = message,
                FirstSeen   = now,
                WindowStart = now,
                Count       = 0,
            });

            // Atomically increment count and check if this is the first occurrence
            long newCount = System.Threading.Interlocked.Increment(ref entry.Count);
            
            // Exactly one caller sees 1 per entry. Once a flush removes the entry, the next
            // occurrence creates a new one and is logged again.
            if (newCount == 1)
            {
                // First time seeing this message - log it normally
                return new Decision(false);
            }

            // Already logged once - suppress duplicates
            return new Decision(true);
        }
        catch
        {
            // Fail-open: if dedup raises, log normally (callers expect this to work).
            return new Decision(false);
        }
    }

    /// <summary>
    /// Drains the bucket map, emitting a single summary row per bucket
    /// that was seen more than once.
    /// </summary>
    public static void FlushAll() => FlushExpiredEntries(force: true);

    /// <summary>
    /// Shutdown method for ConnectionLogDedup - stops the flush timer 
    /// and performs final flush of all pending entries.
    /// </summary>
    public static void Shutdown()
    {
        _shutdown = true;  // gate subsequent timer ticks
        _flushTimer.Stop();
        _flushTimer.Dispose();
        // A forced flush summarises every bucket with more than one hit, even if its window is
        // still open.
        FlushAll();
    }
    
    private static void EmitSummary(DedupKey key, DedupEntry entry)
    {
        try
        {
            // This is measured at flush time, not at the last hit. For example, a bucket opened 63
            // s before a timer flush reports 63s, and a cap or forced flush can report less than
            // WindowSeconds.
            int windowDuration = (int)(UtcNowProvider() - entry.WindowStart).TotalSeconds;
            var msgJson = JsonSerializer.Serialize(
                LogMessage.FromText(
                    $"Connection error repeated {entry.Count} times within {windowDuration}s: {entry.FirstMessage}"
                ).Parts
            );
            // Without a session, the summary gets CONNECTION_ plus the current Unix seconds.
            var sid = !string.IsNullOrEmpty(key.SessionId) ? key.SessionId
                : $"CONNECTION_{DateTimeOffset.Now.ToUnixTimeSeconds()}";
            DatabaseLogService.LogSystemMessage(LogComponent.CONNECTION, msgJson, sid, LogLevel.WARN, "");
        }
        catch { }
    }

    private static void FlushTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        lock (_timerLock)
        {
            // A tick that finds the previous one still running, or shutdown begun, skips instead
            // of flushing concurrently.
            if (_isProcessing || _shutdown)
                return;
            
            _isProcessing = true;
        }

        try
        {
            FlushExpiredEntries(force: false);
        }
        catch
        {
            // Safety net. Flush must never throw back into the timer thread.
        }
        finally
        {
            lock (_timerLock)
            {
                _isProcessing = false;
            }
        }
    }

    /// <summary>
    /// Internal method that performs the actual flush operation.
    /// Flushes entries whose window has elapsed or whose count reached the cap, or all entries when forced.
    /// </summary>
    private static void FlushExpiredEntries(bool force)
    {
        var now = UtcNowProvider();
        var expiredKeys = new System.Collections.Generic.List<DedupKey>();
        
        foreach (var kvp in _map)
        {
            var key = kvp.Key;
            var entry = kvp.Value;
            
            // With 5 s ticks, a bucket is summarised 60 to 65 s after it opened, or at the first
            // tick after it reaches 200 hits.
            bool isExpired = (now - entry.WindowStart).TotalSeconds >= WindowSeconds
                             || entry.Count >= MaxCountCap;
            
            if (force || isExpired)
            {
                // A count of 1 means nothing was suppressed, so no summary row is written.
                if (entry.Count > 1)
                {
                    // Emit one summary line for the repeated message
                    EmitSummary(key, entry);
                }
                
                // The bucket is removed whether or not it was summarised, so its next occurrence
                // starts a fresh window.
                expiredKeys.Add(key);
            }
        }
        
        // Remove processed entries after iterating the map
        foreach (var key in expiredKeys)
        {
            _map.TryRemove(key, out _);
        }
    }
    
    internal static int GetMapSize()
    {
        return _map.Count;
    }
}
