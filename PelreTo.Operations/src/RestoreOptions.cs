namespace PelreTo.Operations;

/// <summary>
/// Typed options for restoring a backup archive into a live
/// installation.  Immutable — override individual fields with a `with`
/// expression when needed.
/// </summary>
public record RestoreOptions(
    string  BackupPath,
    string? InstallDir   = null,
    string? ServiceName  = null);
