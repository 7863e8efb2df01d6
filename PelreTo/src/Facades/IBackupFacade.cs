/*
 * Contract for database backup work. Read-only properties expose the backup settings, and methods
 * create backups of several kinds, list and restore them, delete them, run a restore test and
 * remove old ones. Create operations report through BackupResult and restores through
 * RestoreResult.
 */
using PelreTo.Models;
using PelreTo.Services;
using System;
using System.Collections.Generic;

namespace PelreTo.Facades
{
    public interface IBackupFacade
    {
        int MaxBackupsToKeep { get; }
        bool EnableCompression { get; }
        bool AutoCleanup { get; }
        bool CreatePreMigrationEnabled { get; }
        bool DailyBackupEnabled { get; }
        string DailyBackupTime { get; }
        bool PendingChanges { get; }
        bool RestoreTestEnabled { get; }
        string RestoreTestDay { get; }
        DateTime? LastRestoreTestAt { get; }
        string LastRestoreTestMessage { get; }

        RestoreTestResult RunRestoreTest();
        void InitializeBackupSettings();
        /// <summary>
        /// The note defaults to an empty string, so callers may omit it.
        /// </summary>
        BackupResult CreateBackup(BackupType type, string note = "");
        BackupResult CreatePreMigrationBackup();
        BackupResult CreateLicenseUpdateBackup(string note = "");
        BackupResult CreateDailyBackup();
        string GetBackupFolder();
        List<BackupInfo> GetAvailableBackups();
        BackupInfo GetLastDailyBackup();
        RestoreResult RestoreFromBackup(string backupPath);
        /// <summary>
        /// This takes a file name, while RestoreFromBackup takes a full path.
        /// </summary>
        bool DeleteBackup(string fileName);
        void CleanupOldBackups();
    }
}
