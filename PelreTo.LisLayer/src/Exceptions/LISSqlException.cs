/*
 * Carries the context of a failed LIS SQL Server call: the query, the server, the database and,
 * when available, details of the first SqlError. As with the HTTP variant, ToLogString writes a
 * multi-line dump that prints only the fields that hold a value. ToMonitorMessage maps the SQL
 * error number to a short description. Three constructors cover a real SqlException, a query with
 * any other cause, and a bare message with placeholder server and database.
 */
using System.Text;
using System.Data.SqlClient;

namespace PelreTo.LisLayer.Exceptions;

public class LISSqlException : LISConnectionException
{
    public string SqlQuery { get; }
    public string Server { get; }
    public string Database { get; }
    public int? SqlErrorNumber { get; }
    public int? SqlErrorLineNumber { get; }
    public string SqlErrorProcedure { get; }
    public byte? SqlErrorClass { get; }
    public string SqlErrorState { get; }

    /// <summary>
    /// Reads sqlException.Errors directly, so sqlException must not be null.
    /// </summary>
    public LISSqlException(string message, string sqlQuery, string server, string database, SqlException sqlException)
        : base(message, sqlException)
    {
        SqlQuery = sqlQuery;
        Server = server;
        Database = database;

        // Extract SQL Server error details from the first error (most relevant)
        if (sqlException.Errors.Count > 0)
        {
            var firstError = sqlException.Errors[0];
            SqlErrorNumber = firstError.Number;
            SqlErrorLineNumber = firstError.LineNumber;
            SqlErrorProcedure = firstError.Procedure ?? "";
            SqlErrorClass = firstError.Class;
            // State is numeric, so once an error is present this string is never empty and the log
            // always prints it.
            SqlErrorState = firstError.State.ToString();
        }
        else
        {
            SqlErrorNumber = null;
            SqlErrorLineNumber = null;
            SqlErrorProcedure = "";
            SqlErrorClass = null;
            SqlErrorState = "";
        }
    }

    /// <summary>
    /// Used when the query context is known but the failure isn't a SqlException. All SQL detail
    /// fields stay null or empty.
    /// </summary>
    public LISSqlException(string message, string sqlQuery, string server, string database, Exception? innerException = null)
        : base(message, innerException ?? new Exception())
    {
        SqlQuery = sqlQuery;
        Server = server;
        Database = database;
        SqlErrorNumber = null;
        SqlErrorLineNumber = null;
        SqlErrorProcedure = "";
        SqlErrorClass = null;
        SqlErrorState = "";
    }

    /// <summary>
    /// Server and Database become "UNKNOWN" and the query is empty, so the log omits the query
    /// line.
    /// </summary>
    public LISSqlException(string message, Exception? innerException = null)
        : base(message, innerException ?? new Exception())
    {
        SqlQuery = "";
        Server = "UNKNOWN";
        Database = "UNKNOWN";
        SqlErrorNumber = null;
        SqlErrorLineNumber = null;
        SqlErrorProcedure = "";
        SqlErrorClass = null;
        SqlErrorState = "";
    }

    public override string ToLogString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"LIS SQL Error: {Message}");
        sb.AppendLine($"Server: {Server}");
        sb.AppendLine($"Database: {Database}");

        if (SqlErrorNumber.HasValue)
        {
            sb.AppendLine($"SQL Error Number: {SqlErrorNumber}");
        }

        if (SqlErrorClass.HasValue)
        {
            sb.AppendLine($"SQL Error Class (Severity): {SqlErrorClass}");
        }

        // A line number of 0 is skipped as well as a missing one.
        if (SqlErrorLineNumber.HasValue && SqlErrorLineNumber > 0)
        {
            sb.AppendLine($"SQL Error Line: {SqlErrorLineNumber}");
        }

        if (!string.IsNullOrEmpty(SqlErrorProcedure))
        {
            sb.AppendLine($"SQL Procedure: {SqlErrorProcedure}");
        }

        if (!string.IsNullOrEmpty(SqlErrorState))
        {
            sb.AppendLine($"SQL State: {SqlErrorState}");
        }

        if (!string.IsNullOrEmpty(SqlQuery))
        {
            sb.AppendLine($"SQL Query: {SqlQuery}");
        }

        if (InnerException != null)
        {
            sb.AppendLine($"Inner Exception: {InnerException.Message}");
            sb.AppendLine($"Stack Trace: {InnerException.StackTrace}");
        }

        return sb.ToString();
    }

    public override string ToMonitorMessage()
    {
        string errorType;

        // For example, number 18456 with message "m" gives "LIS Error: Login failed - Check SQL
        // credentials - m". Unlisted numbers of 50000 or more are reported as custom errors.
        if (SqlErrorNumber.HasValue)
        {
            errorType = SqlErrorNumber.Value switch
            {
                -1 => "Connection timeout - SQL Server not responding",
                -2 => "Connection timeout",
                2 => "Database file not found",
                53 => "Server not found or not accessible",
                18456 => "Login failed - Check SQL credentials",
                1205 => "Deadlock detected",
                2627 => "Duplicate key constraint violation",
                2601 => "Duplicate key error",
                547 => "Foreign key constraint violation",
                4060 => "Cannot open database",
                _ => SqlErrorNumber.Value >= 50000 ? "Custom SQL Server error" : "SQL Server error"
            };
        }
        else
        {
            // Applies when there was no SqlError to read, including every instance built by the
            // two non-SqlException constructors.
            errorType = "SQL Server error";
        }

        return $"LIS Error: {errorType} - {Message}";
    }
}
