namespace PelreTo.BackupLayer;

/// <summary>
/// Uniform contract over every destination transport/provider. The UI calls these directly so it has
/// no idea which provider is behind each one.
/// </summary>
public interface IBackupDestination : IDisposable
{
    /// <summary>Verify reachability and write access only - never writes any real data on its own.</summary>
    Task<DestinationTestResult> TestAsync();

    /// <summary>Upload a local file (an already-sealed .zip) to this destination.</summary>
    Task<DestinationSendResult> SendAsync(string localPath);

    /// <summary>List the backups currently present at this destination for the current scope.</summary>
    Task<List<DestinationFileInfo>> ListAsync();

    /// <summary>Download the named file back into <paramref name="targetPath"/>.</summary>
    Task FetchAsync(string fileName, string targetPath);

    /// <summary>Delete one remote backup (and its .meta sidecar, if any).</summary>
    Task<bool> DeleteAsync(string fileName);

    /// <summary>Short human-readable description of where backups are being sent.</summary>
    string Describe();
}

/// <summary>The protection layer a destination provides for the copies stored there.</summary>
public enum ProtectionLevel
{
    Basic,

    DeleteProtected,

    Immutable,

    External
}
