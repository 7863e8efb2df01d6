/*
 * Static logging service for device, raw and system log entries, plus read-side queries over the
 * log database. The write methods validate and normalize their arguments, build a log model and
 * hand it to a background writer queue. They never throw: every failure is reported through the
 * OnLogServiceError event. Prepare must succeed once to run the log migrations and load the
 * minimum system log level, and that level is shared by all callers. Device entries also share a
 * map of session types so that every entry in a session keeps its first type. The read methods
 * turn a LogFilter into paged queries and counts, and session summaries are built directly in SQL
 * against the log database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Services;
using PelreTo.Enums.Logging;
using PelreTo.Models.Logging;

namespace PelreTo.Services
{
    public class DatabaseLogService
    {
        /// <summary>
        /// Set only after both migrations and level loading succeed, so a failed Prepare leaves it
        /// false and the next call tries again.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Per-thread re-entrancy guard for LogSystemMessage, so an error handler that logs a
        /// system message which also fails cannot recurse on the same thread.
        /// </summary>
        [ThreadStatic] private static bool _isLoggingError = false;

        /// <summary>
        /// Only LogSystemMessage filters on this level; device and raw messages are always queued.
        /// </summary>
        private static LogLevel _minimumSystemLogLevel = LogLevel.INFO;
        /// <summary>
        /// Maps a trimmed session id to the session type of that session's first entry, so later
        /// entries can reuse it.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _sessionTypes = new();
        /// <summary>
        /// Raised with a null sender and a text message; this is the only way failures in the write
        /// methods reach callers.
        /// </summary>
        public static event EventHandler<LogServiceEventArgs> OnLogServiceError;

        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// Returns at once after a successful run; on failure the exception is turned into an event
        /// and not rethrown.
        /// </summary>
        public static void Prepare()
        {
            if (_isInitialized)
                return;

            try
            {
                InitializeLogDatabase();
                LoadMinimumLogLevel();
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                OnLogServiceError?.Invoke(null, new LogServiceEventArgs(ex.Message));
            }
        }

        /// <summary>
        /// A missing or unparsable setting gives INFO, while an exception while reading it gives
        /// WARN. Enum.TryParse is case-sensitive here, so a value like "warn" in lower case fails
        /// to parse and falls back to INFO.
        /// </summary>
        private static void LoadMinimumLogLevel()
        {
            try
            {
                var setting = Setting.GetSettingsByName("SystemLogMinLevel");
                if (setting?.Value != null && Enum.TryParse<LogLevel>(setting.Value, out var level))
                {
                    _minimumSystemLogLevel = level;
                }
                else
                {
                    _minimumSystemLogLevel = LogLevel.INFO;
                }
            }
            catch
            {
                _minimumSystemLogLevel = LogLevel.WARN;
            }
        }

        /// <summary>
        /// Call this after the setting changes, because the level is otherwise read only once
        /// during Prepare.
        /// </summary>
        public static void ReloadMinimumLogLevel()
        {
            LoadMinimumLogLevel();
        }

        /// <summary>
        /// Runs the migrations again whatever _isInitialized says, and unlike Prepare it lets a
        /// failure propagate to the caller.
        /// </summary>
        public static void EnsureLogDatabaseInitialized()
        {
            InitializeLogDatabase();
        }

        /// <summary>
        /// An unsuccessful migration result is wrapped twice, so its message reads "Failed to
        /// initialize log database: Log migration failed: ...".
        /// </summary>
        private static void InitializeLogDatabase()
        {
            try
            {
                var result = LogMigrationRunner.RunMigrations(null);
                if (!result.Success)
                    throw new Exception($"Log migration failed: {result.Message}", result.Exception);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to initialize log database: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Every argument except sampleId is required, and a null sampleId is stored as an empty
        /// string. Invalid input never throws to the caller; it is reported through
        /// OnLogServiceError and nothing is queued.
        /// </summary>
        public static void LogDeviceMessage(string deviceName, string sampleId, string sessionId, string direction, string participantName, string messageContentJson, LogLevel logLevel = LogLevel.INFO, string sessionType = "RESULT")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(deviceName))
                    throw new ArgumentException("deviceName is required and cannot be empty", nameof(deviceName));

                if (string.IsNullOrWhiteSpace(sessionId))
                    throw new ArgumentException("sessionId is required and cannot be empty", nameof(sessionId));

                if (string.IsNullOrWhiteSpace(direction))
                    throw new ArgumentException("direction is required and cannot be empty", nameof(direction));
                if (string.IsNullOrWhiteSpace(participantName))
                    throw new ArgumentException("participantName is required and cannot be empty", nameof(participantName));

                if (string.IsNullOrWhiteSpace(messageContentJson))
                    throw new ArgumentException("messageContentJson is required and cannot be empty", nameof(messageContentJson));

                var validDirections = new List<string> { "in", "out" };
                // The direction is checked case-insensitively but before trimming, so "IN" passes
                // while " in" with a space is rejected.
                if (!validDirections.Contains(direction.ToLower()))
                    throw new ArgumentException($"Invalid direction '{direction}'. Must be either 'in' or 'out'", nameof(direction));

                // Validate and normalize session type
                var (validatedSessionType, wasCorrected) = SessionTypeExtensions.ParseSessionType(sessionType);
                // correctedSessionType starts as the parser's normalized string form, and session
                // continuity below may replace it.
                string correctedSessionType = SessionTypeExtensions.ToSessionTypeString(validatedSessionType);

                // Session continuity: reuse type from first log in this session to prevent mid/late corrections
                if (!string.IsNullOrEmpty(sessionId))
                {
                    // Entries are written in the background, so the first entry of a session may
                    // not be stored yet: the type it set is remembered here (bounded map).
                    if (_sessionTypes.Count > 10000) _sessionTypes.Clear();
                    // The first call for a session takes the type of the stored first entry, or
                    // this call's type if none is stored yet, and later calls reuse the cached
                    // value. For example, if a session starts as ORDER and a later call passes
                    // RESULT, the entry is stored as ORDER with no warning. Once the map passes
                    // 10000 entries it is emptied as a whole, and the database lookup decides
                    // again.
                    var firstSessionType = _sessionTypes.GetOrAdd(sessionId.Trim(),
                        _ => DeviceLog.GetFirstSessionLog(sessionId)?.SessionType ?? correctedSessionType);
                    if (firstSessionType != correctedSessionType)
                    {
                        correctedSessionType = firstSessionType;
                        wasCorrected = false; // silently reuse — not a correction, it's session continuity
                    }
                }

                // The warning is raised only when the parser had to correct the value and session
                // continuity did not replace it.
                if (wasCorrected)
                {
                    OnLogServiceError?.Invoke(null, new LogServiceEventArgs(
                        $"Invalid session type '{sessionType}' auto-corrected to '{correctedSessionType}' (Device: {deviceName}, Session: {sessionId})"));
                }

                // Text fields are trimmed and the direction is lower-cased. MessageContentJson is
                // stored exactly as given, and the timestamp is local time.
                var deviceLog = new DeviceLog
                {
                    Timestamp = DateTime.Now,
                    DeviceName = deviceName.Trim(),
                    SampleId = sampleId ?? "",
                    SessionId = sessionId.Trim(),
                    Direction = direction.Trim().ToLower(),
                    ParticipantName = participantName.Trim(),
                    MessageContentJson = messageContentJson,
                    LogLevel = logLevel.ToLogLevelString(),
                    SessionType = correctedSessionType
                };

                // Queued for background writing. The catch below reports failures from validation,
                // the session lookup or the enqueue itself.
                AuxLogWriter.EnqueueDevice(deviceLog);
            }
            catch (Exception ex)
            {
                OnLogServiceError?.Invoke(null, new LogServiceEventArgs($"Failed to save device log: {ex.Message}"));
            }
        }

        /// <summary>
        /// Follows the same validate, build and enqueue pattern as LogDeviceMessage, but with no
        /// session-type handling and no log level. All five arguments are required, and entries go
        /// to RawLogWriter rather than AuxLogWriter.
        /// </summary>
        public static void LogRawMessage(string deviceName, string connectionId, string direction, string entityName, string messageContentJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(deviceName))
                    throw new ArgumentException("deviceName is required", nameof(deviceName));

                if (string.IsNullOrWhiteSpace(connectionId))
                    throw new ArgumentException("connectionId is required", nameof(connectionId));

                if (string.IsNullOrWhiteSpace(direction))
                    throw new ArgumentException("direction is required", nameof(direction));

                if (string.IsNullOrWhiteSpace(entityName))
                    throw new ArgumentException("entityName is required", nameof(entityName));

                if (string.IsNullOrWhiteSpace(messageContentJson))
                    throw new ArgumentException("messageContentJson is required", nameof(messageContentJson));

                var validDirections = new List<string> { "in", "out" };
                if (!validDirections.Contains(direction.ToLower()))
                    throw new ArgumentException($"Invalid direction '{direction}'. Must be either 'in' or 'out'", nameof(direction));

                var rawLog = new RawLog
                {
                    Timestamp = DateTime.Now,
                    DeviceName = deviceName.Trim(),
                    ConnectionId = connectionId.Trim(),
                    Direction = direction.Trim().ToLower(),
                    EntityName = entityName.Trim(),
                    MessageContentJson = messageContentJson
                };

                RawLogWriter.Enqueue(rawLog);
            }
            catch (Exception ex)
            {
                OnLogServiceError?.Invoke(null, new LogServiceEventArgs($"Failed to save raw log: {ex.Message}"));
            }
        }

        /// <summary>
        /// Filtering happens before anything else: entries whose enum value is below the current
        /// minimum are dropped silently, so with WARN as the minimum, INFO calls queue nothing. The
        /// arguments are not validated or trimmed here.
        /// </summary>
        public static void LogSystemMessage(LogComponent component, string message, string sessionId = "", LogLevel logLevel = LogLevel.INFO, string exceptionDetails = "")
        {
            try
            {
                if (logLevel < _minimumSystemLogLevel)
                    return;

                var systemLog = new SystemLog
                {
                    Timestamp = DateTime.Now,
                    SessionId = sessionId,
                    Component = component.ToComponentString(),
                    LogLevel = logLevel.ToLogLevelString(),
                    MessageContentJson = message,
                    ExceptionDetails = exceptionDetails
                };

                AuxLogWriter.EnqueueSystem(systemLog);
            }
            catch (Exception ex)
            {
                // If an error event handler on this thread is already running, a nested failure is
                // dropped rather than raised again. The finally block resets the flag even when a
                // handler throws.
                if (_isLoggingError)
                    return;

                _isLoggingError = true;
                try
                {
                    OnLogServiceError?.Invoke(null, new LogServiceEventArgs($"Failed to save system log: {ex.Message}"));
                }
                finally
                {
                    _isLoggingError = false;
                }
            }
        }

        /// <summary>
        /// Merges device names from the configured analyzers and from both log tables into one
        /// ordered list. Any source that throws is skipped, so the result may be partial. The set
        /// ignores case and keeps the first spelling it sees, so an analyzer's "Cobas" wins over
        /// "cobas" found in the logs.
        /// </summary>
        public static List<string> GetLogDeviceNames()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var analyzer in Analyzer.GetAllAnalyzers())
                {
                    if (!string.IsNullOrWhiteSpace(analyzer.Name)) set.Add(analyzer.Name.Trim());
                }
            }
            catch { }
            try
            {
                foreach (var n in DeviceLog.GetDistinctDeviceNames())
                {
                    if (!string.IsNullOrWhiteSpace(n)) set.Add(n.Trim());
                }
            }
            catch { }
            try
            {
                foreach (var n in RawLog.GetDistinctDeviceNames())
                {
                    if (!string.IsNullOrWhiteSpace(n)) set.Add(n.Trim());
                }
            }
            catch { }
            // Sorted case-insensitively to match the set's comparer.
            return set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Page numbers start at 1: page 3 with a pageSize of 100 gives an offset of 200. A null
        /// filter is replaced by LogFilter.CreateDefault().
        /// </summary>
        public static List<DeviceLog> GetDeviceLogs(LogFilter filter = null, int pageSize = 100, int pageNumber = 1)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            var offset = (pageNumber - 1) * pageSize;

            return DeviceLog.QueryDeviceLogs(
                filter.FromDate, filter.ToDate, filter.DeviceName, filter.SampleId, filter.SessionId,
                filter.Direction, filter.ParticipantName, filter.SessionType, filter.LogLevel,
                filter.SearchText, pageSize, offset);
        }

        /// <summary>
        /// Takes the same filter fields as GetDeviceLogs, so it can supply the total for that
        /// method's paging.
        /// </summary>
        public static int GetDeviceLogsCount(LogFilter filter = null)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            return DeviceLog.QueryDeviceLogsCount(
                filter.FromDate, filter.ToDate, filter.DeviceName, filter.SampleId, filter.SessionId,
                filter.Direction, filter.ParticipantName, filter.SessionType, filter.LogLevel,
                filter.SearchText);
        }

        /// <summary>
        /// Raw logs are filtered by EntityName and ignore SampleId, ParticipantName, SessionType
        /// and LogLevel from the filter.
        /// </summary>
        public static List<RawLog> GetRawLogs(LogFilter filter = null, int pageSize = 100, int pageNumber = 1)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            var offset = (pageNumber - 1) * pageSize;

            return RawLog.QueryRawLogs(
                filter.FromDate, filter.ToDate, filter.DeviceName, filter.SessionId,
                filter.Direction, filter.EntityName, filter.SearchText, pageSize, offset);
        }

        public static int GetRawLogsCount(LogFilter filter = null)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            return RawLog.QueryRawLogsCount(
                filter.FromDate, filter.ToDate, filter.DeviceName, filter.SessionId,
                filter.Direction, filter.EntityName, filter.SearchText);
        }

        /// <summary>
        /// System logs are filtered by Component and ignore the device-related filter fields.
        /// </summary>
        public static List<SystemLog> GetSystemLogs(LogFilter filter = null, int pageSize = 100, int pageNumber = 1)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            var offset = (pageNumber - 1) * pageSize;

            return SystemLog.QuerySystemLogs(
                filter.FromDate, filter.ToDate, filter.SessionId, filter.Component,
                filter.LogLevel, filter.SearchText, pageSize, offset);
        }

        public static int GetSystemLogsCount(LogFilter filter = null)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            return SystemLog.QuerySystemLogsCount(
                filter.FromDate, filter.ToDate, filter.SessionId, filter.Component,
                filter.LogLevel, filter.SearchText);
        }

        /// <summary>
        /// Runs three separate count queries with one filter, and each table applies only the
        /// fields it supports. The counts are not read in one transaction, so entries written
        /// between the queries can make the total uneven.
        /// </summary>
        public static LogStatistics GetLogStatistics(LogFilter filter = null)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            var deviceLogCount = GetDeviceLogsCount(filter);
            var rawLogCount = GetRawLogsCount(filter);
            var systemLogCount = GetSystemLogsCount(filter);

            return new LogStatistics
            {
                DeviceLogCount = deviceLogCount,
                RawLogCount = rawLogCount,
                SystemLogCount = systemLogCount,
                TotalCount = deviceLogCount + rawLogCount + systemLogCount
            };
        }

        /// <summary>
        /// Builds SQL here instead of going through DeviceLog. Filter values are bound as
        /// parameters, and only the fixed condition fragments are joined into the text.
        /// </summary>
        public static List<SessionSummary> GetDeviceLogSessionSummaries(LogFilter filter = null, int pageSize = 50, int pageNumber = 1)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            var offset = (pageNumber - 1) * pageSize;

            // Build WHERE clause and parameters
            var whereConditions = new List<string>();
            var parameters = new DynamicParameters();

            if (filter.FromDate.HasValue)
            {
                whereConditions.Add("datetime(timestamp) >= datetime(@FromDate)");
                // Both the bound value and the stored column pass through SQLite datetime(), and
                // the value is formatted with the invariant culture, so the comparison does not
                // depend on the machine's locale.
                parameters.Add("FromDate", filter.FromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (filter.ToDate.HasValue)
            {
                whereConditions.Add("datetime(timestamp) <= datetime(@ToDate)");
                parameters.Add("ToDate", filter.ToDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(filter.DeviceName))
            {
                whereConditions.Add("device_name = @DeviceName");
                parameters.Add("DeviceName", filter.DeviceName);
            }
            if (!string.IsNullOrEmpty(filter.SampleId))
            {
                whereConditions.Add("sample_id LIKE @SampleId");
                // SampleId and SearchText are wrapped in % for substring LIKE matches, while the
                // other filters must match exactly.
                parameters.Add("SampleId", $"%{filter.SampleId}%");
            }
            if (!string.IsNullOrEmpty(filter.SessionId))
            {
                whereConditions.Add("session_id = @SessionId");
                parameters.Add("SessionId", filter.SessionId);
            }
            if (!string.IsNullOrEmpty(filter.SessionType))
            {
                whereConditions.Add("session_type = @SessionType");
                parameters.Add("SessionType", filter.SessionType);
            }
            if (!string.IsNullOrEmpty(filter.Direction))
            {
                whereConditions.Add("direction = @Direction");
                parameters.Add("Direction", filter.Direction);
            }
            if (!string.IsNullOrEmpty(filter.ParticipantName))
            {
                whereConditions.Add("participant_name = @ParticipantName");
                parameters.Add("ParticipantName", filter.ParticipantName);
            }
            if (!string.IsNullOrEmpty(filter.LogLevel))
            {
                whereConditions.Add("log_level = @LogLevel");
                parameters.Add("LogLevel", filter.LogLevel);
            }
            if (!string.IsNullOrEmpty(filter.SearchText))
            {
                whereConditions.Add(@"(device_name LIKE @SearchText
                OR sample_id LIKE @SearchText
                OR session_id LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR participant_name LIKE @SearchText)");
                parameters.Add("SearchText", $"%{filter.SearchText}%");
            }

            var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

            parameters.Add("PageSize", pageSize);
            parameters.Add("Offset", offset);

            // Rows are grouped on four columns, so a session that logged two sample ids appears as
            // two summaries. PrimaryType takes MIN over the CASE, which picks the alphabetically
            // smallest value: a session with both an ORDER and a RESULT start marker gets 'ORDER'.
            // Newest sessions come first.
            string query = @"
            SELECT
                session_id AS SessionId,
                MIN(timestamp) AS FirstTimestamp,
                device_name AS DeviceName,
                sample_id AS SampleId,
                session_type AS SessionType,
                COUNT(*) AS LogCount,
                MIN(CASE WHEN message_content_json LIKE '%ORDER process started%' THEN 'ORDER'
                         WHEN message_content_json LIKE '%RESULT process started%' THEN 'RESULT'
                         ELSE session_type END) AS PrimaryType
            FROM [device_logs]
            " + whereClause + @"
            GROUP BY session_id, device_name, sample_id, session_type
            ORDER BY MIN(timestamp) DESC
            LIMIT @PageSize OFFSET @Offset";

            try
            {
                using (IDbConnection dbConnection = LogDatabase.GetSqLiteConnection())
                {
                    dbConnection.Open();
                    return dbConnection.Query<SessionSummary>(query, parameters).ToList();
                }
            }
            catch (Exception)
            {
                // Any query failure gives an empty list, which callers cannot tell apart from
                // having no matches.
                return new List<SessionSummary>();
            }
        }

        /// <summary>
        /// The WHERE clause is built exactly as in GetDeviceLogSessionSummaries, and the two must
        /// change together, or the page count will not match the pages.
        /// </summary>
        public static int GetDeviceLogSessionSummariesCount(LogFilter filter = null)
        {
            if (filter == null)
                filter = LogFilter.CreateDefault();

            var whereConditions = new List<string>();
            var parameters = new DynamicParameters();

            if (filter.FromDate.HasValue)
            {
                whereConditions.Add("datetime(timestamp) >= datetime(@FromDate)");
                parameters.Add("FromDate", filter.FromDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (filter.ToDate.HasValue)
            {
                whereConditions.Add("datetime(timestamp) <= datetime(@ToDate)");
                parameters.Add("ToDate", filter.ToDate.Value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(filter.DeviceName))
            {
                whereConditions.Add("device_name = @DeviceName");
                parameters.Add("DeviceName", filter.DeviceName);
            }
            if (!string.IsNullOrEmpty(filter.SampleId))
            {
                whereConditions.Add("sample_id LIKE @SampleId");
                parameters.Add("SampleId", $"%{filter.SampleId}%");
            }
            if (!string.IsNullOrEmpty(filter.SessionId))
            {
                whereConditions.Add("session_id = @SessionId");
                parameters.Add("SessionId", filter.SessionId);
            }
            if (!string.IsNullOrEmpty(filter.SessionType))
            {
                whereConditions.Add("session_type = @SessionType");
                parameters.Add("SessionType", filter.SessionType);
            }
            if (!string.IsNullOrEmpty(filter.Direction))
            {
                whereConditions.Add("direction = @Direction");
                parameters.Add("Direction", filter.Direction);
            }
            if (!string.IsNullOrEmpty(filter.ParticipantName))
            {
                whereConditions.Add("participant_name = @ParticipantName");
                parameters.Add("ParticipantName", filter.ParticipantName);
            }
            if (!string.IsNullOrEmpty(filter.LogLevel))
            {
                whereConditions.Add("log_level = @LogLevel");
                parameters.Add("LogLevel", filter.LogLevel);
            }
            if (!string.IsNullOrEmpty(filter.SearchText))
            {
                whereConditions.Add(@"(device_name LIKE @SearchText
                OR sample_id LIKE @SearchText
                OR session_id LIKE @SearchText
                OR message_content_json LIKE @SearchText
                OR participant_name LIKE @SearchText)");
                parameters.Add("SearchText", $"%{filter.SearchText}%");
            }

            var whereClause = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";

            // Counts distinct session ids, while the summaries group on four columns, so this can
            // be lower than the number of summary rows when a session spans several devices,
            // sample ids or types.
            var countSql = $"SELECT COUNT(DISTINCT session_id) FROM [device_logs] {whereClause}";

            try
            {
                using (IDbConnection dbConnection = LogDatabase.GetSqLiteConnection())
                {
                    dbConnection.Open();
                    return dbConnection.ExecuteScalar<int>(countSql, parameters);
                }
            }
            catch (Exception)
            {
                // Failures give 0, which is the same as an empty result.
                return 0;
            }
        }
    }

    /// <summary>
    /// Carries only the message text passed to OnLogServiceError handlers.
    /// </summary>
    public class LogServiceEventArgs : EventArgs
    {
        public string Message { get; }

        public LogServiceEventArgs(string message)
        {
            Message = message;
        }
    }
}
