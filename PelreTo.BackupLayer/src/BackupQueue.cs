using System;

namespace PelreTo.BackupLayer;

/// <summary>
/// An upload that failed and is waiting for a (back-off delayed) retry.
/// </summary>
public sealed class QueueItem
{
    public string DestinationId { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string FileName { get; set; } = "";
    public int Attempts { get; set; }
    public DateTime NextAttemptUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Back-off steps for retrying failed uploads, indexed by failed attempts
/// (1-based, clamped to the last entry).
/// </summary>
public static class SyncBackoff
{
    private static readonly TimeSpan[] Delays =
        [
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(240),
        ];

    /// <summary>
    /// Attempts 0 and 1 both give 1 minute, 3 gives 15 minutes, and 5 or more stays at 240 minutes.
    /// </summary>
    public static TimeSpan DelayFor(int attempts) => Delays[Math.Clamp(attempts - 1, 0, Delays.Length - 1)];
}
