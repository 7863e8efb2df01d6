/*
 * Shared groundwork for concrete install managers, which implement the public install, uninstall,
 * upgrade, sync and restore operations. The helpers resolve the service port, write it into the
 * shared and per-install appsettings.json, copy a directory tree while retrying locked files, and
 * check the running service over HTTP and its SQLite databases for integrity. Around a file copy,
 * BackupUserData's returned database list and the same config backup path must be handed to
 * RestoreUserData, VerifyConfigPreservation and CleanupBackupFiles, since those locate the .bak
 * copies from them. CleanupStaleBackupFiles clears database .bak copies and appsettings.json.bak
 * left by an earlier run.
 */
using PelreTo.LicenseServerLayer;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace PelreTo.Operations;

public abstract class InstallManagerBase : IInstallManager
{
    public abstract Task<InstallResult> InstallAsync(InstallOptions options);
    public abstract Task<InstallResult> UninstallAsync(UninstallOptions options);
    public abstract Task<InstallResult> UpgradeAsync(UpgradeOptions options);
    public abstract Task<InstallResult> SyncMetadataAsync(SyncOptions options);
    public abstract Task<InstallResult> RestoreBackupAsync(RestoreOptions options);
    public abstract string GetInstalledVersion();
    public abstract bool IsInstalled();

    public abstract string DefaultInstallDirectory { get; }

