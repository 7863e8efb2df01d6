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
/// Service for running log database migrations from embedded assembly code
/// Handles discovery, tracking, and execution of C# migration classes for logs.db
/// </summary>
public static class LogMigrationRunner
{
    /// <summary>
    /// Run all pending migrations for the logs database up to the specified version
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
            // Ensure migration tracking table exists in logs.db
            EnsureMigrationTableExists();

            // Discover all available migrations from this assembly
            var availableMigrations = DiscoverLogMigrations();

            // Get current database version
            var currentVersion = GetCurrentDatabaseVersion();

            // Determine target version
            var finalTargetVersion = targetVersion ?? new Version(int.MaxValue, 0, 0);

            // Find pending migrations
            var pendingMigrations = GetPendingMigrations(availableMigrations, currentVersion, finalTargetVersion);

            // Finishes with Success true and an empty ExecutedMigrations, both when nothing is
            // pending and when no log migration classes are found at all.
            if (!pendingMigrations.Any())
            {
                result.Success = true;
                result.Message = "No pending log migrations found.";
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

                // The run stops at the first failure, and later steps are not tried; the failed
                // step is not recorded, so it is picked up again on the next run.
                if (!migrationResult.Success)
                {
                    result.Success = false;
                    result.Message = $"Log migration {migration.Version} failed: {migrationResult.ErrorMessage}";
                    result.FailedMigration = migration;
                    return result;
                }
            }

            result.Success = true;
            result.Message = $"Successfully executed {result.ExecutedMigrations.Count} log migration(s).";
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Log migration execution failed: " + ex.Message;
            result.Exception = ex;
            return result;
        }
    }

    /// <summary>
    /// Discover all migration classes in the current assembly
    /// </summary>
    /// <returns>List of discovered log migration instances ordered by version</returns>
    private static List<IMigration> DiscoverLogMigrations()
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

            // Find all types that implement IMigration and are in LogMigrations namespace
            var migrationTypes = currentAssembly.GetTypes()
                .Where(t => typeof(IMigration).IsAssignableFrom(t)
                           && !t.IsInterface
                           && !t.IsAbstract
                           && t.Namespace != null
                           && t.Namespace.Contains("LogMigrations"))
                .ToList();

            // Create instances of each migration
            foreach (var type in migrationTypes)
            {
                // Each migration type needs a public parameterless constructor; any constructor
                // failure aborts discovery as a whole, not just that one type.
                try
                {
                    if (Activator.CreateInstance(type) is IMigration migration)
                    {
                        migrations.Add(migration);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create instance of log migration {type.Name}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            // This outer wrap also catches the per-type InvalidOperationException above, so the
            // per-type exception ends up as the InnerException.
            throw new InvalidOperationException("Failed to discover log migrations", ex);
        }

        // Equal versions keep their discovery order, because OrderBy is a stable sort.
        return migrations.OrderBy(m => m.Version).ToList();
    }

    /// <summary>
    /// Get the class names of all migrations that have been executed
    /// </summary>
    /// <returns>Set of executed migration class names</returns>
    private static HashSet<string> GetExecutedMigrationClassNames()
    {
        // The bare catch turns any read failure into an empty set, which makes every discovered
        // migration count as pending.
        try
        {
            using var conn = LogDatabase.GetSqLiteConnection();
            conn.Open();

            var query = "SELECT [class_name] FROM [migrations]";
            var classNames = conn.Query<string>(query);

            // Only the short type name is kept, so two migration classes with the same name in
            // different namespaces count as the same step.
            return new HashSet<string>(classNames);
        }
        catch
        {
            // If table doesn't exist or query fails, return empty set
            return new HashSet<string>();
        }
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
        // Whether a step has run is decided only by its class name, never by its version;
        // currentVersion is passed in but not used in this filter.
        var executedClassNames = GetExecutedMigrationClassNames();

        return availableMigrations
            .Where(m =>
            {
                // Check if this migration hasn't been executed yet
                var migrationClassName = m.GetType().Name;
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
    /// Ensure migration tracking table exists
    /// </summary>
    private static void EnsureMigrationTableExists()
    {
        using var conn = LogDatabase.GetSqLiteConnection();
        conn.Open();

        // Check if table exists
        var tableExistsQuery = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='migrations';";
        // ExecuteScalar<int> on an empty result gives 0, which is read here as "no table".
        var tableExists = conn.ExecuteScalar<int>(tableExistsQuery) > 0;

        if (!tableExists)
        {
            // class_name is the primary key, so each migration class can have only one row;
            // executed_at defaults to SQLite UTC time.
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
    }

    /// <summary>
    /// Get current database version from migration history
    /// </summary>
    /// <returns>Current database version</returns>
    private static Version GetCurrentDatabaseVersion()
    {
        try
        {
            using var conn = LogDatabase.GetSqLiteConnection();
            conn.Open();

            // Versions are stored as text, so the maximum is taken after parsing, not in SQL; as
            // text, "1.10.0" would sort below "1.9.0".
            var versionQuery = "SELECT [version] FROM [migrations]";
            var versions = conn.Query<string>(versionQuery).ToList();

            if (!versions.Any())
            {
                // 0.0.0 stands for an empty history; it is also returned when the table cannot be
                // read.
                return new Version(0, 0, 0);
            }

            // Parse all versions
            var parsedVersions = new List<Version>();
            foreach (var versionStr in versions)
            {
                try
                {
                    // A row whose version cannot be parsed is left out, so it cannot raise or
                    // lower the reported version.
                    parsedVersions.Add(new Version(versionStr));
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
            return new Version(0, 0, 0);
        }
    }

    /// <summary>
    /// Record that a migration has been completed
    /// </summary>
    /// <param name="migration">Migration that was completed</param>
    private static void RecordMigrationCompleted(IMigration migration)
    {
        using var conn = LogDatabase.GetSqLiteConnection();
        conn.Open();

        // Get the class name of actual migration type
        var migrationClassName = migration.GetType().Name;

        // Insert migration record with explicit enumerable column and value names using class_name as primary key
        var insertQuery = @"INSERT OR REPLACE INTO [migrations] ([class_name], [version], [description], [executed_at])
                   VALUES (@ClassName, @Version, @Description, datetime('now'))";

        // INSERT OR REPLACE overwrites any existing row for this class name, so running a step
        // again refreshes its version, description and time instead of failing on the key.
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
        // Unlike RunMigrations, this check does not create the tracking table; a missing table
        // reads as version 0.0.0 with every discovered migration pending.
        try
        {
            var currentVersion = GetCurrentDatabaseVersion();
            var availableMigrations = DiscoverLogMigrations();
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
