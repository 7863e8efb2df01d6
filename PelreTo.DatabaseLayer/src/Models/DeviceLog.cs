/*
 * Maps rows of the SQLite device_logs table to DeviceLog objects and provides static read, count
 * and write helpers over that table, each opening its own connection from
 * LogDatabase.GetSqLiteConnection. QueryDeviceLogs and QueryDeviceLogsCount build the same
 * optional, AND-joined filter, so a page of results and its total agree. Results per session are
 * kept in a process-wide cache guarded by a lock, and SaveDeviceLog, SaveDeviceLogsBatch and
 * DeleteDeviceLog remove the entry for each session they touch. The query methods catch any
 * exception from their database work and return an empty or default value, while the write methods
 * let exceptions reach the caller.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Models
{
    public class DeviceLog
    {
        /// <summary>
        /// Keyed by session ID, and holds only non-empty results of QueryDeviceLogsBySessionId. An
        /// entry stays until a save or delete through this class removes it, and there is no other
        /// eviction. Rows changed by any other route are not seen until then.
        /// </summary>
        private static readonly Dictionary<string, List<DeviceLog>> SessionCache = new();
        /// <summary>
        /// Guards every read and write of SessionCache. The database queries themselves run outside
        /// it.
        /// </summary>
        private static readonly object CacheLock = new();
        public int ID { get; set; }

        [Column("timestamp")]
        public DateTime Timestamp { get; set; }

        [Column("device_name")]
        public string DeviceName { get; set; } = "";

        [Column("sample_id")]
        public string SampleId { get; set; } = "";

        [Column("session_id")]
        public string SessionId { get; set; } = "";

        [Column("direction")]
        public string Direction { get; set; } = "";

        [Column("participant_name")]
        public string ParticipantName { get; set; } = "";

        /// <summary>
        /// Raw JSON string. Use GetMessageContentDocument() for lazy parsing.
        /// </summary>
        [Column("message_content_json")]
        public string MessageContentJson { get; set; } = "";

        [Column("log_level")]
        public string LogLevel { get; set; } = "INFO";

        [Column("session_type")]
        public string SessionType { get; set; } = "RESULT";

        public SessionType GetSessionTypeEnum()
        {
            // Hands the string-to-enum conversion to SessionTypeExtensions.ParseSessionType and
            // returns only its SessionType member.
            return SessionTypeExtensions.ParseSessionType(SessionType).SessionType;
        }

        /// <summary>
        /// Parses MessageContentJson on demand. Returns null if empty or invalid.
        /// </summary>
        public JsonDocument? GetMessageContentDocument()
        {
            // Each call parses the text again, and the caller owns the returned JsonDocument and
            // should dispose it. Null, empty or whitespace-only text and any parse failure all
            // give null, so null does not say which case occurred.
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

        public static DeviceLog GetDeviceLogByID(int ID)
        {
            var query = @"SELECT ID, timestamp, device_name, sample_id, session_id,
                           direction, participant_name, message_content_json, log_level, session_type
                    FROM [device_logs] WHERE ID=@ID";

            // QuerySingle throws when no row has the ID. The catch then returns a blank DeviceLog
            // with ID 0 instead of null, and passing that object to SaveDeviceLog would insert a
            // new row.
            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                return dbCon.QuerySingle<DeviceLog>(query, new { ID });
            }
            catch (Exception)
            {
                return new DeviceLog();
            }
        }

        public static List<DeviceLog> QueryDeviceLogs(
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string? deviceName = null,
            string? sampleId = null,
            string? sessionId = null,
            string? direction = null,
            string? participantName = null,
            string? sessionType = null,
            string? logLevel = null,
            string? searchText = null,
            int limit = int.MaxValue,
            int offset = 0)
        {
            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            // Both date bounds are inclusive and are written with the invariant culture as
            // "yyyy-MM-dd HH:mm:ss", which drops fractions of a second. Wrapping both sides in
            // SQLite's datetime() compares normalized values rather than the raw stored text.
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
            // The remaining equality filters work the same way, and a null or empty argument adds
            // no condition.
            if (!string.IsNullOrEmpty(deviceName))
            {
                conditions.Add("device_name = @DeviceName");
                parameters.Add("DeviceName", deviceName);
            }
            if (!string.IsNullOrEmpty(sampleId))
            {
                // This is a substring match: "A12" becomes "%A12%", so "XA123" matches. Any % or _
                // in the input also acts as a LIKE wildcard.
                conditions.Add("sample_id LIKE @SampleId");
                parameters.Add("SampleId", $"%{sampleId}%");
            }
            if (!string.IsNullOrEmpty(sessionId))
            {
                conditions.Add("session_id = @SessionId");
                parameters.Add("SessionId", sessionId);
            }
            if (!string.IsNullOrEmpty(direction))
            {
                conditions.Add("direction = @Direction");
                parameters.Add("Direction", direction);
            }
            if (!string.IsNullOrEmpty(participantName))
            {
                conditions.Add("participant_name = @ParticipantName");
                parameters.Add("ParticipantName", participantName);
            }
            if (!string.IsNullOrEmpty(sessionType))
            {
                conditions.Add("session_type = @SessionType");
                parameters.Add("SessionType", sessionType);
            }
            if (!string.IsNullOrEmpty(logLevel))
            {
                conditions.Add("log_level = @LogLevel");
                parameters.Add("LogLevel", logLevel);
            }
            if (!string.IsNullOrEmpty(searchText))
            {
                // Matches when the text occurs in any of these five columns, including the raw
                // JSON text. By default SQLite's LIKE ignores case only for ASCII letters.
                conditions.Add(@"(device_name LIKE @SearchText
                OR sample_id LIKE @SearchText
                OR session_id LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR participant_name LIKE @SearchText)");
                parameters.Add("SearchText", $"%{searchText}%");
            }

            // With no filters the WHERE clause is left out and every row qualifies. Filter values
            // travel as parameters, and only the fixed condition text is joined into the SQL.
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
            // The default limit of int.MaxValue in effect returns every match. Offset skips rows
            // of the newest-first order: for example, limit 50 with offset 100 gives the third
            // page of 50.
            parameters.Add("Limit", limit);
            parameters.Add("Offset", offset);

            // ORDER BY sorts on the stored timestamp value itself, not on datetime(timestamp) as
            // the filters do.
            var query = $@"SELECT ID, timestamp, device_name, sample_id, session_id,
                    direction, participant_name, message_content_json, log_level, session_type
             FROM [device_logs] {whereClause}
             ORDER BY timestamp DESC
             LIMIT @Limit OFFSET @Offset";

            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                return dbCon.Query<DeviceLog>(query, parameters).ToList();
            }
            catch (Exception)
            {
                // A failure gives the same empty list as a query with no matches.
                return new List<DeviceLog>();
            }
        }

        /// <summary>
        /// Repeats the filter building of QueryDeviceLogs, without limit and offset. A change to
        /// any filter there must be mirrored here, or page totals will disagree with page contents.
        /// </summary>
        public static int QueryDeviceLogsCount(
            DateTime? fromDate = null,
            DateTime? toDate = null,
            string? deviceName = null,
            string? sampleId = null,
            string? sessionId = null,
            string? direction = null,
            string? participantName = null,
            string? sessionType = null,
            string? logLevel = null,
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
            if (!string.IsNullOrEmpty(sampleId))
            {
                conditions.Add("sample_id LIKE @SampleId");
                parameters.Add("SampleId", $"%{sampleId}%");
            }
            if (!string.IsNullOrEmpty(sessionId))
            {
                conditions.Add("session_id = @SessionId");
                parameters.Add("SessionId", sessionId);
            }
            if (!string.IsNullOrEmpty(direction))
            {
                conditions.Add("direction = @Direction");
                parameters.Add("Direction", direction);
            }
            if (!string.IsNullOrEmpty(participantName))
            {
                conditions.Add("participant_name = @ParticipantName");
                parameters.Add("ParticipantName", participantName);
            }
            if (!string.IsNullOrEmpty(sessionType))
            {
                conditions.Add("session_type = @SessionType");
                parameters.Add("SessionType", sessionType);
            }
            if (!string.IsNullOrEmpty(logLevel))
            {
                conditions.Add("log_level = @LogLevel");
                parameters.Add("LogLevel", logLevel);
            }
            if (!string.IsNullOrEmpty(searchText))
            {
                conditions.Add(@"(device_name LIKE @SearchText
                OR sample_id LIKE @SearchText
                OR session_id LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR participant_name LIKE @SearchText)");
                parameters.Add("SearchText", $"%{searchText}%");
            }

            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            var query = $"SELECT COUNT(*) FROM [device_logs] {whereClause}";

            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                return dbCon.ExecuteScalar<int>(query, parameters);
            }
            catch (Exception)
            {
                // Errors report 0, the same as no matches.
                return 0;
            }
        }

        /// <summary>
        /// A cache hit returns the cached list instance itself, so callers share it with the cache
        /// and with one another, and changing it changes what later callers see.
        /// </summary>
        public static List<DeviceLog> QueryDeviceLogsBySessionId(string sessionId)
        {
            // The lock covers only the lookup. If two callers miss at once, both query the
            // database and the later result replaces the earlier one.
            lock (CacheLock)
                if (SessionCache.TryGetValue(sessionId, out var cached))
                    return cached;

            var query = @"SELECT ID, timestamp, device_name, sample_id, session_id,
                           direction, participant_name, message_content_json, log_level, session_type
                    FROM [device_logs] WHERE session_id = @SessionId
                    ORDER BY timestamp DESC";

            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                var result = dbCon.Query<DeviceLog>(query, new { SessionId = sessionId }).ToList();
                // Empty results are not cached, so a session with no rows is queried again on each
                // call.
                if (result.Count > 0)
                {
                    lock (CacheLock) SessionCache[sessionId] = result;
                }
                return result;
            }
            catch (Exception)
            {
                return new List<DeviceLog>();
            }
        }

        public static bool SessionExists(string sessionId)
        {
            var query = "SELECT COUNT(*) FROM [device_logs] WHERE session_id = @SessionId";

            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                var count = dbCon.ExecuteScalar<int>(query, new { SessionId = sessionId });
                return count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sorted newest first, so this returns the row with the latest timestamp for the session.
        /// It returns null when there is no such row or on any error.
        /// </summary>
        public static DeviceLog? GetFirstSessionLog(string sessionId)
        {
            var query = @"SELECT ID, timestamp, device_name, sample_id, session_id,
                           direction, participant_name, message_content_json, log_level, session_type
                    FROM [device_logs] WHERE session_id = @SessionId
                    ORDER BY timestamp DESC LIMIT 1";

            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                return dbCon.QueryFirstOrDefault<DeviceLog>(query, new { SessionId = sessionId });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A non-zero ID runs an UPDATE, and no error arises if no row has that ID. A zero ID runs
        /// an INSERT, and the same command returns last_insert_rowid, which is written back into
        /// log.ID, so the passed object comes back with its new key. Errors propagate, and the
        /// cache is cleared only after the write succeeds.
        /// </summary>
        public static DeviceLog SaveDeviceLog(DeviceLog log)
        {
            using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
            dbCon.Open();

            if (log.ID != 0)
            {
                var query = @"UPDATE [device_logs] SET timestamp=@Timestamp, device_name=@DeviceName,
                        sample_id=@SampleId, session_id=@SessionId, direction=@Direction,
                        participant_name=@ParticipantName, message_content_json=@MessageContentJson, log_level=@LogLevel,
                        session_type=@SessionType
                        WHERE ID=@ID";
                dbCon.Execute(query, log);
            }
            else
            {
                var query = @"INSERT INTO [device_logs] (timestamp, device_name, sample_id, session_id,
                        direction, participant_name, message_content_json, log_level, session_type)
                        VALUES (@Timestamp, @DeviceName, @SampleId, @SessionId, @Direction,
                        @ParticipantName, @MessageContentJson, @LogLevel, @SessionType)";
                log.ID = dbCon.QuerySingle<int>(query + "; SELECT last_insert_rowid()", log);
            }

            // Removes the cache entry for the log's current SessionId.
            lock (CacheLock) SessionCache.Remove(log.SessionId);
            return log;
        }

        /// <summary>
        /// Always inserts, even for items with a non-zero ID, and leaves each item's ID unchanged.
        /// Dapper runs the INSERT once per element of the list on the one open connection.
        /// </summary>
        public static void SaveDeviceLogsBatch(List<DeviceLog> logs)
        {
            // An empty list returns before any connection is opened.
            if (logs.Count == 0) return;

            using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
            dbCon.Open();

            var query = @"INSERT INTO [device_logs] (timestamp, device_name, sample_id, session_id,
                    direction, participant_name, message_content_json, log_level, session_type)
                    VALUES (@Timestamp, @DeviceName, @SampleId, @SessionId, @Direction,
                    @ParticipantName, @MessageContentJson, @LogLevel, @SessionType)";

            dbCon.Execute(query, logs);

            // Invalidate cache for affected sessions
            lock (CacheLock)
                foreach (var sessionIdFromLog in logs.Select(l => l.SessionId).Distinct())
                {
                    SessionCache.Remove(sessionIdFromLog);
                }
        }

        public static void DeleteDeviceLog(DeviceLog log)
        {
            // The cache entry is dropped before the row is deleted. Only log.ID selects the row;
            // SessionId is used only for the cache.
            lock (CacheLock) SessionCache.Remove(log.SessionId);

            using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
            dbCon.Open();
            var query = "DELETE FROM [device_logs] WHERE ID = @ID";
            dbCon.Execute(query, new { log.ID });
        }

        public static List<string> GetDistinctDeviceNames()
        {
            // Null and empty names are excluded and the result is sorted. On error an empty list
            // is returned.
            var query = @"SELECT DISTINCT device_name FROM [device_logs]
                    WHERE device_name IS NOT NULL AND device_name != ''
                    ORDER BY device_name";

            try
            {
                using IDbConnection dbCon = LogDatabase.GetSqLiteConnection();
                dbCon.Open();
                return dbCon.Query<string>(query).ToList();
            }
            catch (Exception)
            {
                return [];
            }
        }
    }
}
