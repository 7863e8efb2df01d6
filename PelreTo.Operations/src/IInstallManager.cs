/*
 * Declares the install lifecycle: a default directory, version and installed checks, and
 * asynchronous install, uninstall, upgrade, metadata sync and backup restore, each yielding an
 * InstallResult.
 */
namespace PelreTo.Operations;

/// <summary>
/// Install lifecycle management.
/// </summary>
public interface IInstallManager
{
    string DefaultInstallDirectory { get; }
    string GetInstalledVersion();
    bool IsInstalled();

    Task<InstallResult> InstallAsync(InstallOptions options);
    Task<InstallResult> UninstallAsync(UninstallOptions options);
    Task<InstallResult> UpgradeAsync(UpgradeOptions options);
    Task<InstallResult> SyncMetadataAsync(SyncOptions options);
    Task<InstallResult> RestoreBackupAsync(RestoreOptions options);
}
