/*
 * Finds, validates and restores SQLite database backups stored either as zip archives holding a
 * database.db entry or as plain files that are copied unchanged. Validate and RestoreTo both go
 * through ExtractDatabaseFile to put the database into a temporary file, then check its header
 * with IsSqliteFile. Validate goes further: it opens that copy read-only, runs an integrity check
 * and compares the highest version in its migrations table with the app version. Validate reports
 * the failures it detects as a BackupValidationResult with a reason code, while RestoreTo lets
 * exceptions propagate. Both delete their temporary file in a finally block.
 */
using System.IO.Compression;
using System.Text;
using PelreTo.DatabaseLayer.Helpers;
using Microsoft.Data.Sqlite;

namespace PelreTo.Operations;

/// <summary>
/// Backup-Operationen: Suche, Validierung und Wiederherstellung von
/// Datenbank-Backups. Validierung oeffnet die Datenbank tatsaechlich und
/// fuehrt einen SQLite-integrity-check aus. Restore-Zielkopie ist atomar
/// (temporaere Datei + <c>File.Move</c> overwrite).
/// </summary>
public static class BackupRestoreHelper
{
    /// <summary>
    /// Exact entry name, looked up first in an archive; a case-insensitive match on the entry's
    /// file name in any folder is the fallback.
    /// </summary>
    public const string DatabaseEntryName = "database.db";
    /// <summary>
    /// These 15 ASCII characters are compared with the first 15 bytes of a file.
    /// </summary>
    private const string SqliteHeader = "SQLite format 3";

    /// <summary>
    /// Default-Backupverzeichnis unterhalb des App-Datenordners.
    /// </summary>
    public static string GetDefaultBackupFolder()
    {
        return Path.Combine(Database.GetAppDataFolder(), "Backups");
    }

