using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Migrations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace PelreTo.DatabaseLayer.Services;

/// <summary>
/// Service for running database migrations from embedded assembly code
/// Handles discovery, tracking, and execution of C# migration classes
/// </summary>
public static class MigrationRunner
{
    /// <summary>
    /// Run all pending migrations up to the specified version
    /// </summary>
    /// <param name="targetVersion">Target version to migrate to. If null, migrates to the latest available</param>
    /// <returns>Result of the migration execution</returns>
    public static MigrationResult RunMigrations(Version? targetVersion = null)
    {
        // Every failure path returns a filled-in result instead of throwing, so callers must check
        // Success; ExecutedMigrations holds everything attempted up to and including a failed
        // step.
        var result = new MigrationResult();

        try
        {
            // Ensure migration tracking table exists
            EnsureMigrationTableExists();

            // Auto-mark legacy migrations that were executed before framework was implemented
            AutoMarkLegacyMigrations();

            // Discover all available migrations from this assembly
            var availableMigrations = DiscoverMigrations();

            // Get current database version
            var currentVersion = GetCurrentDatabaseVersion();

            // Determine target version
            var finalTargetVersion = targetVersion ?? new Version(int.MaxValue, 0, 0);

            // Find pending migrations
            var pendingMigrations = GetPendingMigrations(availableMigrations, currentVersion, finalTargetVersion);

            // Finishes with Success true and an empty ExecutedMigrations when nothing is pending.
            if (!pendingMigrations.Any())
            {
                result.Success = true;
                result.Message = "No pending migrations found.";
                return result;
            }

            // Execute migrations in order
            foreach (var migration in pendingMigrations.OrderBy(m => m.Version).ToList())
            {
                // Each step runs and is recorded on its own connection with no surrounding
                // transaction, so steps that finished earlier stay applied and recorded after a
                // later one fails.
                var migrationResult = ExecuteMigration(migration);
                result.ExecutedMigrations.Add(migrationResult);

                // The run stops at the first failure; the failed step is not recorded, so it is
                // tried again on the next run.
                if (!migrationResult.Success)
                {
                    result.Success = false;
                    result.Message = $"Migration {migration.Version} failed: {migrationResult.ErrorMessage}";
                    result.FailedMigration = migration;
                    return result;
                }
            }

            result.Success = true;
            result.Message = $"Successfully executed {result.ExecutedMigrations.Count} migration(s).";
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Migration execution failed: " + ex.Message;
            result.Exception = ex;
            return result;
        }
    }

