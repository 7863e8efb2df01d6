/*
 * Creates, lists, rotates, restore-tests and restores file copies of the application's SQLite
 * database, stored as zip archives or plain .db files in a configurable folder. Every backup,
 * including the snapshot taken before a restore, goes through CreateBackup. CreateBackup checks
 * disk space, writes and validates the file, writes a JSON .meta sidecar, resets the change flag,
 * raises BackupCreated and then may run retention cleanup. Settings are read from the Setting
 * store on every property access, not cached, so a changed value takes effect on the next call.
 * Listing reads the folder newest-first and recovers each file's type from its sidecar or, failing
 * that, from its name.
 */
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Core;
using PelreTo.Helpers.Logging;
using PelreTo.Models;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace PelreTo.Services
{
    /// <summary>
    /// Keeps no state of its own apart from the two events; everything it knows lives on disk in
    /// the backup folder and in named Setting rows.
    /// </summary>
    public static class DatabaseBackupService
    {
        /// <summary>
        /// Appended to the full backup file name rather than replacing its extension, so a sidecar
        /// reads like "&lt;name&gt;.zip.meta"; listing drops files by this suffix.
        /// </summary>
        private const string BackupMetadataExtension = ".meta";
        /// <summary>
        /// Passed to the retention policy as a floor on how many of the newest backups survive
        /// cleanup, separate from the configured maximum.
        /// </summary>
        private const int MinKeepLatest = 3;

        /// <summary>
        /// Raised after a new backup file has been written. Subscribers receive the full path
        /// of the created file.
        /// </summary>
        public static event Action<string>? BackupCreated;

        /// <summary>
        /// Raised after a backup file has been deleted (manually or by retention cleanup).
        /// Subscribers receive the file name (not the full path).
        /// </summary>
        public static event Action<string>? BackupDeleted;

        // ── Configurable settings ────────────────────────────────────────────

        public static int MaxBackupsToKeep
        {
            // A missing row or null value falls back to 20. A non-numeric stored value makes
            // Convert.ToInt32 throw, which CleanupOldBackups catches and logs because it reads
            // this inside its try.
            get
            {
                Setting? setting = Setting.GetSettingsByName("BackupMaxCount");
                if (setting?.Value == null) return 20;

                return Convert.ToInt32(setting.Value);
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts "true" or "false" in any letter case and throws
        /// FormatException on other text. This flag picks both the file extension and whether the
        /// database is zipped.
        /// </summary>
        public static bool EnableCompression
        {
            get
            {
                Setting? setting = Setting.GetSettingsByName("BackupEnableCompression");
                if (setting?.Value == null) return true;

                return Convert.ToBoolean(setting.Value);
            }
        }

        /// <summary>
        /// When true, CreateBackup runs CleanupOldBackups after every successful backup; an unset
        /// value means on.
        /// </summary>
        public static bool AutoCleanup
        {
            get
            {
                Setting? setting = Setting.GetSettingsByName("BackupAutoCleanup");
                if (setting?.Value == null) return true;

                return Convert.ToBoolean(setting.Value);
            }
        }

        /// <summary>
        /// Read only by CreatePreMigrationBackup; when false, that method reports a skipped success
        /// instead of writing a file.
        /// </summary>
        public static bool CreatePreMigrationBackupEnabled
        {
            get
            {
                Setting? setting = Setting.GetSettingsByName("BackupCreatePreMigration");
                if (setting?.Value == null) return true;

                return Convert.ToBoolean(setting.Value);
            }
        }

        public static bool DailyBackupEnabled
        {
            get
            {
                Setting? setting = Setting.GetSettingsByName("BackupDailyEnabled");
                if (setting?.Value == null) return true;

                return Convert.ToBoolean(setting.Value);
            }
        }

        /// <summary>
        /// Returned as raw text without parsing; the fallback matches the value
        /// InitializeBackupSettings seeds.
        /// </summary>
        public static string DailyBackupTime
        {
            get
            {
                return Setting.GetSettingsByName("BackupDailyTime")?.Value ?? "02:00";
            }
        }

        public static bool RestoreTestEnabled
        {
            get
            {
                Setting? setting = Setting.GetSettingsByName("BackupRestoreTestEnabled");
                if (setting?.Value == null) return true;

                return Convert.ToBoolean(setting.Value);
            }
        }

        /// <summary>
        /// Returned as raw text without parsing; the fallback matches the seeded default.
        /// </summary>
        public static string RestoreTestDay
        {
            get
            {
                return Setting.GetSettingsByName("BackupRestoreTestDay")?.Value ?? "Sunday";
            }
        }

        /// <summary>
        /// RecordRestoreTestRun stores this as a round-trip "O" string, which DateTime.TryParse
        /// reads back; a missing or unparseable value yields null, meaning no recorded run.
        /// </summary>
        public static DateTime? LastRestoreTestAt
        {
            get
            {
                string? value = Setting.GetSettingsByName("BackupRestoreTestLastRunAt")?.Value;
                if (DateTime.TryParse(value, out DateTime t)) return t;

                return null;
            }
        }

        public static string LastRestoreTestMessage
        {
            get
            {
                // Empty when no restore test has been recorded yet.
                return Setting.GetSettingsByName("BackupRestoreTestMessage")?.Value ?? "";
            }
        }

        /// <summary>
        /// Repeated calls are harmless and user changes survive, since a row is written only when
        /// it is missing. Any exception stops the loop and is logged, and defaults saved before it
        /// stay saved.
        /// </summary>
        public static void InitializeBackupSettings()
        {
            try
            {
                // Only settings that do not exist yet are created; existing values are kept.
                (string Name, string Value)[] defaults =
                {
                    ("BackupMaxCount", "20"),
                    ("BackupEnableCompression", "true"),
                    ("BackupLocation", "Backups"),
                    ("BackupAutoCleanup", "true"),
                    ("BackupCreatePreMigration", "true"),
                    ("BackupDailyEnabled", "true"),
                    ("BackupDailyTime", "02:00"),
                    ("BackupRestoreTestEnabled", "true"),
                    ("BackupRestoreTestDay", "Sunday")
                };

                foreach ((string Name, string Value) item in defaults)
                {
                    Setting existing = Setting.GetSettingsByName(item.Name);
                    // A lookup that finds no row is expected to return an object with ID 0; that
                    // zero ID is what marks a setting as missing here.
                    if (existing.ID == 0)
                    {
                        Setting.SaveSettings(new Setting
                        {
                            Name = item.Name,
                            Value = item.Value
                        });
                    }
                }

                Logger.LogSystem(LogComponent.BACKUP, "Backup settings initialized");
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.BACKUP, $"Failed to initialize backup settings: {ex.Message}", "", LogLevel.ERROR);
            }
        }

        // ── Core backup operations ───────────────────────────────────────────

        /// <summary>
        /// Creates a backup. Every backup runs through this single method; old backups are
        /// rotated by <see cref="CleanupOldBackups"/> when <see cref="AutoCleanup"/> is on.
        /// </summary>
        public static BackupResult CreateBackup(BackupType type, string note = "")
        {
            // Filled in on every path. Failures set Success false with an ErrorMessage and return
            // early, and the outer catch turns any exception into the same shape, so callers never
            // see a throw.
            BackupResult result = new BackupResult();
            try
            {
                string databasePath = Database.GetDatabaseFileName();

                // With no live database file there is nothing to copy, so the call fails before
                // the backup folder is created.
                if (!File.Exists(databasePath))
                {
                    result.Success = false;
                    result.ErrorMessage = "Source database file not found";
                    Logger.LogSystem(LogComponent.BACKUP, $"Backup failed: {result.ErrorMessage}", "", LogLevel.ERROR);
                    return result;
                }

                string backupFolder = GetBackupFolder();
                // The name embeds the current time to the second plus the type code, and its
                // extension follows EnableCompression.
                string backupFileName = GenerateBackupFileName(type);
                string backupPath = Path.Combine(backupFolder, backupFileName);

                // Created on demand, so a fresh install or a changed BackupLocation needs no
                // setup.
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }

                // Require free space of at least twice the source database size.
                FileInfo sourceInfo = new FileInfo(databasePath);
                // The drive comes from the backup folder's root, so free space is measured where
                // the file will be written, not on the database's drive.
                DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(backupFolder)!);
                // For a 50 MB database this demands 100 MB free; the margin is the same whether or
                // not compression is on.
                long requiredSpace = sourceInfo.Length * 2;

                if (driveInfo.AvailableFreeSpace < requiredSpace)
                {
                    result.Success = false;
                    result.ErrorMessage = "Insufficient disk space for backup";
                    Logger.LogSystem(LogComponent.BACKUP, $"Backup failed: {result.ErrorMessage}", "", LogLevel.ERROR);
                    return result;
                }

                if (EnableCompression)
                {
                    // Writes one zip entry named "database.db". Create mode opens the target as a
                    // new file, so an existing file of the same name raises an IOException, which
                    // the outer catch reports as a failed backup.
                    CreateCompressedBackup(databasePath, backupPath);
                }
                else
                {
                    // The plain copy overwrites any file of the same name.
                    File.Copy(databasePath, backupPath, true);
                }

                // Validation runs before the sidecar is written, so metadata is written only for
                // backups that passed. A zip must hold a non-empty "database.db" entry and a plain
                // copy must be non-empty.
                if (!ValidateBackup(backupPath))
                {
                    result.Success = false;
                    result.ErrorMessage = "Backup validation failed";
                    Logger.LogSystem(LogComponent.BACKUP, $"Backup failed: {result.ErrorMessage}", "", LogLevel.ERROR);
                    return result;
                }

                result.Success = true;
                result.BackupPath = backupPath;
                // The size of the written file, so with compression it is the zip size, not the
                // database size.
                result.FileSize = new FileInfo(backupPath).Length;
                result.CreatedDate = DateTime.Now;
                // Holds the short type code, the same token embedded in the file name.
                result.Reason = BackupTypeResolver.ToCode(type);

                // Runs after the file is complete because the sidecar stores its SHA-256 hash; a
                // failure here is logged inside WriteMetadata and does not fail the backup.
                WriteMetadata(backupPath, type, note, result.FileSize);

                // Bytes are shown in binary megabytes, for example 3,145,728 bytes / 1024 / 1024
                // prints "3.00 MB".
                Logger.LogSystem(LogComponent.BACKUP, $"Backup created successfully ({type}): {backupFileName} (Size: {result.FileSize / 1024.0 / 1024.0:F2} MB)");

                // The backup now reflects the current database.
                BackupChangeFlag.Reset();
                // Subscriber exceptions are swallowed so a faulty listener cannot turn a written,
                // validated backup into a reported failure. The event fires before cleanup, so
                // listeners may next get BackupDeleted calls for rotated files.
                try { BackupCreated?.Invoke(backupPath); } catch { }

                if (AutoCleanup)
                {
                    // Runs after the new file is on disk, so the new backup is among those
                    // counted. Cleanup handles its own exceptions, so they never reach this
                    // method's catch.
                    CleanupOldBackups();
                }

                return result;
            }
            catch (Exception ex)
            {
                // Also reached when a setting holds text Convert cannot parse, or when the file
                // system or drive query throws.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                Logger.LogSystem(LogComponent.BACKUP, $"Backup creation failed: {ex.Message}", "", LogLevel.ERROR);
                return result;
            }
        }

        public static BackupResult CreatePreMigrationBackup()
        {
            // A disabled setting yields Success true with Skipped set, so a caller that gates a
            // migration on Success goes ahead without a file being written.
            if (!CreatePreMigrationBackupEnabled)
            {
                Logger.LogSystem(LogComponent.BACKUP, "Pre-migration backup skipped: disabled by settings", "", LogLevel.WARN);
                return new BackupResult
                {
                    Success = true,
                    Skipped = true,
                    ErrorMessage = "Pre-migration backup is disabled by settings"
                };
            }

            // The note records the running application version with a "v" prefix, for example
            // version 2.1.0 gives "v2.1.0", and it lands in the sidecar.
            return CreateBackup(BackupType.Migration, "v" + Helper.GetApplicationVersion());
        }

        public static BackupResult CreateLicenseUpdateBackup(string note = "")
        {
            // The note passes straight through to the sidecar.
            return CreateBackup(BackupType.LicenseUpdate, note);
        }

        public static BackupResult CreateDailyBackup()
        {
            return CreateBackup(BackupType.Daily);
        }

        // ── Listing, deletion, and retention ─────────────────────────────────

        public static List<BackupInfo> GetAvailableBackups()
        {
            // Returns an empty list, never null, when the folder is absent or cannot be read.
            List<BackupInfo> backups = new List<BackupInfo>();
            string backupFolder = GetBackupFolder();

            if (!Directory.Exists(backupFolder))
            {
                return backups;
            }

            try
            {
                // The wildcard also matches sidecars, so they are filtered out by suffix. File
                // creation time, not the timestamp in the name, drives the newest-first order, and
                // PerformRestoreTest relies on that order when it takes the first valid entry.
                string[] backupFiles = Directory.GetFiles(backupFolder, "PelreTo_Backup_*.*")
                                              .Where(f => !f.EndsWith(BackupMetadataExtension, StringComparison.OrdinalIgnoreCase))
                                              .OrderByDescending(f => File.GetCreationTime(f))
                                              .ToArray();

                foreach (string backupFile in backupFiles)
                {
                    // A failure on one file is logged and that file is left out, so one unreadable
                    // entry does not hide the rest.
                    try
                    {
                        FileInfo fileInfo = new FileInfo(backupFile);
                        (BackupType type, string note) = ResolveTypeAndNote(fileInfo.Name);

                        BackupInfo backupInfo = new BackupInfo
                        {
                            FilePath = backupFile,
                            FileName = fileInfo.Name,
                            CreatedDate = fileInfo.CreationTime,
                            FileSize = fileInfo.Length,
                            IsValid = ValidateBackup(backupFile),
                            BackupType = type,
                            Note = note,
                            Reason = note
                        };

                        backups.Add(backupInfo);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogSystem(LogComponent.BACKUP, $"Error processing backup file {backupFile}: {ex.Message}", "", LogLevel.ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.BACKUP, $"Error reading backup folder: {ex.Message}", "", LogLevel.ERROR);
            }

            return backups;
        }

        public static bool DeleteBackup(string fileName)
        {
            try
            {
                // The name is joined to the backup folder. The existence check runs before the
                // name check, so a missing file reports "not found" even when its name would also
                // be rejected.
                string backupPath = Path.Combine(GetBackupFolder(), fileName);

                if (!File.Exists(backupPath))
                {
                    Logger.LogSystem(LogComponent.BACKUP, $"Delete failed: file not found - {fileName}", "", LogLevel.ERROR);
                    return false;
                }

                // Only files carrying the backup prefix may be deleted.
                const string prefix = "PelreTo_Backup_";
                // The prefix test applies to the last path segment and ignores letter case.
                if (!Path.GetFileName(fileName).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogSystem(LogComponent.BACKUP, $"Delete rejected: invalid backup file name - {fileName}", "", LogLevel.ERROR);
                    return false;
                }

                File.Delete(backupPath);
                // The sidecar goes after the backup itself; its own failure is swallowed, so the
                // delete still counts as a success.
                TryDeleteMetadata(backupPath);
                Logger.LogSystem(LogComponent.BACKUP, $"Deleted backup: {fileName}");
                // Listeners get only the file name, as they do from CleanupOldBackups.
                NotifyDeleted(Path.GetFileName(fileName));

                return true;
            }
            catch (Exception ex)
            {
                // IO and permission errors return false rather than throwing.
                Logger.LogSystem(LogComponent.BACKUP, $"Failed to delete backup {fileName}: {ex.Message}", "", LogLevel.ERROR);
                return false;
            }
        }

        /// <summary>
        /// Recency-rotation cleanup (BackupMaxCount, default 20): deletes the backups chosen by
        /// <see cref="BackupRetentionPolicy"/>, keeping the most recent
        /// <see cref="MaxBackupsToKeep"/> and always the newest <see cref="MinKeepLatest"/>.
        /// </summary>
        public static void CleanupOldBackups()
        {
            try
            {
                // The current listing, newest first, goes to BackupRetentionPolicy with the
                // configured maximum and the floor of 3; only the files it returns are touched.
                IList<BackupInfo> toDelete = BackupRetentionPolicy.SelectForDeletion(GetAvailableBackups(), MaxBackupsToKeep, MinKeepLatest);

                foreach (BackupInfo backup in toDelete)
                {
                    try
                    {
                        // Each deletion has its own try so one locked file does not stop the rest.
                        // The sidecar removal and notification happen only when the file itself
                        // was deleted.
                        File.Delete(backup.FilePath);
                        TryDeleteMetadata(backup.FilePath);
                        NotifyDeleted(backup.FileName);
                        Logger.LogSystem(LogComponent.BACKUP, $"Cleaned up old backup: {backup.FileName}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogSystem(LogComponent.BACKUP, $"Failed to delete backup {backup.FileName}: {ex.Message}", "", LogLevel.ERROR);
                    }
                }

                // Counts the files selected, so the total includes any whose deletion failed and
                // was logged above.
                if (toDelete.Count > 0)
                {
                    Logger.LogSystem(LogComponent.BACKUP, $"Cleaned up {toDelete.Count} old backups");
                }
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.BACKUP, $"Backup cleanup failed: {ex.Message}", "", LogLevel.ERROR);
            }
        }

        /// <summary>
        /// The most recent Daily backup, or null if none exist.
        /// </summary>
        public static BackupInfo GetLastDailyBackup()
        {
            // Re-sorts on CreatedDate, which is the file creation time taken during listing; an
            // empty sequence gives null through FirstOrDefault.
            return GetAvailableBackups()
                .Where(b => b.BackupType == BackupType.Daily)
                .OrderByDescending(b => b.CreatedDate)
                .FirstOrDefault();
        }

        // ── Restore-test ─────────────────────────────────────────────────────

        /// <summary>
        /// Proves a backup is genuinely usable, not just present: copies the newest valid
        /// backup to a scratch directory, extracts it if compressed, and opens it as a
        /// read-only SQLite connection. The live database is never read from or written by
        /// this — it only ever touches files under the temp dir, which is removed afterward.
        /// </summary>
        public static RestoreTestResult PerformRestoreTest()
        {
            RestoreTestResult result = new RestoreTestResult();
            Stopwatch sw = Stopwatch.StartNew();
            // The "N" format gives a 32-digit hex GUID without hyphens, so each run gets its own
            // scratch folder and concurrent runs cannot share files.
            string scratchDir = Path.Combine(Path.GetTempPath(), $"mcrestoretest-{Guid.NewGuid():N}");

            try
            {
                Directory.CreateDirectory(scratchDir);

                // Because the listing is newest-first, this picks the most recent backup that
                // passes ValidateBackup and skips newer invalid ones.
                BackupInfo? latest = GetAvailableBackups().FirstOrDefault(b => b.IsValid);
                if (latest == null)
                {
                    result.Message = "No valid backup available to test.";
                    // Early returns here and below still pass through finally, which records the
                    // run and removes the scratch folder.
                    return result;
                }

                result.TestedFileName = latest.FileName;

                string copiedPath = Path.Combine(scratchDir, latest.FileName);
                // Copied without overwrite into the fresh folder, so every later step reads only
                // the copy.
                File.Copy(latest.FilePath, copiedPath);

                string dbPath = copiedPath;
                // Compression is judged by the copy's extension, the same rule IsCompressedBackup
                // uses.
                if (copiedPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    dbPath = Path.Combine(scratchDir, "restored.db");
                    using (ZipArchive archive = ZipFile.OpenRead(copiedPath))
                    {
                        // Unlike ExtractCompressedBackup, this takes the first entry whatever its
                        // name and writes it out as restored.db.
                        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault();
                        if (entry == null)
                        {
                            result.Message = "Backup archive is empty.";
                            return result;
                        }
                        entry.ExtractToFile(dbPath, overwrite: true);
                    }
                }

                // Read-only mode means opening cannot change the copy. Pooling=False releases the
                // file when the connection is disposed, which lets the finally block delete the
                // scratch folder.
                using (Microsoft.Data.Sqlite.SqliteConnection conn = new Microsoft.Data.Sqlite.SqliteConnection(
                    "Data Source=" + dbPath + "; Mode=ReadOnly; Foreign Keys=True;Pooling=False;"))
                {
                    conn.Open();
                    Microsoft.Data.Sqlite.SqliteCommand cmd = conn.CreateCommand();
                    // sqlite_master has one row per table, index, view and trigger, so zero means
                    // an empty schema. A file that is not SQLite fails at Open or at this query
                    // with an exception, caught below as a failed test.
                    cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master";
                    long tables = Convert.ToInt64(cmd.ExecuteScalar());
                    if (tables <= 0)
                    {
                        result.Message = "Backup opened but contains no schema.";
                        return result;
                    }
                }

                sw.Stop();
                result.Success = true;
                result.Message = $"Restore test passed: '{latest.FileName}' opened as a valid SQLite database.";
                return result;
            }
            catch (Exception ex)
            {
                // Copy, extraction and SQLite errors all end here, and the message carries the
                // exception text.
                result.Success = false;
                result.Message = $"Restore test failed: {ex.Message}";
                return result;
            }
            finally
            {
                sw.Stop();
                // Set in finally so the duration covers every path, including failures and early
                // returns.
                result.DurationMs = sw.ElapsedMilliseconds;
                // Cleanup errors are swallowed so they cannot replace the test's own result.
                try { Directory.Delete(scratchDir, true); } catch { }

                // Runs after the scratch folder is removed, on every exit path, so the last-run
                // time and message are saved even for failures.
                RecordRestoreTestRun(result);
            }
        }

        /// <summary>
        /// Persists the outcome of the most recent restore test, with
        /// <see cref="BackupChangeFlag"/> writes suppressed so that saving it does not mark
        /// the database as changed.
        /// </summary>
        private static void RecordRestoreTestRun(RestoreTestResult result)
        {
            // The using ends suppression even if a save throws. Every exception is swallowed,
            // including one from logging, so recording can never change the restore test's
            // outcome.
            try
            {
                using (BackupChangeFlag.SuppressWrites())
                {
                    Setting lastRun = Setting.GetSettingsByName("BackupRestoreTestLastRunAt");
                    // Stored in the round-trip "O" format that LastRestoreTestAt parses back.
                    lastRun.Value = DateTime.Now.ToString("O");
                    Setting.SaveSettings(lastRun);

                    Setting message = Setting.GetSettingsByName("BackupRestoreTestMessage");
                    message.Value = result.Message;
                    Setting.SaveSettings(message);
                }

                // Logged after both saves, at INFO for a pass and ERROR otherwise; if a save
                // throws, the catch skips this log too.
                Logger.LogSystem(LogComponent.BACKUP, result.Message, "", result.Success ? LogLevel.INFO : LogLevel.ERROR);
            }
            catch { }
        }

        // ── Restore ──────────────────────────────────────────────────────────

        public static RestoreResult RestoreFromBackup(string backupPath)
        {
            // Order matters: the source is validated and copied to a temp file, the current
            // database is snapshotted, and only then is the live file replaced.
            RestoreResult result = new RestoreResult();

            try
            {
                if (!File.Exists(backupPath))
                {
                    result.Success = false;
                    result.ErrorMessage = "Backup file not found";
                    return result;
                }

                // Checks that a plain source is non-empty, or that a zip holds a non-empty
                // "database.db" entry, before any file is touched.
                if (!ValidateBackup(backupPath))
                {
                    result.Success = false;
                    result.ErrorMessage = "Backup file is corrupted or invalid";
                    return result;
                }

                string databasePath = Database.GetDatabaseFileName();
                // The temp file sits beside the live database, so the final move stays inside one
                // folder. A leftover temp file from an earlier attempt is overwritten by the copy
                // or extraction.
                string tempPath = databasePath + ".restore_temp";

                if (IsCompressedBackup(backupPath))
                {
                    // ValidateBackup has already confirmed the "database.db" entry, which is the
                    // entry this extracts.
                    ExtractCompressedBackup(backupPath, tempPath);
                }
                else
                {
                    File.Copy(backupPath, tempPath, true);
                }

                // Non-destructive restore: snapshot the CURRENT database (the state being
                // replaced) before touching anything. PreRestoreBackupPath points to it.
                string currentVersion = Helper.GetApplicationVersion();
                // This goes through CreateBackup, so it also fires BackupCreated, resets the
                // change flag and may run retention cleanup. The restore source was already
                // copied to the temporary file, so that cleanup cannot take it away.
                BackupResult preRestore = CreateBackup(BackupType.Restore, "v" + currentVersion);

                // If the snapshot fails, the prepared temp copy is removed and the live database
                // is left as it was.
                if (!preRestore.Success)
                {
                    File.Delete(tempPath);
                    result.Success = false;
                    result.ErrorMessage = "Failed to backup current database before restore: " + preRestore.ErrorMessage;
                    return result;
                }

                // If File.Move then throws, the catch reports failure and the restored data
                // remains in the .restore_temp file.
                if (File.Exists(databasePath))
                {
                    File.Delete(databasePath);
                }

                File.Move(tempPath, databasePath);

                // The restored database is a known-good state; the pre-restore backup above
                // already captured the state that was replaced.
                BackupChangeFlag.Reset();

                result.Success = true;
                result.RestoredFromPath = backupPath;
                result.RestoredDate = DateTime.Now;
                result.PreRestoreBackupPath = preRestore.BackupPath;

                Logger.LogSystem(LogComponent.BACKUP, $"Database restored successfully from: {Path.GetFileName(backupPath)}");

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from copy, extraction, delete or move all end here and are logged.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                Logger.LogSystem(LogComponent.BACKUP, $"Database restoration failed: {ex.Message}", "", LogLevel.ERROR);
                return result;
            }
        }

        // ── Private helpers ──────────────────────────────────────────────────

        public static string GetBackupFolder()
        {
            // A rooted setting is used as is. A relative one, including the default "Backups", is
            // resolved under the application data folder.
            string backupLocationSetting = Setting.GetSettingsByName("BackupLocation")?.Value ?? "Backups";

            if (Path.IsPathRooted(backupLocationSetting))
                return backupLocationSetting;

            return Path.Combine(Database.GetAppDataFolder(), backupLocationSetting);
        }

        /// <summary>
        /// Backup file names follow the pattern
        ///   PelreTo_Backup_{yyyy-MM-dd_HH-mm-ss}_{X}.{ext}   where X is the type's code
        /// (<see cref="BackupTypeResolver.ToCode"/>), so names sort chronologically. Older
        /// files on disk may carry other reason tokens; <see cref="ResolveTypeAndNote"/>
        /// recognises those too.
        /// </summary>
        private static string GenerateBackupFileName(BackupType type)
        {
            // The date and time parts contain no underscores of their own, so the name splits on
            // '_' into exactly five parts, which ResolveTypeAndNote and ExtractReasonFromFileName
            // rely on.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // Reads the compression setting on its own, separately from CreateBackup's read.
            string extension = EnableCompression ? ".zip" : ".db";
            return $"PelreTo_Backup_{timestamp}_{BackupTypeResolver.ToCode(type)}{extension}";
        }

        /// <summary>
        /// Recovers a backup's type and note: the <see cref="BackupMetadata"/> sidecar is
        /// authoritative when present; the filename token is only the fallback for
        /// sidecar-less files, resolved through <see cref="BackupTypeResolver"/>.
        /// </summary>
        private static (BackupType type, string note) ResolveTypeAndNote(string fileName)
        {
            // The sidecar is looked up by name under the current backup folder, not beside
            // wherever the caller found the file.
            BackupMetadata meta = ReadMetadata(Path.Combine(GetBackupFolder(), fileName));
            if (meta != null)
            {
                // The stored type string is converted back through ParseCode.
                return (BackupTypeResolver.ParseCode(meta.BackupType), meta.Note);
            }

            string reason = ExtractReasonFromFileName(fileName);
            // For "PelreTo_Backup_yyyy-MM-dd_HH-mm-ss_X.zip" the underscore split gives five
            // parts, and index 4 is X. That is why four tokens are skipped.
            string fileToken = Path.GetFileNameWithoutExtension(fileName).Split('_').Skip(4).FirstOrDefault();

            if (fileToken != null)
            {
                BackupType canonical = BackupTypeResolver.ParseCode(fileToken);
                // A Legacy result counts as unrecognised, so the whole reason text goes to the
                // legacy resolver instead.
                if (canonical != BackupType.Legacy)
                {
                    // The note stays empty when the reason is just the token. For a name ending
                    // "_X_extra.zip" the token is "X" and the reason is "X extra", so "X extra"
                    // becomes the note.
                    string ownNote = reason.Equals(fileToken, StringComparison.OrdinalIgnoreCase) ? "" : reason;
                    return (canonical, ownNote);
                }
            }

            BackupTypeResolver.ResolvedBackup legacy = BackupTypeResolver.ResolveLegacyReason(reason);
            return (legacy.Type, legacy.Note);
        }

        /// <summary>Everything after the timestamp token, i.e. the {X} reason code.</summary>
        private static string ExtractReasonFromFileName(string fileName)
        {
            try
            {
                string[] parts = fileName.Split('_');
                if (parts.Length >= 5)
                {
                    // Joins everything from the fifth part on, cuts at the first dot and turns
                    // underscores into spaces: a tail "Pre_Update.zip" becomes "Pre Update".
                    return string.Join("_", parts.Skip(4)).Split('.')[0].Replace("_", " ");
                }
            }
            catch { }

            // Fewer than five parts, or any exception, yields "Unknown", which is then handed to
            // the legacy resolver.
            return "Unknown";
        }

        private static void NotifyDeleted(string fileName)
        {
            // Shared by manual deletion and cleanup; listener exceptions are swallowed so a
            // deletion is never reported as failed because of them.
            try { BackupDeleted?.Invoke(fileName); } catch { }
        }

        // ── Metadata sidecar (<backup>.zip.meta / <backup>.db.meta) ──────────

        /// <summary>
        /// Non-fatal: a .meta write failure must never fail the backup it describes. If the
        /// sidecar is missing, readers fall back to filename parsing.
        /// </summary>
        private static void WriteMetadata(string backupPath, BackupType type, string note, long fileSize)
        {
            try
            {
                // BackupType is stored as the enum name, not the short code in the file name, and
                // computing the hash reads the whole backup file again.
                BackupMetadata meta = new BackupMetadata(
                    type.ToString(),
                    note,
                    Helper.GetApplicationVersion(),
                    Environment.MachineName,
                    fileSize,
                    ComputeSha256(backupPath),
                    DateTime.Now);

                // Written as JSON beside the backup; a sidecar left over from a previous file of
                // the same name is overwritten.
                File.WriteAllText(backupPath + BackupMetadataExtension,
                    JsonSerializer.Serialize(meta));
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.BACKUP, $"Failed to write backup metadata: {ex.Message}", "", LogLevel.WARN);
            }
        }

        private static BackupMetadata? ReadMetadata(string backupPath)
        {
            try
            {
                string metaPath = backupPath + BackupMetadataExtension;
                if (!File.Exists(metaPath)) return null;

                // Any read or JSON error returns null, the same as a missing file, so a corrupt
                // sidecar falls back to name parsing.
                return JsonSerializer.Deserialize<BackupMetadata>(File.ReadAllText(metaPath));
            }
            catch
            {
                return null;
            }
        }

        private static void TryDeleteMetadata(string backupPath)
        {
            try
            {
                string metaPath = backupPath + BackupMetadataExtension;
                // Errors are swallowed so a stuck sidecar never fails the deletion that called
                // this.
                if (File.Exists(metaPath)) File.Delete(metaPath);
            }
            catch { }
        }

        private static string ComputeSha256(string filePath)
        {
            using FileStream stream = File.OpenRead(filePath);
            // Hashes the stream without loading the file into memory; the 32-byte digest becomes
            // 64 uppercase hex characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }

        private static void CreateCompressedBackup(string sourcePath, string backupPath)
        {
            using (ZipArchive archive = ZipFile.Open(backupPath, ZipArchiveMode.Create))
            {
                // ValidateBackup and ExtractCompressedBackup look up this exact entry name.
                archive.CreateEntryFromFile(sourcePath, "database.db", CompressionLevel.Optimal);
            }
        }

        private static void ExtractCompressedBackup(string backupPath, string targetPath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(backupPath))
            {
                ZipArchiveEntry entry = archive.GetEntry("database.db");
                // When the entry is absent nothing is written; RestoreFromBackup validates the
                // entry before calling this.
                if (entry != null)
                {
                    entry.ExtractToFile(targetPath, true);
                }
            }
        }

        private static bool IsCompressedBackup(string backupPath)
        {
            // Only the extension decides, in any letter case, and the content is not inspected.
            return Path.GetExtension(backupPath).Equals(".zip", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ValidateBackup(string backupPath)
        {
            try
            {
                if (IsCompressedBackup(backupPath))
                {
                    using (ZipArchive archive = ZipFile.OpenRead(backupPath))
                    {
                        ZipArchiveEntry entry = archive.GetEntry("database.db");
                        // Entry length is the uncompressed size, so an archive holding an empty
                        // file fails.
                        return entry != null && entry.Length > 0;
                    }
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(backupPath);
                    return fileInfo.Exists && fileInfo.Length > 0;
                }
            }
            catch
            {
                // Unreadable or malformed archives count as invalid rather than throwing.
                return false;
            }
        }

        /// <summary>
        /// Contents of the .meta sidecar written next to each backup. BackupType holds the
        /// backup type's enum name.
        /// </summary>
        private sealed record BackupMetadata(
            string BackupType,
            string Note,
            string AppVersion,
            string Machine,
            long FileSize,
            string Sha256,
            DateTime CreatedAt);
    }
}
