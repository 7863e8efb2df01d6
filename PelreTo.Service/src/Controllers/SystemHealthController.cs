/*
 * Reports service health under api/system through three actions: a combined health check that
 * needs no login, log-storage metrics with threshold alerts, and a delayed shutdown of the host.
 * GetComprehensiveHealth runs five checks (database, license, devices, background service and web
 * API). Each check catches its own exceptions and returns a Status/Details pair, and the pairs are
 * folded into one overall status. GetLogMetrics measures the log database size, the free space on
 * its drive and the log rows written in the last minute. It rates each against thresholds from
 * AlertThresholdCache and builds alert objects with formatted values and messages. The measuring
 * helpers return -1 when a value cannot be read.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.Facades;
using PelreTo.Helpers.Core;
using PelreTo.Logging.Health;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/system")]
[Authorize]
public class SystemHealthController : ControllerBase
{
    /// <summary>
    /// Static, so it is set once for the process and not per request. Uptime in the health response
    /// is the time since this value.
    /// </summary>
    private static readonly DateTime _startedAt = DateTime.UtcNow;

    private readonly IServer _server;
    private readonly IDataAccessFacade _dataAccess;
    private readonly IDeviceRuntimeFacade _deviceRuntime;

    public SystemHealthController(
        IServer server,
        IDataAccessFacade dataAccess,
        IDeviceRuntimeFacade deviceRuntime)
    {
        _server = server;
        _dataAccess = dataAccess;
        _deviceRuntime = deviceRuntime;
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize, so this check answers without
    /// credentials.
    /// </summary>
    [HttpGet("health")]
    [AllowAnonymous]
    public ActionResult GetComprehensiveHealth()
    {
        var dbStatus = CheckDatabaseHealth();
        var licenseStatus = CheckLicenseHealth();
        var deviceStatus = CheckDeviceHealth();
        var bgServiceStatus = CheckBackgroundServiceHealth();
        var webApiStatus = CheckWebApiHealth();

        string[] statuses = { dbStatus.Status, licenseStatus.Status, deviceStatus.Status, bgServiceStatus.Status, webApiStatus.Status };

        string overallStatus;
        // Error outranks everything else; Warning or Stopped map to Warning, and only all-OK gives
        // OK. For example, OK, OK, OK, Stopped, OK gives Warning. Only the background-service
        // check produces Stopped.
        if (statuses.Any(s => s == "Error"))
            overallStatus = "Error";
        else if (statuses.Any(s => s == "Warning" || s == "Stopped"))
            overallStatus = "Warning";
        else
            overallStatus = "OK";

        return Ok(new
        {
            overallStatus,
            timestamp = DateTime.UtcNow,
            uptime = DateTime.UtcNow - _startedAt,
            serviceVersion = Helper.GetApplicationVersion(),
            systemInfo = new
            {
                os = RuntimeInformation.OSDescription,
                runtime = RuntimeInformation.FrameworkDescription,
                architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                machineName = Environment.MachineName,
                processorCount = Environment.ProcessorCount
            },
            checks = new
            {
                database = dbStatus,
                license = licenseStatus,
                devices = deviceStatus,
                backgroundService = bgServiceStatus,
                webApi = webApiStatus
            }
        });
    }

    [HttpPost("service/restart")]
    [Authorize(Policy = "FirewallDiagnostics")]
    public async Task<ActionResult> RestartService()
    {
        var lifetime = HttpContext.RequestServices.GetService(typeof(IHostApplicationLifetime)) as IHostApplicationLifetime;
        if (lifetime == null)
        {
            return StatusCode(500, new { error = "Application lifetime not available." });
        }

        // The stop runs on a discarded background task after 500 ms so the 200 response can be
        // written before the host begins shutting down. StopApplication only asks the host to
        // stop; nothing in this method starts it again.
        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            lifetime.StopApplication();
        });

        return Ok(new { message = "Service restart initiated.", timestamp = DateTime.UtcNow });
    }

    [HttpGet("log-metrics")]
    public ActionResult GetLogMetrics()
    {
        long logSize = GetLogDbSize();
        var (freeBytes, totalBytes) = GetDiskSpace();
        int logRatePerMin = GetSystemLogRatePerMinute();
        // Thresholds are loaded through AlertThresholdCache.Load on every request.
        var thresholds = AlertThresholdCache.Load();

        var alerts = new List<object>();

        var sizeSeverity = HealthEvaluators.EvaluateLogSize(logSize,
            thresholds.LogSizeWarningBytes,
            thresholds.LogSizeCriticalBytes);
        // The threshold shown is the critical one only when the severity is Critical; in every
        // other case, including OK, it is the warning threshold.
        alerts.Add(BuildAlert("logDbSize", sizeSeverity, FormatBytes(logSize), FormatBytes(sizeSeverity == AlertSeverity.Critical ? thresholds.LogSizeCriticalBytes : thresholds.LogSizeWarningBytes), "bytes", BuildLogSizeMessage(logSize, sizeSeverity, thresholds)));

        var diskSeverity = HealthEvaluators.EvaluateDiskSpace(freeBytes, totalBytes,
            thresholds.DiskFreeWarningPct,
            thresholds.DiskFreeCriticalPct);
        // Integer percent, truncated, with the multiplication done first so precision is kept. For
        // example, 45 GB free of 200 GB gives 4500 / 200 = 22. If the disk read failed, the total
        // is -1, so the result is 0.
        int freePct = totalBytes > 0 ? (int)(freeBytes * 100 / totalBytes) : 0;
        alerts.Add(BuildAlert("diskSpace", diskSeverity, $"{freePct}%", diskSeverity == AlertSeverity.Critical ? $"{thresholds.DiskFreeCriticalPct}%" : $"{thresholds.DiskFreeWarningPct}%", "%", BuildDiskSpaceMessage(freePct, diskSeverity, thresholds)));

        var rateSeverity = HealthEvaluators.EvaluateLogRate(logRatePerMin,
            thresholds.LogRateWarningPerMin,
            thresholds.LogRateCriticalPerMin);
        // A negative rate means the count query failed, so it is shown as N/A.
        alerts.Add(BuildAlert("logRate", rateSeverity, logRatePerMin >= 0 ? $"{logRatePerMin}/min" : "N/A", rateSeverity == AlertSeverity.Critical ? $"{thresholds.LogRateCriticalPerMin}/min" : $"{thresholds.LogRateWarningPerMin}/min", "/min", BuildLogRateMessage(logRatePerMin, rateSeverity, thresholds)));

        return Ok(new
        {
            dbSizeBytes = logSize,
            diskFreeBytes = freeBytes,
            diskTotalBytes = totalBytes,
            logRatePerMin,
            alerts
        });
    }

    /// <summary>
    /// Severity is sent as the enum name. The value and threshold arrive already formatted for
    /// display.
    /// </summary>
    private static object BuildAlert(string metric, AlertSeverity severity, string value, string threshold, string unit, string message)
    {
        return new
        {
            metric,
            severity = severity.ToString(),
            value,
            threshold,
            unit,
            message
        };
    }

    private static string BuildLogSizeMessage(long bytes, AlertSeverity severity, Core.Models.LogRetentionSettings thresholds)
    {
        return severity switch
        {
            AlertSeverity.Critical => $"Log database size ({FormatBytes(bytes)}) exceeds critical threshold ({FormatBytes(thresholds.LogSizeCriticalBytes)})",
            AlertSeverity.Warning => $"Log database size ({FormatBytes(bytes)}) exceeds warning threshold ({FormatBytes(thresholds.LogSizeWarningBytes)})",
            AlertSeverity.Unknown => "Unable to determine log database size",
            _ => "Log database size (" + FormatBytes(bytes) + ") is within limits"
        };
    }

    private static string BuildDiskSpaceMessage(int freePct, AlertSeverity severity, Core.Models.LogRetentionSettings thresholds)
    {
        return severity switch
        {
            AlertSeverity.Critical => $"Free disk space ({freePct}%) is below critical threshold ({thresholds.DiskFreeCriticalPct}%)",
            AlertSeverity.Warning => $"Free disk space ({freePct}%) is below warning threshold ({thresholds.DiskFreeWarningPct}%)",
            AlertSeverity.Unknown => "Unable to determine disk space",
            _ => $"Free disk space ({freePct}%) is within limits"
        };
    }

    private static string BuildLogRateMessage(int rate, AlertSeverity severity, Core.Models.LogRetentionSettings thresholds)
    {
        // These two checks come before the severity switch: a failed count reports that the rate
        // is unknown, and when both thresholds are zero or less, monitoring is reported as
        // disabled whatever the severity.
        if (rate < 0)
            return "Unable to determine system log rate";
        if (thresholds.LogRateWarningPerMin <= 0 && thresholds.LogRateCriticalPerMin <= 0)
            return "Log rate monitoring is disabled";
        return severity switch
        {
            AlertSeverity.Warning => $"System log rate ({rate}/min) exceeds warning threshold ({thresholds.LogRateWarningPerMin}/min)",
            AlertSeverity.Critical => $"System log rate ({rate}/min) exceeds critical threshold ({thresholds.LogRateCriticalPerMin}/min)",
            _ => $"System log rate ({rate}/min) is within limits"
        };
    }

    /// <summary>
    /// Chooses the largest 1024-based unit that fits the value, capped at TB. Values under 10 keep
    /// one decimal and larger ones are rounded. For example, 1536 gives magnitude 1 and 1.5, so
    /// "1.5 KB", and 52,428,800 gives magnitude 2 and 50, so "50 MB". Zero is handled first because
    /// Log(0) is negative infinity, and negative sizes mean unknown.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "N/A";
        if (bytes == 0) return "0 B";

        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int magnitude = Math.Min((int)(Math.Log(bytes) / Math.Log(1024)), suffix.Length - 1);
        double adjusted = bytes / Math.Pow(1024, magnitude);
        return (adjusted < 10 ? adjusted.ToString("F1") : Math.Round(adjusted).ToString()) + " " + suffix[magnitude];
    }

    internal static long GetLogDbSize()
    {
        var fileInfo = new FileInfo(LogDatabase.GetLogDatabaseFileName());
        // -1 marks a missing log database file, and FormatBytes then shows it as N/A.
        return fileInfo.Exists ? fileInfo.Length : -1;
    }

    internal static (long Free, long Total) GetDiskSpace()
    {
        try
        {
            // Uses the root of the log database path, so the figures describe the drive that holds
            // the logs. Any exception, including a null root, gives (-1, -1).
            var driveInfo = new DriveInfo(Path.GetPathRoot(LogDatabase.GetLogDatabaseFileName())!);
            return (driveInfo.AvailableFreeSpace, driveInfo.TotalSize);
        }
        catch
        {
            return (-1, -1);
        }
    }

    internal static int GetSystemLogRatePerMinute()
    {
        try
        {
            using var conn = LogDatabase.GetSqLiteConnection();
            conn.Open();
            // Counts system_logs rows stamped in the last minute. The cutoff uses local time
            // (DateTime.Now), and any failure returns -1.
            return conn.QuerySingleOrDefault<int>(
                "SELECT COUNT(*) FROM system_logs WHERE timestamp >= @Cutoff",
                new { Cutoff = DateTime.Now.AddMinutes(-1) });
        }
        catch
        {
            return -1;
        }
    }

    private HealthCheckResult CheckDatabaseHealth()
    {
        try
        {
            // A false result and a thrown exception both become Error; only the exception adds its
            // message.
            var canConnect = _dataAccess.CheckDatabaseConnectivity();
            return canConnect
                ? new HealthCheckResult { Status = "OK", Details = "Database connection successful." }
                : new HealthCheckResult { Status = "Error", Details = "Database connection failed." };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult { Status = "Error", Details = "Database connection failed: " + ex.Message };
        }
    }

    private static HealthCheckResult CheckLicenseHealth()
    {
        try
        {
            // An invalid license becomes Error with the checker's message. A valid license with no
            // expiration date is OK.
            var result = DatabaseLayer.Models.License.CheckLicense();
            if (!result.IsValid)
            {
                return new HealthCheckResult { Status = "Error", Details = result.Message };
            }

            // The null-forgiving operator relies on License being set whenever IsValid is true.
            var license = result.License!;
            string licenseLabel = license.ExpirationDate == null
                ? "License active (no expiration)"
                : $"Licensed until {license.ExpirationDate.Value:yyyy-MM-dd}";

            if (license.ExpirationDate != null)
            {
                // Days from now until midnight at the start of the expiration date, in local time.
                // Fewer than 30 gives Warning; for example, an expiry 20 days away shows "(20 days
                // remaining)", rounded by F0.
                var daysRemaining = (license.ExpirationDate.Value.ToDateTime(TimeOnly.MinValue) - DateTime.Now).TotalDays;
                if (daysRemaining < 30)
                {
                    return new HealthCheckResult { Status = "Warning", Details = $"{licenseLabel} ({daysRemaining:F0} days remaining)" };
                }
            }

            return new HealthCheckResult { Status = "OK", Details = licenseLabel };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult { Status = "Error", Details = "License check failed: " + ex.Message };
        }
    }

    private HealthCheckResult CheckDeviceHealth()
    {
        try
        {
            // No running devices counts as Warning, not Error.
            var runningDeviceCount = _deviceRuntime.GetRunningDevices().Count;
            return new HealthCheckResult
            {
                Status = runningDeviceCount == 0 ? "Warning" : "OK",
                Details = $"Connected: {runningDeviceCount} device(s)"
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult { Status = "Error", Details = "Device check failed: " + ex.Message };
        }
    }

    private HealthCheckResult CheckBackgroundServiceHealth()
    {
        try
        {
            var lastAlive = _deviceRuntime.GetLastAliveTimestamp();
            // Uses the same Unix-seconds scale as the stored timestamp. The order of the checks
            // below matters: a license problem gives Stopped even when the heartbeat is stale,
            // then more than 60 seconds without a heartbeat gives Error, then zero devices gives
            // Warning. For example, a valid license with the last heartbeat 75 seconds ago gives
            // Error.
            var elapsed = DateTimeOffset.Now.ToUnixTimeSeconds() - lastAlive;
            var devices = _deviceRuntime.GetRunningDevices();
            var licenseResult = LicenseHealthChecker.Check();

            if (licenseResult.ProblemState != null || !licenseResult.IsValid)
            {
                // The reason is taken from the problem state's message first, then the result
                // message, then a fixed text.
                var reason = licenseResult.ProblemState?.Message ?? licenseResult.Message ?? "License expired or invalid";
                return new HealthCheckResult
                {
                    Status = "Stopped",
                    Details = $"Background service paused — license issue: " + reason
                };
            }

            if (elapsed > 60)
            {
                return new HealthCheckResult
                {
                    Status = "Error",
                    Details = $"No heartbeat for {elapsed}s — service may be stalled"
                };
            }

            if (devices.Count == 0)
            {
                return new HealthCheckResult
                {
                    Status = "Warning",
                    Details = $"Service running (last alive {elapsed}s ago), no devices connected"
                };
            }

            return new HealthCheckResult
            {
                Status = "OK",
                Details = $"Running, {devices.Count} device(s) connected (last alive {elapsed}s ago)"
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult { Status = "Error", Details = "Background service check failed: " + ex.Message };
        }
    }

    private HealthCheckResult CheckWebApiHealth()
    {
        try
        {
            var addressesFeature = _server.Features.Get<IServerAddressesFeature>();
            // A missing addresses feature or an empty address list means nothing is listening,
            // which is reported as Error.
            if (addressesFeature == null || !addressesFeature.Addresses.Any())
            {
                return new HealthCheckResult { Status = "Error", Details = "No active listening addresses." };
            }

            ThreadPool.GetAvailableThreads(out int availableWorker, out _);
            ThreadPool.GetMaxThreads(out int maxWorker, out _);

            // Percent of worker threads in use; I/O completion threads are ignored. For example, a
            // maximum of 32767 with 32700 available gives 100 - 3270000 / 32767 = 100 - 99 = 1%.
            // Above 90% the check reports Warning.
            int utilizationPct = maxWorker > 0
                ? 100 - (availableWorker * 100 / maxWorker)
                : 0;

            var address = string.Join(", ", addressesFeature.Addresses);

            return new HealthCheckResult
            {
                Status = utilizationPct > 90 ? "Warning" : "OK",
                Details = utilizationPct > 90
                    ? $"Listening on {address} — thread pool under pressure: {utilizationPct}% utilized"
                    : $"Listening on {address} (thread pool: {utilizationPct}% utilized)"
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckResult { Status = "Error", Details = "Web API check failed: " + ex.Message };
        }
    }

    /// <summary>
    /// The health response serializes this type under "checks". The init-only properties default to
    /// empty strings, so a result never carries null text.
    /// </summary>
    private class HealthCheckResult
    {
        public string Status { get; init; } = "";
        public string Details { get; init; } = "";
    }
}