    /// <summary>
    /// Returns false on a non-success status, on any exception including the timeout, or when the
    /// background component reports "Unhealthy" or "Stopped"; a body without Components still
    /// counts as healthy.
    /// </summary>
    protected virtual async Task<bool> HealthCheckAsync(int port, int timeoutSeconds = 15)
    {
        try
        {
            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            using (client)
            {
                var url = $"http://localhost:{port}/health";
                var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode) return false;
                var health = await response.Content.ReadFromJsonAsync<HealthCheckResponse>();
                if (health?.Components is not null)
                {
                    var bg = health.Components.BackgroundService.Status;
                    if (bg is "Unhealthy" or "Stopped") return false;
                }
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    protected internal static int? ReadPortFromConfigFile(string configPath)
    {
        if (!File.Exists(configPath)) return null;
        try
        {
            var provider = new ConfigProvider(configPath);
            var webApiUrl = provider.Get("WebApi.Url");
            if (webApiUrl is not null)
            {
                var lastColon = webApiUrl.LastIndexOf(':');
                if (lastColon >= 0 && int.TryParse(webApiUrl[(lastColon + 1)..].Split('/', '?', '#')[0], out var customPort))
                    return customPort;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Same parsing as ReadPortFromConfigFile, but reads installDir's appsettings.json, falls back
    /// to DefaultPort instead of null, and lets ConfigProvider exceptions propagate.
    /// </summary>
    protected static int ReadPortFromConfig(string installDir)
    {
        var configPath = Path.Combine(installDir, "appsettings.json");
        if (!File.Exists(configPath))
            return PelreToDefaults.DefaultPort;
        var provider = new ConfigProvider(configPath);
        var webApiUrl = provider.Get("WebApi.Url");
        if (webApiUrl is not null)
        {
            var lastColon = webApiUrl.LastIndexOf(':');
            if (lastColon >= 0 && int.TryParse(webApiUrl[(lastColon + 1)..].Split('/', '?', '#')[0], out var port))
                return port;
        }
        return PelreToDefaults.DefaultPort;
    }

    /// <summary>
    /// Wraps ReadPortFromConfig so any read or parse exception also ends in DefaultPort.
    /// </summary>
    protected static int SafeReadPortFromConfig(string installDir)
    {
        try { return ReadPortFromConfig(installDir); }
        catch { return PelreToDefaults.DefaultPort; }
    }

    /// <summary>
    /// Precedence is the command-line port, then the shared config file, then appsettings.json in
    /// the source directory, then DefaultPort.
    /// </summary>
    protected static int ResolveInstallPort(int? cliPort, string sourcePath)
    {
        if (cliPort.HasValue)
            return cliPort.Value;
        var sharedPort = ReadPortFromConfigFile(PelreToDefaults.GetSharedConfigFilePath());
        if (sharedPort.HasValue)
            return sharedPort.Value;
        var legacyPort = ReadPortFromConfigFile(Path.Combine(sourcePath, "appsettings.json"));
        if (legacyPort.HasValue)
            return legacyPort.Value;
        return PelreToDefaults.DefaultPort;
    }

    protected static void ConfigureAppSettings(string installDir, int port)
    {
        try
        {
            var sharedConfigPath = PelreToDefaults.GetSharedConfigFilePath();
            var sharedDir = Path.GetDirectoryName(sharedConfigPath)!;
            if (!Directory.Exists(sharedDir))
                Directory.CreateDirectory(sharedDir);
            var sharedProvider = new ConfigProvider(sharedConfigPath);
            if (!sharedProvider.ConfigFileExists())
                sharedProvider.EnsureConfigFile();
            sharedProvider.Set("WebApi.Url", $"http://0.0.0.0:{port}");
        }
        catch (Exception) { }

        var provider = new ConfigProvider(Path.Combine(installDir, "appsettings.json"));
        if (!provider.ConfigFileExists())
            provider.EnsureConfigFile();
        provider.Set("WebApi.Url", $"http://0.0.0.0:{port}");
    }

    /// <summary>
    /// The "*.db.bak" pattern matches the names BackupUserData gives database copies; only the top
    /// level of installDir is searched, and a file that cannot be deleted is skipped so the rest
    /// are still removed.
    /// </summary>
    protected static void CleanupStaleBackupFiles(string installDir)
    {
        try
        {
            var staleConfigBackup = Path.Combine(installDir, "appsettings.json.bak");
            if (File.Exists(staleConfigBackup))
                File.Delete(staleConfigBackup);

            var staleDbBackups = Directory.GetFiles(installDir, "*.db.bak");
            foreach (var bf in staleDbBackups)
            {
                try { File.Delete(bf); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the original database paths, not the backup paths, because RestoreUserData and
    /// CleanupBackupFiles append ".bak" themselves; copy failures propagate.
    /// </summary>
    protected static List<string> BackupUserData(string installDir, string configBackupPath)
    {
        var configPath = Path.Combine(installDir, "appsettings.json");
        if (File.Exists(configPath))
            File.Copy(configPath, configBackupPath, overwrite: true);

        var dbFiles = new List<string>();
        foreach (var dbPath in Directory.GetFiles(installDir, "*.db"))
        {
            var dbBackup = dbPath + ".bak";
            File.Copy(dbPath, dbBackup, overwrite: true);
            dbFiles.Add(dbPath);
        }
        return dbFiles;
    }

    protected static void RestoreUserData(string installDir, string configBackupPath, List<string> dbFiles)
    {
        var configPath = Path.Combine(installDir, "appsettings.json");
        // An empty or malformed backup makes JsonNode.Parse throw JsonException, and then the
        // current config is kept instead of being overwritten.
        if (File.Exists(configBackupPath))
        {
            try
            {
                var json = File.ReadAllText(configBackupPath);
                System.Text.Json.Nodes.JsonNode.Parse(json);
                File.Copy(configBackupPath, configPath, overwrite: true);
            }
            catch (JsonException) { }
        }

        // A database whose .bak copy is gone keeps its current file.
        foreach (var dbPath in dbFiles)
        {
            var dbBackup = dbPath + ".bak";
            if (File.Exists(dbBackup))
                File.Copy(dbBackup, dbPath, overwrite: true);
        }
    }

    /// <summary>
    /// Each deletion sits in its own try so one locked file does not stop the others from being
    /// removed.
    /// </summary>
    protected static void CleanupBackupFiles(string configBackupPath, List<string> dbFiles)
    {
        try { if (File.Exists(configBackupPath)) File.Delete(configBackupPath); } catch { }
        foreach (var dbPath in dbFiles)
        {
            try
            {
                var dbBackup = dbPath + ".bak";
                if (File.Exists(dbBackup)) File.Delete(dbBackup);
            }
            catch { }
        }
    }

    /// <summary>
    /// Copies the WAL and rollback-journal sidecars of one database path to another, removing
    /// any destination sidecar that has no source counterpart.
    /// </summary>
    protected static void CopySqliteSidecars(string sourceDbPath, string destDbPath)
    {
        foreach (var sidecar in new[] { "-wal", "-journal" })
        {
            var source = sourceDbPath + sidecar;
            var dest = destDbPath + sidecar;
            // A leftover destination sidecar is removed because SQLite would otherwise apply it,
            // on the next open, to a database file it does not belong to.
            if (File.Exists(source)) File.Copy(source, dest, overwrite: true);
            else if (File.Exists(dest)) File.Delete(dest);
        }
    }

    protected static void CopyFiles(string sourcePath, string targetPath, Action<int>? onProgress = null, Action<IReadOnlyList<string>>? onLockedFiles = null)
    {
        // Source and target that resolve to the same path, compared case-insensitively, are left
        // untouched so a file is never copied onto itself.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            return;

        if (!Directory.Exists(targetPath))
            Directory.CreateDirectory(targetPath);

        // Directories are created first, so empty ones are reproduced too and every file copy
        // below has its parent folder.
        foreach (var dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            // The relative path is taken by cutting off sourcePath's length, so sourcePath must be
            // the same prefix the enumeration returns.
            var relPath = dirPath.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var targetDir = Path.Combine(targetPath, relPath);
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);
        }

        var allFiles = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
        // One list serves every file so onLockedFiles sees all files that are still locked, not
        // just the current one.
        var lockedFiles = new List<string>();
        for (var i = 0; i < allFiles.Length; i++)
        {
            var sourceFile = allFiles[i];
            var relPath = sourceFile.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var targetFile = Path.Combine(targetPath, relPath);
            CopyFileWithRetry(sourceFile, targetFile, lockedFiles, onLockedFiles);
            // Reports percent of files done: with 3 files, (i+1.0)*100/3 gives 33, 66 and 100; an
            // empty source reports nothing.
            if (onProgress is not null)
                onProgress((int)((i + 1.0) * 100 / allFiles.Length));
        }
    }

    /// <summary>
    /// Up to 4 attempts with 500 ms pauses; onLockedFiles fires when the third attempt fails, the
    /// fourth failure throws an IOException wrapping the last error, and exceptions other than IO
    /// or access-denied are not retried.
    /// </summary>
    private static void CopyFileWithRetry(string sourceFile, string targetFile, List<string> lockedFiles, Action<IReadOnlyList<string>>? onLockedFiles)
    {
        const int maxAttempts = 4;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                if (File.Exists(targetFile))
                {
                    // Opening the existing target for read-write while sharing only read access
                    // fails if another process holds it, turning a lock into a retryable exception
                    // before the copy.
                    using var _ = new FileStream(targetFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                }
                File.Copy(sourceFile, targetFile, overwrite: true);
                // A file that finally copies is dropped from the list so later callbacks show only
                // files still locked.
                lockedFiles.Remove(targetFile);
                return;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                if (attempt == maxAttempts)
                    throw new IOException($"Could not overwrite '{Path.GetFileName(targetFile)}' — the file is locked by a running process or access is denied. Stop the PelreTo service/application and retry the installation.", ex);
                if (!lockedFiles.Contains(targetFile))
                    lockedFiles.Add(targetFile);
                if (attempt == 3 && onLockedFiles is not null)
                    onLockedFiles(lockedFiles);
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Strips build metadata after '+': "2.3.1+abc123" becomes "2.3.1"; without an entry assembly
    /// or attribute the result is "1.0.0".
    /// </summary>
    public static string GetCurrentAssemblyVersion()
    {
        var informational = System.Reflection.Assembly.GetEntryAssembly()?
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0.0";
        return informational.Split('+')[0];
    }


    protected static string GetAssemblyVersion() => GetCurrentAssemblyVersion();

    /// <summary>
    /// Keys read by ReadKeyConfigValues and compared by VerifyConfigPreservation.
    /// </summary>
    private static readonly string[] ConfigKeysToVerify = ["WebApi.Url"];

    /// <summary>
    /// A missing file gives an empty dictionary; an absent key maps to null; values read before an
    /// exception are kept.
    /// </summary>
    internal static Dictionary<string, string?> ReadKeyConfigValues(string configPath)
    {
        var result = new Dictionary<string, string?>();
        if (!File.Exists(configPath)) return result;
        try
        {
            var provider = new ConfigProvider(configPath);
            foreach (var key in ConfigKeysToVerify)
                result[key] = provider.Get(key);
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Compares backup and restored config key by key with ordinal equality, so "…:5080" and
    /// "…:5080/" differ while a key absent on both sides matches; it only logs and never throws.
    /// </summary>
    internal void VerifyConfigPreservation(string installDir, string configBackupPath)
    {
        try
        {
            var configPath = Path.Combine(installDir, "appsettings.json");
            if (!File.Exists(configBackupPath) || !File.Exists(configPath)) return;

            var backupValues = ReadKeyConfigValues(configBackupPath);
            var currentValues = ReadKeyConfigValues(configPath);

            foreach (var key in ConfigKeysToVerify)
            {
                var before = backupValues.GetValueOrDefault(key);
                var after = currentValues.GetValueOrDefault(key);
                if (!string.Equals(before, after, StringComparison.Ordinal))
                    LogWarning($"Config preservation verification: '{key}' differs after restore. Before: '{before}', After: '{after}'");
            }
        }
        catch { }
    }

    /// <summary>
    /// Does nothing by default; subclasses override it to surface the warnings.
    /// </summary>
    protected virtual void LogWarning(string message) { }

    protected virtual (bool Success, string? Error) CheckDatabaseIntegrity(string installDir)
    {
        string[] dbFiles;
        try { dbFiles = Directory.GetFiles(installDir, "*.db"); }
        catch { return (true, null); }

        if (dbFiles.Length == 0)
            return (true, null);

        foreach (var dbPath in dbFiles)
        {
            try
            {
                var connectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = dbPath,
                    Mode = SqliteOpenMode.ReadOnly
                }.ToString();
                using var conn = new SqliteConnection(connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                var result = cmd.ExecuteScalar()?.ToString();
                if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    return (false, $"Database integrity check failed for '{Path.GetFileName(dbPath)}': {result}");
            }
            catch (Exception ex)
            {
                return (false, $"Database file '{Path.GetFileName(dbPath)}' is corrupted or unreadable: {ex.Message}");
            }
        }

        return (true, null);
    }
}
