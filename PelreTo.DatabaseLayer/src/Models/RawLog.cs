/*
 * Reads and writes rows of the raw_logs table in the separate log SQLite database through Dapper.
 * Filtered, paged listing and its matching count build the same WHERE clause from optional
 * filters, with values always passed as parameters. Lookups by connection id are cached in a
 * static dictionary shared by all threads under one lock. Every save, batch insert and delete
 * evicts the affected connection ids so the next lookup rereads them. Read methods swallow errors
 * and return empty results; write methods let exceptions propagate.
 */
using Dapper;
using System.Data;
using System.Text.Json;

namespace PelreTo.DatabaseLayer.Models;

public class RawLog
{
    public int ID { get; set; }
    [Column("timestamp")]
    public DateTime Timestamp { get; set; }
    [Column("device_name")]
    public string DeviceName { get; set; } = "";
    [Column("connection_id")]
    public string ConnectionId { get; set; } = "";
    [Column("direction")]
    public string Direction { get; set; } = "";
    [Column("entity_name")]
    public string EntityName { get; set; } = "";
    [Column("message_content_json")]
    public string MessageContentJson { get; set; } = "";

    // Cache of logs per connection id
    private static readonly Dictionary<string, List<RawLog>> ConnectionCache = new();
    private static readonly object CacheLock = new();

