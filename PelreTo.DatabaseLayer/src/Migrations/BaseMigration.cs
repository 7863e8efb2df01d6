using Dapper;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Base class for all database migrations with common database operations
/// </summary>
public abstract class BaseMigration : IMigration
{
    /// <summary>
    /// Migration version - MUST be implemented by each migration
    /// </summary>
    public abstract Version Version { get; }

    /// <summary>
    /// Description of what this migration does - MUST be implemented by each migration
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// Execute the migration - MUST be implemented by each migration
    /// </summary>
    public abstract void Up();

    /// <summary>
    /// Rollback the migration - override if rollback is needed
    /// </summary>
    public virtual void Down()
    {
        // Rollback is opt-in; a migration that does not override this throws rather than silently
        // doing nothing.
        throw new NotSupportedException($"Migration {Version} does not support rollback");
    }

    /// <summary>
    /// Execute SQL using Database helper's connection
    /// </summary>
    protected void ExecuteSql(string sql, object? parameters = null)
    {
        try
        {
            // Each call opens and disposes its own connection, so a migration's statements are not
            // atomic together; a failure midway leaves the earlier ones applied.
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            connection.Execute(sql, parameters);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Migration {Version} failed to execute SQL: {sql}", ex);
        }
    }

    /// <summary>
    /// Execute scalar query using Database helper's connection
    /// </summary>
    protected T? ExecuteScalar<T>(string sql, object? parameters = null)
    {
        try
        {
            using var connection = Database.GetSqLiteConnection();
            connection.Open();
            return connection.ExecuteScalar<T>(sql, parameters);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Migration {Version} failed to execute query: {sql}", ex);
        }
    }

    /// <summary>
    /// Check if a table exists in the database
    /// </summary>
    protected bool TableExists(string tableName)
    {
        var sql = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@TableName;";
        // No matching row yields default(int) = 0, so a missing table reads as false rather than
        // throwing.
        var count = ExecuteScalar<int>(sql, new { TableName = tableName });
        return count > 0;
    }

    /// <summary>
    /// Check if a column exists in a table
    /// </summary>
    protected static bool ColumnExists(string tableName, string columnName)
    {
        // Column names are compared case-sensitively in C#, even though SQLite identifiers are
        // case-insensitive.
        var sql = "SELECT name FROM pragma_table_info(@TableName)";

        using var connection = Database.GetSqLiteConnection();
        connection.Open();

        return connection
            .Query(sql, new { TableName = tableName })
            .Any(col => (string)col.name == columnName);
    }

    /// <summary>
    /// Create a table if it doesn't exist
    /// </summary>
    protected void CreateTableIfNotExists(string tableName, string createSql)
    {
        if (!TableExists(tableName))
        {
            ExecuteSql(createSql);
        }
    }

    /// <summary>
    /// Add a permission to all existing users
    /// </summary>
    protected void AddPermissionToAllUsers(string permissionName)
    {
        try
        {
            // Only users present when this runs receive the permission; users created later depend
            // on whatever code creates them.
            var users = Models.User.GetAllUsers();
            foreach (var user in users)
            {
                // Check if user already has this permission
                var checkSql = @"SELECT 1 FROM [user_permissions]
                               WHERE [user_id] = @UserID AND [permission] = @Permission";

                // The existence check makes this repeatable: running it twice adds no duplicate
                // row, which the (user_id, permission) primary key would reject anyway.
                if (!ExecuteScalar<bool>(checkSql, new { UserID = user.ID, Permission = permissionName }))
                {
                    // Insert permission if not exists
                    var insertSql = @"INSERT INTO [user_permissions] ([user_id], [permission])
                               VALUES (@UserID, @Permission)";

                    ExecuteSql(insertSql, new { UserID = user.ID, Permission = permissionName });
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to add permission '{permissionName}' to users", ex);
        }
    }

    /// <summary>
    /// Get the database version before migrations
    /// </summary>
    protected long GetCurrentDatabaseVersion()
    {
        try
        {
            if (!TableExists("migrations"))
                return 0;

            var sql = "SELECT [version] FROM [migrations] ORDER BY [version] DESC LIMIT 1";
            // An empty migrations table gives null, mapped to 0.
            return ExecuteScalar<long?>(sql) ?? 0;
        }
        catch
        {
            // Any failure, such as an unreadable version column, is treated as a fresh database at
            // version 0.
            return 0;
        }
    }

    /// <summary>
    /// Record that this migration was completed
    /// </summary>
    protected void RecordMigrationCompleted()
    {
        var className = GetType().Name;
        // INSERT OR REPLACE overwrites an existing row only when a unique key conflicts, so
        // rerunning the same migration does not create a duplicate if such a key exists.
        var sql = @"INSERT OR REPLACE INTO [migrations] ([class_name], [version], [description], [executed_at])
                       VALUES (@ClassName, @Version, @Description, datetime('now'))";

        ExecuteSql(sql, new
        {
            ClassName = className,
            Version = Version.ToString(),
            Description = Description
        });
    }
}
