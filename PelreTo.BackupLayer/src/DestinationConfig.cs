/*
 * Holds the settings of one mirror target and the sync health recorded for it. Each config gets a
 * random 32-hex-digit Id by default, and DestinationStatus is filled in by the sync manager's
 * queue, reconcile and mirror passes.
 */
namespace PelreTo.BackupLayer;

/// <summary>One configured mirror target.</summary>
public sealed class DestinationConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// When true, the sync manager skips the remote-extras deletion sweep for this destination.
    /// </summary>
    public bool ManagedExternally { get; set; }
    public Dictionary<string, string> Settings { get; set; } = [];

    /// <summary>
    /// Returns null instead of throwing when the key is absent.
    /// </summary>
    public string? Get(string key) => Settings.TryGetValue(key, out var v) ? v : null;
}

/// <summary>
/// Per-destination sync health, driven by the in-memory queue plus a remote reconcile pass.
/// </summary>
public sealed class DestinationStatus
{
    public string DestinationId { get; set; } = "";
    public bool Ok { get; set; }
    public DateTime? LastSuccessAt { get; set; }
    public string? LastError { get; set; }
    public int PendingCount { get; set; }
    public int ConsecutiveFailures { get; set; }
    public int RemoteCount { get; set; }
    public long RemoteSize { get; set; }
    public ProtectionLevel Protection { get; set; }
}