    /// <summary>
    /// Returns null for blank or unparsable JSON. The returned JsonDocument is disposable and
    /// belongs to the caller.
    /// </summary>
    public JsonDocument? GetMessageContentDocument()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(MessageContentJson))
            {
                return null;
            }

            return JsonDocument.Parse(MessageContentJson);
        }
        catch
        {
            return null;
        }
    }

    public static RawLog GetRawLogByID(int ID)
    {
        string query = @"SELECT ID, timestamp, device_name, connection_id,
                           direction, entity_name, message_content_json
                    FROM [raw_logs] WHERE ID=@ID";

        try
        {
            using var connection = Helpers.LogDatabase.GetSqLiteConnection();
            connection.Open();
            // QuerySingle throws when zero or several rows match. The catch turns that into a
            // blank RawLog with ID 0, so "not found" and "error" look the same.
            return connection.QuerySingle<RawLog>(query, new { ID });
        }
        catch (Exception )
        {
            return new RawLog();
        }
    }

    public static List<RawLog> QueryRawLogs(
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? deviceName = null,
        string? connectionId = null,
        string? direction = null,
        string? entityName = null,
        string? searchText = null,
        int limit = int.MaxValue,
        int offset = 0)
    {
        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        // Each supplied filter adds one condition, and all conditions are ANDed. Null or empty
        // strings mean "no filter".
        if (fromDate.HasValue)
        {
            // Both sides go through datetime(), so stored timestamps in different text layouts
            // compare as normalized values to whole-second precision; the bound is inclusive.
            conditions.Add("datetime(timestamp) >= datetime(@FromDate)");
            // The invariant culture keeps the date text in SQLite's expected form whatever the
            // thread culture is.
            parameters.Add("FromDate", fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (toDate.HasValue)
        {
            conditions.Add("datetime(timestamp) <= datetime(@ToDate)");
            parameters.Add("ToDate", toDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrEmpty(deviceName))
        {
            conditions.Add("device_name = @DeviceName");
            parameters.Add("DeviceName", deviceName);
        }

        if (!string.IsNullOrEmpty(connectionId))
        {
            conditions.Add("connection_id = @ConnectionId");
            parameters.Add("ConnectionId", connectionId);
        }

        if (!string.IsNullOrEmpty(direction))
        {
            conditions.Add("direction = @Direction");
            parameters.Add("Direction", direction);
        }

        if (!string.IsNullOrEmpty(entityName))
        {
            conditions.Add("entity_name = @EntityName");
            parameters.Add("EntityName", entityName);
        }

        if (!string.IsNullOrEmpty(searchText))
        {
            conditions.Add(@"(device_name LIKE @SearchText
                OR connection_id LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR entity_name LIKE @SearchText)");
            // Wrapped in % for a substring match. Any % or _ typed by the user also act as LIKE
            // wildcards.
            parameters.Add("SearchText", "%" + searchText + "%");
        }

        string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        // The default limit of int.MaxValue means no practical limit. Example: limit 50, offset
        // 100 returns rows 101 to 150 in newest-first order.
        parameters.Add("Limit", limit);
        parameters.Add("Offset", offset);

        string query = @"SELECT ID, timestamp, device_name, connection_id,
                           direction, entity_name, message_content_json
                    FROM [raw_logs] " + whereClause + @"
                    ORDER BY timestamp DESC
                    LIMIT @Limit OFFSET @Offset";

        try
        {
            using var connection = Helpers.LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.Query<RawLog>(query, parameters).ToList();
        }
        catch (Exception )
        {
            return new List<RawLog>();
        }
    }

    /// <summary>
    /// Builds exactly the same conditions as QueryRawLogs so that a count matches the pages; the
    /// two filter blocks must change together. Returns 0 on any error.
    /// </summary>
    public static int QueryRawLogsCount(
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? deviceName = null,
        string? connectionId = null,
        string? direction = null,
        string? entityName = null,
        string? searchText = null)
    {
        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        if (fromDate.HasValue)
        {
            conditions.Add("datetime(timestamp) >= datetime(@FromDate)");
            parameters.Add("FromDate", fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (toDate.HasValue)
        {
            conditions.Add("datetime(timestamp) <= datetime(@ToDate)");
            parameters.Add("ToDate", toDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        if (!string.IsNullOrEmpty(deviceName))
        {
            conditions.Add("device_name = @DeviceName");
            parameters.Add("DeviceName", deviceName);
        }

        if (!string.IsNullOrEmpty(connectionId))
        {
            conditions.Add("connection_id = @ConnectionId");
            parameters.Add("ConnectionId", connectionId);
        }

        if (!string.IsNullOrEmpty(direction))
        {
            conditions.Add("direction = @Direction");
            parameters.Add("Direction", direction);
        }

        if (!string.IsNullOrEmpty(entityName))
        {
            conditions.Add("entity_name = @EntityName");
            parameters.Add("EntityName", entityName);
        }

        if (!string.IsNullOrEmpty(searchText))
        {
            conditions.Add(@"(device_name LIKE @SearchText
                OR connection_id LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR entity_name LIKE @SearchText)");
            parameters.Add("SearchText", "%" + searchText + "%");
        }

        string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        string query = @"SELECT COUNT(*) FROM [raw_logs] " + whereClause;

        try
        {
            using var connection = Helpers.LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.ExecuteScalar<int>(query, parameters);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// The newest-first list of one connection's logs, served from ConnectionCache when present. A
    /// null connectionId throws from the dictionary lookup, which runs before the try.
    /// </summary>
    public static List<RawLog> QueryRawLogsByConnectionId(string connectionId)
    {

        // Check cache first
        lock (CacheLock)
            if (ConnectionCache.TryGetValue(connectionId, out var cachedResult))
            {
                // The lock covers only this check; the database read below runs unlocked, so two
                // threads missing together both query and the later store wins.
                return cachedResult;
            }

        string query = @"SELECT ID, timestamp, device_name, connection_id,
                           direction, entity_name, message_content_json
                    FROM [raw_logs] WHERE connection_id = @ConnectionId
                    ORDER BY timestamp DESC";

        try
        {
            using var connection = Helpers.LogDatabase.GetSqLiteConnection();
            connection.Open();
            var result = connection.Query<RawLog>(query, new { ConnectionId = connectionId }).ToList();

            // Cache the result
            if (result.Count > 0)
            {
                // Empty results are not cached, so connections with no rows are queried again on
                // every call.
                lock (CacheLock) ConnectionCache[connectionId] = result;
            }

            return result;
        }
        catch (Exception )
        {
            return new List<RawLog>();
        }
    }

    public static RawLog SaveRawLog(RawLog log)
    {
        using var connection = Helpers.LogDatabase.GetSqLiteConnection();
        connection.Open();

        // A nonzero ID means an existing row to update; 0 means a new row whose generated ID is
        // written back into the passed object.
        if (log.ID != 0)
        {
            string query = @"UPDATE [raw_logs] SET timestamp=@Timestamp, device_name=@DeviceName,
                        connection_id=@ConnectionId, direction=@Direction,
                        entity_name=@EntityName, message_content_json=@MessageContentJson WHERE ID=@ID";
            connection.Execute(query, log);
        }
        else
        {
            string insertQuery = @"INSERT INTO [raw_logs] (timestamp, device_name, connection_id,
                        direction, entity_name, message_content_json)
                        VALUES (@Timestamp, @DeviceName, @ConnectionId, @Direction,
                        @EntityName, @MessageContentJson)";
            // last_insert_rowid() runs on the same connection right after the INSERT, so it
            // returns this row's ID.
            log.ID = connection.QuerySingle<int>(insertQuery + "; SELECT last_insert_rowid()", log);
        }

        // Invalidate the cache for this CONNECTION_ID
        lock (CacheLock) ConnectionCache.Remove(log.ConnectionId);

        return log;
    }

    public static void SaveRawLogsBatch(List<RawLog> logs)
    {
        // Empty input returns before opening a connection. The inserted objects' ID properties are
        // not set here.
        if (logs.Count == 0) { return; }

        using var connection = Helpers.LogDatabase.GetSqLiteConnection();
        connection.Open();

        string query = @"INSERT INTO [raw_logs] (timestamp, device_name, connection_id,
                    direction, entity_name, message_content_json)
                    VALUES (@Timestamp, @DeviceName, @ConnectionId, @Direction,
                    @EntityName, @MessageContentJson)";

        // Dapper's Execute runs this for each object in the list
        connection.Execute(query, logs);

        // Invalidate all related connections from the cache to ensure fresh data
        lock (CacheLock)
            foreach (var connId in logs.Select(l => l.ConnectionId).Distinct())
            {
                ConnectionCache.Remove(connId);
            }
    }

    /// <summary>
    /// Evicts the cached list first, then deletes by ID alone; the other fields of log play no part
    /// in the delete.
    /// </summary>
    public static void DeleteRawLog(RawLog log)
    {
        lock (CacheLock) ConnectionCache.Remove(log.ConnectionId);

        using var connection = Helpers.LogDatabase.GetSqLiteConnection();
        connection.Open();
        string query = @"DELETE FROM [raw_logs] WHERE ID = @ID";
        connection.Execute(query, new { log.ID });
    }

    public static List<string> GetDistinctDeviceNames()
    {
        // Null and empty names are excluded and results come back sorted; any error yields an
        // empty list.
        string query = @"SELECT DISTINCT device_name FROM [raw_logs]
                    WHERE device_name IS NOT NULL AND device_name != ''
                    ORDER BY device_name";

        try
        {
            using var connection = Helpers.LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.Query<string>(query).ToList();
        }
        catch (Exception )
        {
            return new List<string>();
        }
    }

    public static List<string> GetDistinctEntityNames()
    {
        string query = @"SELECT DISTINCT entity_name FROM [raw_logs]
                    WHERE entity_name IS NOT NULL AND entity_name != ''
                    ORDER BY entity_name";

        try
        {
            using var connection = Helpers.LogDatabase.GetSqLiteConnection();
            connection.Open();
            return connection.Query<string>(query).ToList();
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }
}
