/*
 * Exposes database backup settings and operations as an instance behind IBackupFacade, forwarding
 * every member to the static DatabaseBackupService except PendingChanges, which reads
 * BackupChangeFlag. The class keeps no state of its own, so callers see whatever the static
 * service returns at the moment of each call, and any call-order rules or exceptions come from
 * that service.
 */
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.Models;
using PelreTo.Services;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Facade som wrappar statisk DatabaseBackupService.
/// ViewModels anropar dessa metoder istället för DatabaseBackupService direkt.
/// </summary>
public sealed class BackupFacade : IBackupFacade
{
    // --- Settings-läsning (synkrona getters) ---
    public int MaxBackupsToKeep => DatabaseBackupService.MaxBackupsToKeep;
    public bool EnableCompression => DatabaseBackupService.EnableCompression;
    public bool AutoCleanup => DatabaseBackupService.AutoCleanup;
    public bool CreatePreMigrationEnabled => DatabaseBackupService.CreatePreMigrationBackupEnabled;
    public bool DailyBackupEnabled => DatabaseBackupService.DailyBackupEnabled;
    public string DailyBackupTime => DatabaseBackupService.DailyBackupTime;
    /// <summary>
    /// Comes from BackupChangeFlag rather than the backup service, and each read re-evaluates
    /// IsArmed, so the value is never cached here.
    /// </summary>
    public bool PendingChanges => BackupChangeFlag.IsArmed;

    public bool RestoreTestEnabled => DatabaseBackupService.RestoreTestEnabled;
    public string RestoreTestDay => DatabaseBackupService.RestoreTestDay;
    public System.DateTime? LastRestoreTestAt => DatabaseBackupService.LastRestoreTestAt;
    public string? LastRestoreTestMessage => DatabaseBackupService.LastRestoreTestMessage;

    // --- Metoder ---
    public RestoreTestResult RunRestoreTest()
    {
        return DatabaseBackupService.PerformRestoreTest();
    }

    public void InitializeBackupSettings()
    {
        DatabaseBackupService.InitializeBackupSettings();
    }

    /// <summary>
    /// The note defaults to an empty string, so callers that omit it pass "" rather than null to
    /// the service.
    /// </summary>
    public BackupResult CreateBackup(BackupType type, string note = "")
    {
        return DatabaseBackupService.CreateBackup(type, note);
    }

    public BackupResult CreatePreMigrationBackup()
    {
        return DatabaseBackupService.CreatePreMigrationBackup();
    }

    public BackupResult CreateLicenseUpdateBackup(string note = "")
    {
        return DatabaseBackupService.CreateLicenseUpdateBackup(note);
    }

    public BackupResult CreateDailyBackup()
    {
        return DatabaseBackupService.CreateDailyBackup();
    }

    public string GetBackupFolder()
    {
        return DatabaseBackupService.GetBackupFolder();
    }

    public List<BackupInfo> GetAvailableBackups()
    {
        return DatabaseBackupService.GetAvailableBackups();
    }

    public BackupInfo? GetLastDailyBackup()
    {
        return DatabaseBackupService.GetLastDailyBackup();
    }

    /// <summary>
    /// Takes a backup path while DeleteBackup takes a file name; both are passed on unchanged, so
    /// callers must supply the form each service method expects.
    /// </summary>
    public RestoreResult RestoreFromBackup(string backupPath)
    {
        return DatabaseBackupService.RestoreFromBackup(backupPath);
    }

    public bool DeleteBackup(string fileName)
    {
        return DatabaseBackupService.DeleteBackup(fileName);
    }

    public void CleanupOldBackups()
    {
        DatabaseBackupService.CleanupOldBackups();
    }
}