    /// <summary>
    /// Prueft ob eine .zip- oder nackte .db-Datei ein gueltiges Backup
    /// ist: korrekter SQLite-Header + <c>PRAGMA integrity_check = ok</c> +
    /// Backup-Version &lt;= <paramref name="appVersionOverride"/> oder laufende
    /// App-Version.
    /// </summary>
    public static BackupValidationResult Validate(string backupPath, string? appVersionOverride = null)
    {
        string appVersion = appVersionOverride ?? InstallManagerBase.GetCurrentAssemblyVersion();
        // Only the part before the first '-' is parsed, so "2.1.0-beta" compares as 2.1.0; an
        // unparsable string leaves the value null and ends validation.
        Version.TryParse(appVersion.Split('-')[0], out Version? appVersionParsed);
        if (appVersionParsed == null)
            return new BackupValidationResult(false, "app_version_unknown", null, appVersion);
        if (!File.Exists(backupPath))
            return new BackupValidationResult(false, "file_not_found", null, appVersion);

        // A unique name per call keeps parallel validations apart, and the SQLite connection only
        // ever touches this copy, not the backup itself.
        string tempDb = Path.Combine(Path.GetTempPath(), $"mcvalidate-{Guid.NewGuid():N}.db");
        try
        {
            try
            {
                // A zip archive without a usable database.db entry raises InvalidDataException
                // here and is reported as invalid_zip.
                ExtractDatabaseFile(backupPath, tempDb);
            }
            catch (InvalidDataException)
            {
                return new BackupValidationResult(false, "invalid_zip", null, appVersion);
            }
            catch (IOException ioEx)
            {
                return new BackupValidationResult(false, "extract_failed", null, appVersion, ioEx.Message);
            }

            // Files shorter than the header or starting with other bytes are rejected before
            // SQLite opens them.
            if (!IsSqliteFile(tempDb))
                return new BackupValidationResult(false, "not_sqlite", null, appVersion);

            // Without pooling, disposing the connection releases the file, so the finally block
            // can delete it.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = tempDb,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            connection.Open();

            string? integrity = ExecuteScalar(connection, "PRAGMA integrity_check;");
            // The check returns the single row "ok" for a sound file; otherwise the first reported
            // problem is returned and passed on as Detail.
            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                return new BackupValidationResult(false, "integrity_check_failed", null, appVersion, integrity);

            // Ohne migrations-Tabelle wird das Backup-Schema nicht unterstuetzt.
            bool hasMigrations = Convert.ToInt64(ExecuteScalar(connection,
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='migrations';") ?? "0") > 0;
            if (!hasMigrations)
                return new BackupValidationResult(false, "unsupported_backup_schema", null, appVersion);

            var versions = ReadMigrationVersions(connection);
            if (versions.Count == 0)
                return new BackupValidationResult(false, "unknown_backup_version", null, appVersion);

            // Version compares component by component, so 3.10.0 ranks above 3.9.0.
            var maxBackupVersion = versions.Max()!;
            // Example: backup 3.4.0 against app 3.3.1 fails; equal versions pass.
            if (maxBackupVersion > appVersionParsed)
                return new BackupValidationResult(false, "newer_than_installer", maxBackupVersion.ToString(), appVersion);

            return new BackupValidationResult(true, null, maxBackupVersion.ToString(), appVersion);
        }
        catch (Exception ex)
        {
            // Connection and query errors end up here; early returns inside the try still run the
            // finally block.
            return new BackupValidationResult(false, "validation_error", null, appVersion, ex.Message);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result already chosen.
            try { if (File.Exists(tempDb)) File.Delete(tempDb); } catch { }
        }
    }

    /// <summary>
    /// Liefert alle gefundenen Backups im Backup-Ordner, nach Erstelldatum
    /// absteigend sortiert. Schliesst die <c>.meta</c>-Sidecar-Dateien aus.
    /// </summary>
    public static List<string> FindLocalBackups(string? backupFolder = null)
    {
        string dir = backupFolder ?? GetDefaultBackupFolder();
        var results = new List<string>();
        if (!Directory.Exists(dir)) return results;
        // The pattern matches any extension, which is why sidecar files must be filtered below.
        foreach (string path in Directory.GetFiles(dir, "PelreTo_Backup_*"))
        {
            if (path.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
            results.Add(path);
        }
        // Comparing b before a sorts newest first.
        results.Sort((a, b) => DateTime.Compare(File.GetCreationTime(b), File.GetCreationTime(a)));
        return results;
    }

    /// <summary>
    /// Extrahiert <c>database.db</c> aus einer Zip oder kopiert nackte .db-Dateien
    /// in den Zielpfad. Weitere Eintraege im Archiv duerfen vorhanden sein.
    /// </summary>
    public static void ExtractDatabaseFile(string backupPath, string destinationPath)
    {
        if (IsZipBackup(backupPath))
        {
            using var archive = ZipFile.OpenRead(backupPath);
            var entry = archive.GetEntry(DatabaseEntryName)
                        ?? archive.Entries.FirstOrDefault(e =>
                            string.Equals(e.Name, DatabaseEntryName, StringComparison.OrdinalIgnoreCase));
            // A zero-length entry is treated the same as a missing one.
            if (entry == null || entry.Length == 0)
                throw new InvalidDataException($"Backup archive does not contain a {DatabaseEntryName} entry");
            entry.ExtractToFile(destinationPath, overwrite: true);
        }
        else
        {
            // Any non-.zip file is copied as is; the caller's header check decides whether it is a
            // database.
            File.Copy(backupPath, destinationPath, overwrite: true);
        }
    }

    public static bool IsZipBackup(string backupPath)
    {
        // The decision rests on the extension alone, so a zip archive renamed to .db is copied raw
        // and then fails the header check.
        return Path.GetExtension(backupPath).Equals(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kopiert <paramref name="backupPath"/> atomar an <paramref name="targetDbPath"/>:
    /// extrahiert in eine temporaere Datei neben dem Ziel, dann <c>File.Move</c> mit
    /// overwrite. Ein Fehler waehrend der Kopier-Phase laesst das Ziel
    /// unveraendert. WAL/SHM-Sidecar-Dateien des Ziels werden NICHT behandelt —
    /// der Aufrufer ist dafuer verantwortlich, die Ziel-Instanz zu stoppen.
    /// </summary>
    public static void RestoreTo(string backupPath, string targetDbPath)
    {
        string? targetDir = Path.GetDirectoryName(targetDbPath);
        if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            Directory.CreateDirectory(targetDir);

        // The temp file sits beside the target, so the move stays on the same volume and replaces
        // the target in one step.
        string tempPath = targetDbPath + ".restore_temp";
        try
        {
            // A leftover from an earlier aborted restore is removed before extracting.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            ExtractDatabaseFile(backupPath, tempPath);
            // Only the header is checked here; integrity and version checks belong to Validate.
            if (!IsSqliteFile(tempPath))
                throw new InvalidDataException("Backup does not contain a valid SQLite database");
            File.Move(tempPath, targetDbPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone; after a failure it is removed and the
            // target stays untouched.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    private static bool IsSqliteFile(string path)
    {
        try
        {
            var headerBytes = Encoding.ASCII.GetBytes(SqliteHeader);
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[headerBytes.Length];
            int read = fs.Read(buffer, 0, buffer.Length);
            if (read < buffer.Length) return false;
            return buffer.AsSpan().SequenceEqual(headerBytes);
        }
        catch
        {
            // A missing, locked or unreadable file counts as not SQLite.
            return false;
        }
    }

    private static string? ExecuteScalar(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        // Gives the first column of the first row as text, or null when there is no row.
        return cmd.ExecuteScalar()?.ToString();
    }

    private static List<Version> ReadMigrationVersions(SqliteConnection connection)
    {
        var versions = new List<Version>();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT [version] FROM [migrations];";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // NULL, blank and unparsable cells are skipped, so a table of only such rows yields an
            // empty list.
            string? raw = reader.IsDBNull(0) ? null : reader.GetString(0);
            if (!string.IsNullOrWhiteSpace(raw)
                && TryParseVersion(raw, out Version? v))
            {
                versions.Add(v!);
            }
        }
        return versions;
    }

    /// <summary>
    /// Reason holds a fixed code such as "not_sqlite"; BackupVersion is set only on success or for
    /// newer_than_installer, and Detail carries an exception message or integrity output.
    /// </summary>
    public sealed record BackupValidationResult(
        bool Valid,
        string? Reason,
        string? BackupVersion,
        string? AppVersion,
        string? Detail = null);

    /// <summary>
    /// Parst die <c>migrations.version</c>-Zellen aus<br/>
    /// (a) dem Punkt-Format <c>"1.0.0"</c> (Suffix nach <c>-</c> wird ignoriert) und<br/>
    /// (b) dem Ziffern-Code <c>"100"</c>: erste Ziffer = major, zweite = minor,
    /// Rest = build (z.B. <c>340 = 3.4.0</c>).
    /// </summary>
    internal static bool TryParseVersion(string raw, out Version? version)
    {
        if (raw.Contains('.'))
        {
            return Version.TryParse(raw.Split('-')[0], out version);
        }

        // The out value is non-null even when parsing fails.
        version = new Version(0, 0, 0);
        // Zero, negative or non-numeric codes are rejected.
        if (!int.TryParse(raw, out int v) || v <= 0) return false;
        // Padding to three digits makes 5 become "005", giving 0.0.5; 1234 stays "1234" and gives
        // 1.2.34.
        string s = v.ToString().PadLeft(3, '0');
        int major = int.Parse(s.Substring(0, 1));
        int minor = int.Parse(s.Substring(1, 1));
        int patch = int.Parse(s.Substring(2));
        version = new Version(major, minor, patch);
        return true;
    }
}