    /// <summary>
    /// Discover all migration classes in the current assembly
    /// </summary>
    /// <returns>List of discovered migration instances ordered by version</returns>
    public static List<IMigration> DiscoverMigrations()
    {
        var migrations = new List<IMigration>();

        try
        {
            // Get the current assembly
            var currentAssembly = Assembly.GetAssembly(typeof(IMigration));
            // A null assembly gives an empty list, which the caller reports as nothing pending
            // instead of as an error.
            if (currentAssembly == null)
            {
                return migrations;
            }

            // Find all types that implement IMigration and are in our assembly
            var migrationTypes = currentAssembly.GetTypes()
                .Where(t => typeof(IMigration).IsAssignableFrom(t)
                           && !t.IsInterface
                           && !t.IsAbstract
                           && !typeof(BaseLogMigration).IsAssignableFrom(t))
                .ToList();

            // Create instances of each migration
            foreach (var type in migrationTypes)
            {
                // Each migration type needs a public parameterless constructor; any constructor
                // failure aborts discovery as a whole.
                try
                {
                    if (Activator.CreateInstance(type) is IMigration migration)
                    {
                        migrations.Add(migration);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create instance of migration {type.Name}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            // This outer wrap also catches the per-type InvalidOperationException above, so the
            // per-type exception ends up as the InnerException.
            throw new InvalidOperationException("Failed to discover migrations", ex);
        }

        // Equal versions keep their discovery order, because OrderBy is a stable sort.
        return migrations.OrderBy(m => m.Version).ToList();
    }

    /// <summary>
    /// Get the class names of all migrations that have been executed
    /// Legacy version-based entries are mapped to their current class names
    /// </summary>
    /// <returns>Set of executed migration class names</returns>
    private static HashSet<string> GetExecutedMigrationClassNames()
    {
        // A missing tracking table gives an empty set, which makes every discovered migration
        // count as pending; any other read failure is passed on to the caller.
        using var conn = Database.GetSqLiteConnection();
        conn.Open();

        var tableExistsQuery = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='migrations';";
        if (conn.ExecuteScalar<int>(tableExistsQuery) == 0)
        {
            return new HashSet<string>();
        }

        var query = "SELECT [class_name] FROM [migrations]";
        var classNames = conn.Query<string>(query);

        var allExecuted = new HashSet<string>();
        foreach (var className in classNames)
        {
            // Map legacy version keys to current class names
            var mappedName = MapLegacyClassName(className);
            // The set holds current names only, so a legacy row and the current row for the
            // same step collapse into one entry.
            allExecuted.Add(mappedName);
        }

        return allExecuted;
    }

    /// <summary>
    /// Map legacy version keys to current class names
    /// </summary>
    /// <param name="legacyClassName">Stored class name, possibly a legacy version key</param>
    /// <returns>Corresponding current class name, or the input if it is not a legacy key</returns>
    private static string MapLegacyClassName(string legacyClassName)
    {
        var legacyMapping = new Dictionary<string, string>
        {
            { "Migration_100_Legacy", "Migration_100_InitialDatabaseSetup" },
            { "Migration_1410_Legacy", "Migration_20240201000000_AddCopyTestsPermission" },
            { "Migration_1412_Legacy", "Migration_20240202000000_AddLISTestPermission" },
            { "Migration_1414_Legacy", "Migration_20240203000000_AddBackupManagerPermission" },
            { "Migration_1415_Legacy", "Migration_20240204000000_CleanupObsoleteLogSettings" },
            { "Migration_1416_Legacy", "Migration_20240205000000_FixUserActiveStatus" },
            { "Migration_1417_Legacy", "Migration_20240206000000_AddVerboseLoggingSetting" },
            { "Migration_1418_Legacy", "Migration_20240207000000_AddVerboseToFileSetting" },
            { "Migration_1419_Legacy", "Migration_20240208000000_AddReceiveFromDeviceColumn" },
            { "Migration_1420_Legacy", "Migration_20240209000000_RemoveReciveFromDeviceColumn" },
            { "Migration_150_Legacy", "Migration_20240301000000_AddLogTableChanges" }
        };

        // Names that are not in the table are returned unchanged, so current class names pass
        // straight through.
        return legacyMapping.TryGetValue(legacyClassName, out var mapped) ? mapped : legacyClassName;
    }

    /// <summary>
    /// Get pending migrations that need to be executed
    /// </summary>
    /// <param name="availableMigrations">All available migrations</param>
    /// <param name="currentVersion">Current database version</param>
    /// <param name="targetVersion">Target version to migrate to</param>
    /// <returns>List of pending migrations</returns>
    private static List<IMigration> GetPendingMigrations(List<IMigration> availableMigrations, Version currentVersion, Version targetVersion)
    {
        var executedClassNames = GetExecutedMigrationClassNames();

        return availableMigrations
            .Where(m =>
            {
                // Check if this migration hasn't been executed yet
                var migrationClassName = m.GetType().Name;
                // Whether a step has run is decided only by its mapped class name, never by its
                // version; currentVersion is passed in but not used in this filter.
                var isNotExecuted = !executedClassNames.Contains(migrationClassName);

                // Check if migration version is within our target range
                var isInTargetRange = m.Version <= targetVersion;

                // A step older than the highest recorded version still runs if its class name was
                // never recorded.
                return isNotExecuted && isInTargetRange;
            })
            .ToList();
    }

    /// <summary>
    /// Execute a single migration with error handling
    /// </summary>
    /// <param name="migration">Migration to execute</param>
    /// <returns>Result of migration execution</returns>
    private static MigrationExecutionResult ExecuteMigration(IMigration migration)
    {
        // Times come from the local clock, so a clock change during a step can make Duration wrong
        // or negative.
        var result = new MigrationExecutionResult
        {
            Migration = migration,
            StartTime = DateTime.Now
        };

        try
        {
            // The record is written only after Up returns, so an Up that fails partway leaves
            // changes but no record, and the step runs again next time.
            migration.Up();

            // Record migration as completed
            RecordMigrationCompleted(migration);

            result.Success = true;
            result.EndTime = DateTime.Now;
            result.Duration = result.EndTime - result.StartTime;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.Exception = ex;
            result.EndTime = DateTime.Now;
            result.Duration = result.EndTime - result.StartTime;
        }

        return result;
    }

    /// <summary>
    /// Auto-mark legacy migrations that were executed before the framework was implemented
    /// This ensures the legacy initial setup is marked as executed if the framework tracking is missing
    /// </summary>
    private static void AutoMarkLegacyMigrations()
    {
        // This must run after EnsureMigrationTableExists and before GetPendingMigrations, so that
        // an existing database is not set up a second time by Migration_100_InitialDatabaseSetup.
        try
        {
            using var conn = Database.GetSqLiteConnection();
            conn.Open();

            // Check if Migration_100_InitialDatabaseSetup is already marked as executed
            var checkQuery = "SELECT COUNT(*) FROM migrations WHERE class_name = 'Migration_100_InitialDatabaseSetup'";
            // A legacy row named Migration_100_Legacy does not match here, so on converted
            // databases the insert below may still run next to that row.
            var alreadyExecuted = conn.ExecuteScalar<int>(checkQuery) > 0;

            if (alreadyExecuted)
            {
                return; // Already marked, nothing to do
            }

            // Check if database is already initialized by looking for key tables
            var initCheckQuery = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('users', 'analyzers', 'settings')";
            // SQLite compares these names with case sensitivity, so tables stored under different
            // casing would not be counted.
            var tablesExist = conn.ExecuteScalar<int>(initCheckQuery);

            // A database with only some of the three tables is left unmarked, so the initial setup
            // step will run against it.
            if (tablesExist == 3) // All core tables exist, database is initialized
            {
                // Mark Migration_100_InitialDatabaseSetup as executed
                var insertQuery = @"INSERT INTO migrations (class_name, version, description, executed_at)
                       VALUES ('Migration_100_InitialDatabaseSetup', '1.0.0', 'Initial database setup - creates all core tables (analyzers, users, permissions, etc.)', datetime('now'))";
                // A plain INSERT fails on a duplicate key; that failure, like any other here, is
                // swallowed by the empty catch.
                conn.Execute(insertQuery);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ensure migration tracking table exists
    /// </summary>
    private static void EnsureMigrationTableExists()
    {
        using var conn = Database.GetSqLiteConnection();
        conn.Open();

        // Check if table exists
        var tableExistsQuery = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='migrations';";
        // ExecuteScalar<int> on an empty result gives 0, which is read here as "no table".
        var tableExists = conn.ExecuteScalar<int>(tableExistsQuery) > 0;

        if (!tableExists)
        {
            // Create new table with class_name as primary key
            var createTableQuery = @"CREATE TABLE 'migrations' (
                        'class_name' TEXT NOT NULL PRIMARY KEY,
                        'version' TEXT NOT NULL,
                        'description' TEXT NOT NULL,
                        'executed_at' TEXT NOT NULL DEFAULT (datetime('now'))
                    );
                    CREATE INDEX idx_migrations_version ON migrations(version);";
            // Both statements are sent in one Execute call, which relies on the driver running
            // several statements from one command text.
            conn.Execute(createTableQuery);
        }
        else
        {
            // Check if this is an old schema (has version PRIMARY KEY instead of class_name)
            var hasNewSchemaQuery = "SELECT COUNT(*) FROM pragma_table_info('migrations') WHERE name='class_name'";
            // A tracking table without a class_name column is taken to be the older layout and is
            // rebuilt.
            var hasNewSchema = conn.ExecuteScalar<int>(hasNewSchemaQuery) > 0;

            if (!hasNewSchema)
            {
                // Migrate from old schema to new schema
                MigrateToNewSchema(conn);
            }
        }
    }

    /// <summary>
    /// Migrate from old schema (with version PRIMARY KEY) to new schema (with class_name PRIMARY KEY)
    /// </summary>
    /// <param name="conn">Database connection</param>
    private static void MigrateToNewSchema(IDbConnection conn)
    {
        try
        {
            // Check if old table has app_version column (needs renaming)
            var hasAppVersionQuery = "SELECT COUNT(*) FROM pragma_table_info('migrations') WHERE name='app_version'";
            var needsAppVersionRename = conn.ExecuteScalar<int>(hasAppVersionQuery) > 0;
            // Older tables stored the version in app_version; either way, the value is copied into
            // the new version column.
            var versionColumnName = needsAppVersionRename ? "app_version" : "version";

            // Create new table with correct schema
            var newTableQuery = @"CREATE TABLE 'migrations_new' (
                            'class_name' TEXT NOT NULL PRIMARY KEY,
                            'version' TEXT NOT NULL,
                            'description' TEXT NOT NULL,
                            'executed_at' TEXT NOT NULL
                        );";
            // If this rebuild was interrupted earlier and left migrations_new behind, this CREATE
            // fails and the table is left as it was.
            conn.Execute(newTableQuery);

            // Check if executed_at column exists in old table
            var hasExecutedAtQuery = "SELECT COUNT(*) FROM pragma_table_info('migrations') WHERE name='executed_at'";
            var hasExecutedAt = conn.ExecuteScalar<int>(hasExecutedAtQuery) > 0;

            // Check if description column exists in old table
            var hasDescriptionQuery = "SELECT COUNT(*) FROM pragma_table_info('migrations') WHERE name='description'";
            var hasDescription = conn.ExecuteScalar<int>(hasDescriptionQuery) > 0;

            var migrateDataQuery = $@"INSERT INTO migrations_new (class_name, version, description, executed_at)
                    SELECT 'Migration_' || REPLACE({versionColumnName}, '.', '') || '_Legacy' as class_name,
                           {versionColumnName} as version,
                           {(hasDescription ? "description" : "'Legacy migration'")} as description,
                           {(hasExecutedAt ? "executed_at" : "datetime('now')")} as executed_at
                    FROM migrations";
            // Two old rows that give the same class name break the primary key, so the copy fails
            // and the rebuild stops before the old table is dropped.
            conn.Execute(migrateDataQuery);

            // Drop old table and rename new table to replace it
            var dropOldTable = "DROP TABLE migrations";
            // From here the steps run without a transaction, so a failure after the drop can leave
            // the data only in migrations_new.
            conn.Execute(dropOldTable);

            var renameTable = "ALTER TABLE migrations_new RENAME TO migrations";
            conn.Execute(renameTable);

            // Create index for version column for performance
            var createIndex = "CREATE INDEX idx_migrations_version ON migrations(version)";
            // The index is created after the rename so it is attached to the final table name.
            conn.Execute(createIndex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to migrate migrations table schema", ex);
        }
    }

    /// <summary>
    /// Get current database version from migration history
    /// </summary>
    /// <returns>Current database version</returns>
    private static Version GetCurrentDatabaseVersion()
    {
        try
        {
            using var conn = Database.GetSqLiteConnection();
            conn.Open();

            var versionQuery = "SELECT [version] FROM [migrations]";
            var versions = conn.Query<string>(versionQuery).ToList();

            if (!versions.Any())
            {
                return new Version(0, 0, 0);
            }

            // Parse all versions and return the maximum
            var parsedVersions = new List<Version>();
            foreach (var versionStr in versions)
            {
                try
                {
                    // Handle legacy single-number versions (e.g., "3" -> "0.0.3")
                    if (!versionStr.Contains('.'))
                    {
                        // Single-number versions from the older layout are spread across digits;
                        // for example, "142" becomes 1.4.2 and "3" becomes 0.0.3.
                        var legacyVersion = ConvertLegacyVersion(versionStr);
                        parsedVersions.Add(legacyVersion);
                    }
                    else
                    {
                        // Version needs at least two parts, so any value that does not parse is
                        // skipped by the catch below.
                        parsedVersions.Add(new Version(versionStr));
                    }
                }
                catch
                {
                    // Skip invalid version formats
                }
            }

            return parsedVersions.Any() ? parsedVersions.Max() : new Version(0, 0, 0);
        }
        catch
        {
            // 0.0.0 stands for an empty or unreadable history.
            return new Version(0, 0, 0);
        }
    }

    /// <summary>
    /// Convert legacy single-number version to semantic version
    /// </summary>
    /// <param name="legacyVersion">Legacy version string (e.g., "3", "14", "142")</param>
    /// <returns>Semantic version (e.g., "0.0.3", "0.1.4", "1.4.2")</returns>
    private static Version ConvertLegacyVersion(string legacyVersion)
    {
        if (string.IsNullOrEmpty(legacyVersion))
        {
            return new Version(0, 0, 0);
        }

        // Left-pad to 3 digits
        var paddedVersion = legacyVersion.PadLeft(3, '0');

        // Parse major (first digit)
        var major = int.Parse(paddedVersion.Substring(0, 1));

        // Parse minor (second digit, or 0 if not present)
        var minor = paddedVersion.Length > 1 ? int.Parse(paddedVersion.Substring(1, 1)) : 0;

        // Parse patch (third digit and beyond, or 0 if not present)
        var patch = paddedVersion.Length > 2 ? int.Parse(paddedVersion.Substring(2)) : 0;

        // A value that is not made of digits throws FormatException, which the caller skips.
        return new Version(major, minor, patch);
    }

    /// <summary>
    /// Record that a migration has been completed
    /// </summary>
    /// <param name="migration">Migration that was completed</param>
    private static void RecordMigrationCompleted(IMigration migration)
    {
        using var conn = Database.GetSqLiteConnection();
        conn.Open();

        // Get the class name of actual migration type
        var migrationClassName = migration.GetType().Name;

        // Insert migration record with explicit enumerable column and value names using class_name as primary key
        var insertQuery = @"INSERT OR REPLACE INTO [migrations] ([class_name], [version], [description], [executed_at])
                   VALUES (@ClassName, @Version, @Description, datetime('now'))";

        // INSERT OR REPLACE overwrites any existing row for this class name instead of failing on
        // the key.
        conn.Execute(insertQuery, new
        {
            ClassName = migrationClassName,
            Version = migration.Version.ToString(),
            Description = migration.Description,
        });
    }

    /// <summary>
    /// Get information about pending migrations without executing them
    /// </summary>
    /// <param name="targetVersion">Target version to check against</param>
    /// <returns>Migration status information</returns>
    public static MigrationStatus GetMigrationStatus(Version? targetVersion = null)
    {
        // Unlike RunMigrations, this check neither creates nor converts the tracking table, nor
        // marks legacy setup, so its count can differ from what a run would execute.
        try
        {
            var currentVersion = GetCurrentDatabaseVersion();
            var availableMigrations = DiscoverMigrations();
            // int.MaxValue.0.0 is at least as large as any Version, so a null target leaves every
            // discovered migration in range.
            var finalTargetVersion = targetVersion ?? new Version(int.MaxValue, 0, 0);

            var pendingMigrations = GetPendingMigrations(availableMigrations, currentVersion, finalTargetVersion);

            return new MigrationStatus
            {
                CurrentVersion = currentVersion,
                TargetVersion = targetVersion,
                PendingMigrationsCount = pendingMigrations.Count,
                TotalAvailableMigrations = availableMigrations.Count,
                IsUpToDate = pendingMigrations.Count == 0
            };
        }
        catch (Exception ex)
        {
            // On error, PendingMigrationsCount is 0 and IsUpToDate is false; check HasError before
            // trusting either.
            return new MigrationStatus
            {
                CurrentVersion = new Version(0, 0, 0),
                TargetVersion = targetVersion,
                HasError = true,
                ErrorMessage = ex.Message
            };
        }
    }
}

/// <summary>
/// Result of migration execution
/// </summary>
public class MigrationResult
{
    /// <summary>
    /// Whether migration execution was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Status message describing the result
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// List of migrations that were executed
    /// </summary>
    public List<MigrationExecutionResult> ExecutedMigrations { get; set; } = new List<MigrationExecutionResult>();

    /// <summary>
    /// Migration that failed (if any)
    /// </summary>
    public IMigration? FailedMigration { get; set; }

    /// <summary>
    /// Exception that occurred (if any)
    /// </summary>
    public Exception? Exception { get; set; }
}

/// <summary>
/// Result of executing a single migration
/// </summary>
public class MigrationExecutionResult
{
    /// <summary>
    /// Migration that was executed
    /// </summary>
    public IMigration Migration { get; set; } = null!;

    /// <summary>
    /// Whether this migration executed successfully
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if execution failed
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Exception if execution failed
    /// </summary>
    public Exception? Exception { get; set; }

    /// <summary>
    /// When execution started
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// When execution completed
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// How long execution took
    /// </summary>
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// Information about migration status
/// </summary>
public class MigrationStatus
{
    /// <summary>
    /// Current database version
    /// </summary>
    public Version CurrentVersion { get; set; } = new Version(0, 0, 0);

    /// <summary>
    /// Target version that was checked
    /// </summary>
    public Version? TargetVersion { get; set; }

    /// <summary>
    /// Number of pending migrations
    /// </summary>
    public int PendingMigrationsCount { get; set; }

    /// <summary>
    /// Total number of available migrations
    /// </summary>
    public int TotalAvailableMigrations { get; set; }

    /// <summary>
    /// Whether database is up to date with target version
    /// </summary>
    public bool IsUpToDate { get; set; }

    /// <summary>
    /// Whether an error occurred during status check
    /// </summary>
    public bool HasError { get; set; }

    /// <summary>
    /// Error message if status check failed
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}
