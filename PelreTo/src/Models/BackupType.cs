namespace PelreTo.Models;

/// <summary>
/// Reason a database backup was created.
/// </summary>
public enum BackupType
{
    /// <summary>
    /// Values are explicit because a backup records its type. Existing numbers must not be
    /// renumbered.
    /// </summary>
    Manual = 0,
    Migration = 1,
    Restore = 2,
    LicenseUpdate = 3,
    Daily = 4,
    Legacy = 99
}
