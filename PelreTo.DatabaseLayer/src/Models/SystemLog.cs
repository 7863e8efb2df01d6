/*
 * Stores and reads application log entries in a separate log database through Dapper, mapping each
 * row to a SystemLog by its column attributes. Filtered, paged reads build a WHERE clause from
 * whichever filters are supplied, and a count query repeats the same filter logic so a caller can
 * page through results. Lookups by session or component are memoized in two static dictionaries
 * behind one lock, and every save, batch insert and delete evicts the keys of the rows it touches
 * so the next lookup rereads the database. Read methods swallow errors and return empty results,
 * while the write methods let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dapper;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Models;

public class SystemLog
{
    public int ID { get; set; }
    [Column("timestamp")] public DateTime Timestamp { get; set; }
    [Column("session_id")] public string SessionId { get; set; } = "";
    [Column("component")] public string Component { get; set; } = "";
    [Column("log_level")] public string LogLevel { get; set; } = "INFO";
    [Column("message_content_json")] public string MessageContentJson { get; set; } = "";
    [Column("exception_details")] public string ExceptionDetails { get; set; } = "";

    /// <summary>
    /// Each value is the very list returned to callers of QuerySystemLogsBySessionId and
    /// QuerySystemLogsByComponent, so changing a returned list changes what later callers get from
    /// the cache.
    /// </summary>
    private static readonly Dictionary<string, List<SystemLog>> SessionCache = new();
    private static readonly Dictionary<string, List<SystemLog>> ComponentCache = new();
    /// <summary>
    /// Guards both dictionaries, which are not thread-safe; it is held only around dictionary
    /// access and never during a query, so two callers can both miss, both query, and the later
    /// store wins.
    /// </summary>
    private static readonly object CacheLock = new();

    /// <summary>
    /// Parses the stored JSON payload on demand, returning null for blank or malformed text instead
    /// of throwing; the returned JsonDocument is disposable and belongs to the caller.
    /// </summary>
    public JsonDocument? GetMessageContentDocument()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(MessageContentJson))
                return null;
            return JsonDocument.Parse(MessageContentJson);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// QuerySingle throws when zero or several rows match, so a missing ID or a failed query yields
    /// a blank SystemLog with ID 0 rather than null.
    /// </summary>
    public static SystemLog GetSystemLogByID(int ID)
    {
        var query = @"SELECT ID, timestamp, session_id, component, log_level,
                           message_content_json, exception_details
                    FROM [system_logs] WHERE ID=@ID";
        
        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.QuerySingle<SystemLog>(query, new { ID = ID });
        }
        catch (Exception)
        {
            return new SystemLog();
        }
    }

    /// <summary>
    /// The default limit of int.MaxValue returns every matching row; offset skips rows in
    /// newest-first order, e.g. limit 50 and offset 100 gives the third page of 50.
    /// </summary>
    public static List<SystemLog> QuerySystemLogs(
    DateTime? fromDate = null,
    DateTime? toDate = null,
    string? sessionId = null,
    string? component = null,
    string? logLevel = null,
    string? searchText = null,
    int limit = int.MaxValue,
    int offset = 0)
    {
        var whereClauses = new List<string>();
        var parameters = new DynamicParameters();

        if (fromDate.HasValue)
        {
            // Both sides go through SQLite datetime() so stored and supplied values compare in one
            // normalized form; the bound is formatted with the invariant culture so the current
            // culture cannot change the text.
            whereClauses.Add("datetime(timestamp) >= datetime(@FromDate)");
            parameters.Add("FromDate", fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (toDate.HasValue)
        {
            // The upper bound is inclusive, matching rows stamped exactly at toDate.
            whereClauses.Add("datetime(timestamp) <= datetime(@ToDate)");
            parameters.Add("ToDate", toDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        // An empty string is treated like null, so it adds no filter rather than matching empty
        // session ids.
        if (!string.IsNullOrEmpty(sessionId))
        {
            whereClauses.Add("session_id = @SessionId");
            parameters.Add("SessionId", sessionId);
        }

        if (!string.IsNullOrEmpty(component))
        {
            whereClauses.Add("component = @Component");
            parameters.Add("Component", component);
        }

        if (!string.IsNullOrEmpty(logLevel))
        {
            whereClauses.Add("log_level = @LogLevel");
            parameters.Add("LogLevel", logLevel);
        }

        // Wraps the text in % so it matches anywhere inside any of the three columns; one
        // parameter serves all three LIKE tests.
        if (!string.IsNullOrEmpty(searchText))
        {
            whereClauses.Add($@"(component LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR session_id LIKE @SearchText)");
            parameters.Add("SearchText", $"%{searchText}%");
        }

        // Filters are joined with AND, so each supplied filter narrows the result; with none, the
        // whole table is read.
        var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";
        parameters.Add("Limit", limit);
        parameters.Add("Offset", offset);

        // Only the clause text built above is spliced into the SQL; every filter value, limit and
        // offset is bound as a parameter.
        var query = $@"SELECT ID, timestamp, session_id, component, log_level,
                           message_content_json, exception_details
                    FROM [system_logs] {whereClause}
                    ORDER BY timestamp DESC
                    LIMIT @Limit OFFSET @Offset";

        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.Query<SystemLog>(query, parameters).ToList();
        }
        catch (Exception)
        {
            // A failure returns an empty list, which callers cannot tell apart from no matches.
            return new List<SystemLog>();
        }
    }

    /// <summary>
    /// Its filter building must stay in step with QuerySystemLogs so that the same arguments count
    /// exactly the rows that method pages through, ignoring limit and offset.
    /// </summary>
    public static int QuerySystemLogsCount(
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? sessionId = null,
        string? component = null,
        string? logLevel = null,
        string? searchText = null)
    {
        var whereClauses = new List<string>();
        var parameters = new DynamicParameters();

        if (fromDate.HasValue)
        {
            whereClauses.Add("datetime(timestamp) >= datetime(@FromDate)");
            parameters.Add("FromDate", fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (toDate.HasValue)
        {
            whereClauses.Add("datetime(timestamp) <= datetime(@ToDate)");
            parameters.Add("ToDate", toDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrEmpty(sessionId))
        {
            whereClauses.Add("session_id = @SessionId");
            parameters.Add("SessionId", sessionId);
        }

        if (!string.IsNullOrEmpty(component))
        {
            whereClauses.Add("component = @Component");
            parameters.Add("Component", component);
        }

        if (!string.IsNullOrEmpty(logLevel))
        {
            whereClauses.Add("log_level = @LogLevel");
            parameters.Add("LogLevel", logLevel);
        }

        if (!string.IsNullOrEmpty(searchText))
        {
            whereClauses.Add($@"(component LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR session_id LIKE @SearchText)");
            parameters.Add("SearchText", $"%{searchText}%");
        }

        var whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";
        var query = $"SELECT COUNT(*) FROM [system_logs] {whereClause}";

        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.ExecuteScalar<int>(query, parameters);
        }
        catch (Exception)
        {
            // A failed count reads as zero rows.
            return 0;
        }
    }

    /// <summary>
    /// Cache hits return without touching the database; results stay cached until a write for the
    /// same session evicts them.
    /// </summary>
    public static List<SystemLog> QuerySystemLogsBySessionId(string sessionId)
    {
        lock (CacheLock)
            if (SessionCache.TryGetValue(sessionId, out var cachedLogs))
                return cachedLogs;

        var query = @"SELECT ID, timestamp, session_id, component, log_level,
                           message_content_json, exception_details
                    FROM [system_logs] WHERE session_id = @SessionId
                    ORDER BY timestamp DESC";
        
        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            var logs = connection.Query<SystemLog>(query, new { SessionId = sessionId }).ToList();
            // Empty results are not stored, so a session with no logs yet is queried again on the
            // next call instead of being pinned as empty.
            if (logs.Count > 0)
                lock (CacheLock) SessionCache[sessionId] = logs;
            return logs;
        }
        catch (Exception)
        {
            return new List<SystemLog>();
        }
    }

    /// <summary>
    /// Same memoizing scheme as the session lookup, keyed by component name in its own dictionary.
    /// </summary>
    public static List<SystemLog> QuerySystemLogsByComponent(string component)
    {
        lock (CacheLock)
            if (ComponentCache.TryGetValue(component, out var cachedLogs))
                return cachedLogs;

        var query = @"SELECT ID, timestamp, session_id, component, log_level,
                           message_content_json, exception_details
                    FROM [system_logs] WHERE component = @Component
                    ORDER BY timestamp DESC";
        
        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            var logs = connection.Query<SystemLog>(query, new { Component = component }).ToList();
            if (logs.Count > 0)
                lock (CacheLock) ComponentCache[component] = logs;
            return logs;
        }
        catch (Exception)
        {
            return new List<SystemLog>();
        }
    }

    /// <summary>
    /// An ID of 0 means the log is new and is inserted; any other ID updates that row in place.
    /// </summary>
    public static SystemLog SaveSystemLog(SystemLog log)
    {
        using var connection = LogDatabase.GetSqLiteConnection();
        connection.Open();
        if (log.ID != 0)
        {
            var query = @"UPDATE [system_logs] SET timestamp=@Timestamp, session_id=@SessionId,
                        component=@Component, log_level=@LogLevel, message_content_json=@MessageContentJson,
                        exception_details=@ExceptionDetails WHERE ID=@ID";
            connection.Execute(query, log);
        }
        else
        {
            var query = @"INSERT INTO [system_logs] (timestamp, session_id, component, log_level,
                        message_content_json, exception_details)
                        VALUES (@Timestamp, @SessionId, @Component, @LogLevel,
                        @MessageContentJson, @ExceptionDetails)";
            // Appending last_insert_rowid returns the generated key in the same round trip, and it
            // is written back onto log so the caller holds the stored ID.
            log.ID = connection.QuerySingle<int>(query  + "; SELECT last_insert_rowid()", log);
        }
        // Eviction happens after the write so the next cached lookup for this session and
        // component rereads the changed rows.
        lock (CacheLock)
        {
            SessionCache.Remove(log.SessionId);
            ComponentCache.Remove(log.Component);
        }
        return log;
    }

    public static void SaveSystemLogsBatch(List<SystemLog> logs)
    {
        // Returns before opening a connection when there is nothing to insert.
        if (logs.Count == 0) return;

        using var connection = LogDatabase.GetSqLiteConnection();
        connection.Open();
        var query = @"INSERT INTO [system_logs] (timestamp, session_id, component, log_level,
                    message_content_json, exception_details)
                    VALUES (@Timestamp, @SessionId, @Component, @LogLevel,
                    @MessageContentJson, @ExceptionDetails)";
        // Dapper runs the insert once per list element; the generated IDs are not read back, so
        // the batched objects keep their ID values.
        connection.Execute(query, logs);
        lock (CacheLock)
        {
            // Distinct removes each affected key once, however many of the batched logs share it.
            foreach (var sid in logs.Select(l => l.SessionId).Distinct())
                SessionCache.Remove(sid);
            foreach (var comp in logs.Select(l => l.Component).Distinct())
                ComponentCache.Remove(comp);
        }
    }

    public static void DeleteSystemLog(SystemLog log)
    {
        // Evicts by the session and component carried on the passed object, then deletes by ID
        // alone.
        lock (CacheLock)
        {
            SessionCache.Remove(log.SessionId);
            ComponentCache.Remove(log.Component);
        }
        using var connection = LogDatabase.GetSqLiteConnection();
        connection.Open();
        var query = "DELETE FROM [system_logs] WHERE ID = @ID";
        connection.Execute(query, new { ID = log.ID });
    }

    /// <summary>
    /// Skips null and empty component names and sorts the rest alphabetically; a failure yields an
    /// empty list.
    /// </summary>
    public static List<string> GetDistinctComponents()
    {
        var query = @"SELECT DISTINCT component FROM [system_logs]
                    WHERE component IS NOT NULL AND component != ''
                    ORDER BY component";
        try
        {
            using var connection = LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.Query<string>(query).ToList();
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }
}
