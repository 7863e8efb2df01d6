using Dapper;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Migrations;

/// <summary>
/// Base class for log database migrations (LogDB schema)
/// </summary>
public abstract class BaseLogMigration : IMigration
{
    /// <summary>
    /// Log migrations share the IMigration contract with core migrations but run every statement
    /// against the log store rather than the core database.
    /// </summary>
    public abstract Version Version { get; }
    public abstract string Description { get; }
    public abstract void Up();

    public virtual void Down()
    {
        // Rollback is opt-in; a migration that does not override this throws rather than silently
        // doing nothing.
        throw new NotSupportedException($"Migration {Version} does not support rollback");
    }

    /// <summary>
    /// Execute SQL on LOG database
    /// </summary>
    protected void ExecuteSql(string sql, object? parameters = null)
    {
        try
        {
            // Each call opens its own connection, so consecutive statements from one migration are
            // not wrapped in a shared transaction.
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            connection.Execute(sql, parameters);
        }
        catch (Exception ex)
        {
            // The failing SQL text is embedded in the message, with the original exception kept as
            // the inner exception.
            throw new InvalidOperationException($"Log Migration {Version} failed to execute SQL: {sql}", ex);
        }
    }

    /// <summary>
    /// Execute scalar query on LOG database
    /// </summary>
    protected T? ExecuteScalar<T>(string sql, object? parameters = null)
    {
        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.ExecuteScalar<T>(sql, parameters);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Log Migration {Version} failed to execute query: {sql}", ex);
        }
    }

    /// <summary>
    /// Check if a table exists in LOG database
    /// </summary>
    protected bool TableExists(string tableName)
    {
        var sql = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@TableName;";
        // SELECT 1 returns no row when the table is missing, which Dapper maps to default(int) =
        // 0, so the result is false.
        var count = ExecuteScalar<int>(sql, new { TableName = tableName });
        return count > 0;
    }

    /// <summary>
    /// Check if a column exists in LOG database table
    /// </summary>
    protected static bool ColumnExists(string tableName, string columnName)
    {
        var sql = "SELECT name FROM pragma_table_info(@TableName)";

        using var connection = LogDatabase.GetSqLiteConnection();
        connection.Open();

        return connection
            .Query(sql, new { TableName = tableName })
            .Any(col => (string)col.name == columnName);
    }

    /// <summary>
    /// Create table in LOG database if it doesn't exist
    /// </summary>
    protected void CreateTableIfNotExists(string tableName, string createSql)
    {
        // Only the table's presence is checked; an existing table with a different layout is left
        // unchanged.
        if (!TableExists(tableName))
        {
            ExecuteSql(createSql);
        }
    }
}
