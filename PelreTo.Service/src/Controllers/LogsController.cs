/*
 * Exposes the log subsystem over HTTP under api/logs, with every action gated by the LogViewer
 * authorization policy. Retention and cleanup requests go through LogMaintenanceRunner, which
 * admits one maintenance job at a time; its recorded last result is read back by the status
 * endpoint. Query endpoints share BuildFilter, which turns optional query parameters into a
 * LogFilter or null, and pass that filter with paging to the logging facade. Toggling verbose mode
 * updates the facade, records the change through the monitor facade and pushes a SignalR message
 * to dashboard clients.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using PelreTo.Core.Models;
using PelreTo.Data.Settings;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using PelreTo.Models.Logging;
using PelreTo.Operations;
using PelreTo.Utilities;
using PelreTo.Services;
using PelreTo.Facades;

namespace PelreTo.Controllers;

/// <summary>
/// The class-level Authorize attribute applies the LogViewer policy to every action below, so no
/// action sets its own policy.
/// </summary>
[ApiController]
[Route("api/logs")]
[Authorize(Policy = "LogViewer")]
public class LogsController : ControllerBase
{
    /// <summary>
    /// Serves the log queries, counts, statistics, verbose flags and the cache and lifecycle
    /// operations; nearly every read endpoint hands its filter to this facade.
    /// </summary>
    private readonly ILoggingFacade _logging;
    /// <summary>
    /// Used only by SetDeviceVerbose, to record each verbose toggle as an info entry for the
    /// device.
    /// </summary>
    private readonly IMonitorFacade _monitor;
    /// <summary>
    /// Used only to push VerboseModeChanged to the dashboard group after a verbose toggle.
    /// </summary>
    private readonly IHubContext<MonitorHub> _hubContext;

    public LogsController(
        ILoggingFacade logging,
        IMonitorFacade monitor,
        IHubContext<MonitorHub> hubContext)
    {
        _logging = logging;
        _monitor = monitor;
        _hubContext = hubContext;
    }

    [HttpGet("retention-settings")]
    public ActionResult<LogRetentionSettings> GetRetentionSettings()
    {
        // A new repository is created on each call, so this controller keeps no cached copy of the
        // settings.
        var settings = new LogRetentionSettingsRepository().LoadSettings();
        return Ok(settings);
    }

    [HttpPut("retention-settings")]
    public ActionResult<LogRetentionSettings> UpdateRetentionSettings(LogRetentionSettings settings)
    {
        // Validation runs before anything is read or written; a non-empty list yields a 400 with
        // the errors array and the stored settings stay unchanged.
        IList<string> errors = settings.Validate();
        if (errors.Count > 0)
            return BadRequest(new { errors });

        var repository = new LogRetentionSettingsRepository();
        // The previous settings are loaded before saving so the comparison below sees the old
        // retention period rather than the new one.
        var current = repository.LoadSettings();
        var saved = repository.SaveSettings(settings);

        // Only a shorter time retention starts an immediate cleanup, e.g. 30 days lowered to 7
        // leaves rows between 7 and 30 days old past the limit. The TryStart result is not
        // checked, so if another job is running no cleanup starts and the saved settings are still
        // returned.
        if (saved.TimeRetentionDays < current.TimeRetentionDays)
        {
            LogMaintenanceRunner.TryStart(
                "policy-after-tighten",
                () => new LogCleaner().ForceCleanup());
        }

        // Returns the value SaveSettings produced, not the request body.
        return Ok(saved);
    }

    [HttpGet("cleanup/preview")]
    public ActionResult<object> PreviewCleanup([FromQuery] int keepHours, [FromQuery] string? types)
    {
        // An absent keepHours binds to the int default 0, so a missing parameter is rejected here
        // the same as an explicit 0 or a negative value.
        if (keepHours < 1)
            return BadRequest(new { errors = new List<string> { "keepHours must be at least 1 hour" } });

        // The list is trimmed and empty entries dropped, e.g. " raw, ,device" gives
        // ["raw","device"]; an absent parameter stays null, while an empty string gives an empty
        // list rather than null.
        var typeList = types?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // The preview runs synchronously on the request and does not go through
        // LogMaintenanceRunner, so it is not blocked by a running maintenance job.
        var preview = LogDatabaseCleaner.PreviewManualCleanup(keepHours, typeList);

        return Ok(new
        {
            rawLogs = preview.Raw,
            deviceLogs = preview.Device,
            systemLogs = preview.System,
            total = preview.Total,
            unparseableTimestamps = preview.UnparseableTimestamps
        });
    }

    [HttpPost("cleanup")]
    public ActionResult<LogCleanupResult> RunManualCleanup([FromBody] ManualCleanupRequest request)
    {
        // The pattern rejects both a missing KeepHours and any value below 1, which makes the
        // null-forgiving Value access inside the lambda below sound.
        if (request.KeepHours is null or < 1)
            return BadRequest(new { errors = new List<string> { "keepHours must be at least 1 hour" } });

        // The cleanup runs under the runner rather than on the request; the lambda captures
        // request, so its KeepHours and Types are read when the job executes.
        var started = LogMaintenanceRunner.TryStart(
            "manual-cleanup",
            () => LogDatabaseCleaner.RunManualCleanup(request.KeepHours!.Value, request.Types));
        // False means another maintenance job is active; nothing is queued, and the caller must
        // retry later.
        if (!started)
            return Conflict(new { message = "A log maintenance operation is already running. Wait for it to finish." });

        // accepted only means the job started; its counts and any error appear later in lastResult
        // from maintenance-status.
        return Ok(new { accepted = true });
    }

    [HttpGet("maintenance-status")]
    public ActionResult<object> GetMaintenanceStatus()
    {
        // The status combines the cleaner's schedule, the log database file size, the writers'
        // pending and dropped counters and the runner's last outcome.
        var info = LogCleaner.GetMaintenanceInfo();
        // Checking Exists before Length reports 0 for a missing database file, since
        // FileInfo.Length throws when the file does not exist.
        var fileInfo = new FileInfo(PelreTo.DatabaseLayer.Helpers.LogDatabase.GetLogDatabaseFileName());
        // LastResult can be null while LastKind is set, e.g. when the job failed, so every counter
        // below falls back to 0.
        var last = LogMaintenanceRunner.LastResult;

        // lastResult is null until a job has finished; success is derived solely from LastError
        // being null. Timestamps use a fixed format with no zone offset, and lastRun is null when
        // the cleaner has never run.
        return Ok(new
        {
            running = LogMaintenanceRunner.IsRunning,
            lastRun = info.LastRunAt?.ToString("yyyy-MM-dd HH:mm:ss"),
            nextRun = info.NextRunAt.ToString("yyyy-MM-dd HH:mm:ss"),
            databaseSize = fileInfo.Exists ? fileInfo.Length : 0,
            pendingRaw = RawLogWriter.PendingCount,
            pendingAux = AuxLogWriter.PendingCount,
            droppedDevice = AuxLogWriter.DroppedDeviceCount,
            droppedSystem = AuxLogWriter.DroppedSystemCount,
            lastResult = LogMaintenanceRunner.LastKind == null ? null : new
            {
                kind = LogMaintenanceRunner.LastKind,
                success = LogMaintenanceRunner.LastError == null,
                error = LogMaintenanceRunner.LastError,
                finishedAt = LogMaintenanceRunner.LastFinishedAt?.ToString("yyyy-MM-dd HH:mm:ss"),
                rawDeleted = last?.RawDeleted ?? 0,
                deviceDeleted = last?.DeviceDeleted ?? 0,
                systemDeleted = last?.SystemDeleted ?? 0,
                rawMatched = last?.RawMatched ?? 0,
                deviceMatched = last?.DeviceMatched ?? 0,
                systemMatched = last?.SystemMatched ?? 0,
                unparseableTimestamps = last?.UnparseableTimestamps ?? 0,
                durationMs = last?.DurationMs ?? 0,
                compactionBeforeBytes = last?.CompactionBeforeBytes ?? 0,
                compactionAfterBytes = last?.CompactionAfterBytes ?? 0,
                compactionDurationMs = last?.CompactionDurationMs ?? 0,
                compactionError = last?.CompactionError
            }
        });
    }

    [HttpPost("clean-now")]
    public ActionResult<object> CleanNow()
    {
        // Starts the same policy cleanup as a tightened retention, but here a busy runner is
        // reported back as a 409.
        var started = LogMaintenanceRunner.TryStart(
            "policy-apply",
            () => new LogCleaner().ForceCleanup());
        if (!started)
            return Conflict(new { message = "A log maintenance operation is already running. Wait for it to finish." });

        return Ok(new { accepted = true });
    }

    /// <summary>
    /// Returns null when no criterion is set, with empty strings treated as unset; each endpoint
    /// passes null for the criteria it does not accept, so those can never narrow its query.
    /// </summary>
    private LogFilter? BuildFilter(
        DateTime? fromDate, DateTime? toDate, string? searchText,
        string? logLevel, string? sessionId, string? deviceName,
        string? sampleId, string? direction, string? participantName,
        string? sessionType, string? entityName, string? component)
    {
        bool hasAny = fromDate.HasValue || toDate.HasValue ||
                      !string.IsNullOrEmpty(searchText) || !string.IsNullOrEmpty(logLevel) ||
                      !string.IsNullOrEmpty(sessionId) || !string.IsNullOrEmpty(deviceName) ||
                      !string.IsNullOrEmpty(sampleId) || !string.IsNullOrEmpty(direction) ||
                      !string.IsNullOrEmpty(participantName) || !string.IsNullOrEmpty(sessionType) ||
                      !string.IsNullOrEmpty(entityName) || !string.IsNullOrEmpty(component);

        if (!hasAny)
            return null;

        DateTime? adjustedToDate = toDate;
        // Any toDate whose time is exactly midnight, including one sent with an explicit 00:00:00,
        // is treated as a whole day; fromDate gets no adjustment and so keeps its start-of-day
        // meaning.
        if (toDate.HasValue && toDate.Value.TimeOfDay == TimeSpan.Zero)
        {
            // Date-only value: expand to end of day (23:59:59)
            var dt = toDate.Value;
            // E.g. a toDate at 00:00:00 becomes 23:59:59 on that same day; the bound is whole
            // seconds, so times later within that last second lie past it.
            adjustedToDate = dt.Date.AddDays(1).AddSeconds(-1);
        }

        return new LogFilter
        {
            FromDate = fromDate,
            ToDate = adjustedToDate,
            SearchText = searchText,
            LogLevel = logLevel,
            SessionId = sessionId,
            DeviceName = deviceName,
            SampleId = sampleId,
            Direction = direction,
            ParticipantName = participantName,
            SessionType = sessionType,
            EntityName = entityName,
            Component = component
        };
    }

    // Device Logs

    [HttpGet("devices")]
    public ActionResult<List<string>> GetDistinctDeviceNames()
    {
        // Device names come from DatabaseLogService, while entities and components below come from
        // static methods on RawLog and SystemLog.
        return Ok(DatabaseLogService.GetLogDeviceNames());
    }

    [HttpGet("entities")]
    public ActionResult<List<string>> GetDistinctEntityNames()
    {
        return Ok(RawLog.GetDistinctEntityNames());
    }

    [HttpGet("components")]
    public ActionResult<List<string>> GetDistinctComponents()
    {
        return Ok(SystemLog.GetDistinctComponents());
    }

    [HttpGet("device")]
    public ActionResult<List<DeviceLog>> GetDeviceLogs(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? participantName, [FromQuery] string? sessionType,
        [FromQuery] int pageSize = 100, [FromQuery] int pageNumber = 1)
    {
        // Device logs accept participant and session type but not entity or component. pageSize
        // and pageNumber are passed on without range checks, with defaults 100 and 1.
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, participantName, sessionType, null, null);
        return _logging.GetDeviceLogs(filter, pageSize, pageNumber);
    }

    [HttpGet("device/count")]
    public ActionResult<int> GetDeviceLogsCount(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? participantName, [FromQuery] string? sessionType)
    {
        // Built from the same parameters as the list endpoint, so the count matches the rows paged
        // through there.
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, participantName, sessionType, null, null);
        return _logging.GetDeviceLogsCount(filter);
    }

    [HttpGet("raw")]
    public ActionResult<List<RawLog>> GetRawLogs(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? entityName,
        [FromQuery] int pageSize = 100, [FromQuery] int pageNumber = 1)
    {
        // Raw logs accept entityName instead of participant and session type.
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, null, null, entityName, null);
        return _logging.GetRawLogs(filter, pageSize, pageNumber);
    }

    [HttpGet("raw/count")]
    public ActionResult<int> GetRawLogsCount(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? entityName)
    {
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, null, null, entityName, null);
        return _logging.GetRawLogsCount(filter);
    }

    // System Logs

    [HttpGet("system")]
    public ActionResult<List<SystemLog>> GetSystemLogs(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? component,
        [FromQuery] int pageSize = 100, [FromQuery] int pageNumber = 1)
    {
        // System logs are filtered only by dates, text, level, session and component; the
        // device-specific criteria are always null here.
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, null, null, null, null, null, null, component);
        return _logging.GetSystemLogs(filter, pageSize, pageNumber);
    }

    [HttpGet("system/count")]
    public ActionResult<int> GetSystemLogsCount(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? component)
    {
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, null, null, null, null, null, null, component);
        return _logging.GetSystemLogsCount(filter);
    }

    // Statistics

    [HttpGet("statistics")]
    public ActionResult<LogStatistics> GetLogStatistics(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? participantName, [FromQuery] string? sessionType,
        [FromQuery] string? entityName, [FromQuery] string? component)
    {
        // The only endpoint that forwards all twelve criteria, so statistics can be narrowed by
        // any field the other endpoints use.
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, participantName, sessionType, entityName, component);
        return Ok(_logging.GetLogStatistics(filter));
    }

    // Session Summaries

    [HttpGet("device-sessions")]
    public ActionResult<List<SessionSummary>> GetDeviceLogSessionSummaries(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? participantName, [FromQuery] string? sessionType,
        [FromQuery] int pageSize = 50, [FromQuery] int pageNumber = 1)
    {
        // Session summaries page 50 at a time by default, half the log list default.
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, participantName, sessionType, null, null);
        return _logging.GetDeviceLogSessionSummaries(filter, pageSize, pageNumber);
    }

    [HttpGet("device-sessions/count")]
    public ActionResult<int> GetDeviceLogSessionSummariesCount(
        [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate,
        [FromQuery] string? searchText, [FromQuery] string? logLevel, [FromQuery] string? sessionId,
        [FromQuery] string? deviceName, [FromQuery] string? sampleId, [FromQuery] string? direction,
        [FromQuery] string? participantName, [FromQuery] string? sessionType)
    {
        var filter = BuildFilter(fromDate, toDate, searchText, logLevel, sessionId, deviceName, sampleId, direction, participantName, sessionType, null, null);
        return _logging.GetDeviceLogSessionSummariesCount(filter);
    }

    [HttpPut("verbose/{deviceName}")]
    public async Task<IActionResult> SetDeviceVerbose(string deviceName, [FromQuery] bool enabled)
    {
        // The flag is changed before the notifications, so a dashboard reacting to the push and
        // calling IsVerboseEnabled sees the new value.
        _logging.SetDeviceVerbose(deviceName, enabled);

        // Records the toggle as an info entry under the device name, passing an empty string and
        // null for the remaining arguments.
        _monitor.LogInfo(deviceName,
            enabled ? "Verbose mode enabled" : "Verbose mode disabled",
            "", null);

        // Awaited, so the response is sent only after the message goes out; only connections in
        // the "dashboard" group receive it, with deviceName and enabled as payload.
        await _hubContext.Clients.Group("dashboard")
            .SendAsync("VerboseModeChanged", new { deviceName, enabled });

        return Ok(new { message = $"Verbose logging {(enabled ? "enabled" : "disabled")} for {deviceName}." });
    }

    [HttpGet("verbose/{deviceName}")]
    public ActionResult<bool> IsVerboseEnabled(string deviceName)
    {
        // Reads the flag from the facade; this controller keeps no verbose state of its own.
        return _logging.IsVerboseEnabled(deviceName);
    }

    [HttpDelete("verbose/cache")]
    public IActionResult ClearVerboseCache()
    {
        // This and the following actions are pass-throughs to the facade that return a fixed
        // message once the call completes without throwing.
        _logging.ClearVerboseCache();
        return Ok(new { message = "Verbose cache cleared." });
    }

    [HttpPost("cache/reset")]
    public IActionResult ResetLogCache()
    {
        _logging.ResetLogCache();
        return Ok(new { message = "Log cache reset." });
    }

    [HttpPost("prepare")]
    public IActionResult PrepareLogging()
    {
        _logging.PrepareLogging();
        return Ok(new { message = "Logging prepared." });
    }

    [HttpPost("initialize")]
    public IActionResult EnsureLogDatabaseInitialized()
    {
        _logging.EnsureLogDatabaseInitialized();
        return Ok(new { message = "Log database initialized." });
    }

    [HttpPost("reload-level")]
    public IActionResult ReloadMinimumLogLevel()
    {
        _logging.ReloadMinimumLogLevel();
        return Ok(new { message = "Minimum log level reloaded." });
    }
}

/// <summary>
/// Body of the manual cleanup request; KeepHours is nullable so a missing field is rejected rather
/// than silently bound to 0, and Types is passed to the cleaner as given, null included.
/// </summary>
public record ManualCleanupRequest
{
    public int? KeepHours { get; init; }
    public List<string>? Types { get; init; }
}
