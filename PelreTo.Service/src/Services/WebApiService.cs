/*
 * Runs an ASP.NET Core web application inside the outer host as a hosted service. StartAsync
 * builds a second, separate container that hands out the facade instances the outer host injected,
 * so controllers, SignalR hubs and health checks work on the same objects as the rest of the
 * service. It then wires cookie authentication, permission-claim policies, the middleware order,
 * optional static Web UI files, hubs and health endpoints before starting the server. The /health
 * endpoint combines three static helpers, and only the background and web API components decide
 * the overall status. Stopping the inner app also stops the outer host, while StopAsync stops the
 * inner app only if it was built.
 */
using PelreTo.Middleware;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Extensions;
using PelreTo.Facades;
using PelreTo.Helpers.Core;
using PelreTo.Services.TcpTest;
using PelreTo.Operations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace PelreTo.Services;

/// <summary>
/// Every readonly field holds an instance resolved by the outer host; StartAsync re-registers each
/// one in the inner container instead of letting it build new copies.
/// </summary>
internal class WebApiService : IHostedService
{
    /// <summary>
    /// Null until StartAsync reaches Build, which is why StopAsync checks it before stopping.
    /// </summary>
    private WebApplication? _app;
    private readonly IConfiguration _configuration;
    private readonly IDataAccessFacade _dataAccess;
    private readonly IConfigurationFacade _configurationFacade;
    private readonly ILoggingFacade _logging;
    private readonly IDeviceRuntimeFacade _deviceRuntime;
    private readonly ILISFacade _lis;
private readonly IMonitorFacade _monitor;
    private readonly IBackupFacade _backup;
    private readonly IDiagnosticsFacade _diagnostics;
    private readonly ISystemToolsFacade _systemTools;
    private readonly IHostApplicationLifetime _lifetime;

    public WebApiService(IConfiguration configuration, IDataAccessFacade dataAccess, IConfigurationFacade configurationFacade, ILoggingFacade logging, IDeviceRuntimeFacade deviceRuntime, ILISFacade lis, IMonitorFacade monitor, IBackupFacade backup, IDiagnosticsFacade diagnostics, ISystemToolsFacade systemTools, IHostApplicationLifetime lifetime)
    {
        _configuration = configuration;
        _lifetime = lifetime;
        _dataAccess = dataAccess;
        _configurationFacade = configurationFacade;
        _logging = logging;
        _deviceRuntime = deviceRuntime;
        _lis = lis;
        _monitor = monitor;
        _backup = backup;
        _diagnostics = diagnostics;
        _systemTools = systemTools;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Built without arguments, so the inner app starts from the default configuration sources
        // and only sees the outer settings through the line below.
        var builder = WebApplication.CreateBuilder();
        // The inner app sees the outer configuration too (shared config of the data folder: WebApi:ApiKey ...).
        builder.Configuration.AddConfiguration(_configuration);

        var port = PelreToDefaults.DefaultPort;
        builder.WebHost.UseUrls(_configuration["WebApi:Url"] ?? $"http://0.0.0.0:{port}");

        // Each factory returns the captured outer instance, so both containers resolve to the same
        // object reference.
        builder.Services.AddSingleton<IDataAccessFacade>(sp => _dataAccess);
        builder.Services.AddSingleton<IDeviceRuntimeFacade>(sp => _deviceRuntime);
        builder.Services.AddSingleton<ILISFacade>(sp => _lis);
        builder.Services.AddSingleton<ILoggingFacade>(sp => _logging);
        builder.Services.AddSingleton<IBackupFacade>(sp => _backup);
        builder.Services.AddSingleton<IDiagnosticsFacade>(sp => _diagnostics);
        builder.Services.AddSingleton<IConfigurationFacade>(sp => _configurationFacade);
        // Unlike the facades, LicenseService is constructed by the inner container.
        builder.Services.AddSingleton<ILicenseService, LicenseService>();
        builder.Services.AddSingleton<IMonitorFacade>(sp => _monitor);
        builder.Services.AddSingleton<ISystemToolsFacade>(sp => _systemTools);
        // Registered in the inner container, so these bridge services are started and stopped
        // together with _app, not by the outer host.
        builder.Services.AddSingleton<IHostedService, MonitorEventBridgeService>();
        builder.Services.AddSingleton<IHostedService, SystemEventBridgeService>();
        builder.Services.AddSingleton<TcpTestService>();

        builder.Services.AddMemoryCache();
        builder.Services.AddSingleton<OverflowSessionService>();

        // The models of the database layer are plain data classes: their non-nullable strings are
        // not required input.
        builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddJsonOptions(o =>
            {
                // Both converters apply to every controller's JSON input and output; with
                // JsonStringEnumConverter enums are read and written by name rather than as
                // numbers.
                o.JsonSerializerOptions.Converters.Add(new DateTimeJsonConverter());
                o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });

        builder.Services.AddSignalR();

        builder.Services.AddSignalRCorsPolicy();

        // The scheme name "Cookies" becomes the default scheme; the AddCookie call below attaches
        // to it by that default name.
        builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                options.Cookie.Name = "PelreTo.Auth";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                // SameAsRequest marks the cookie Secure only for HTTPS requests, so the plain-HTTP
                // default URL can still log in.
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                options.ExpireTimeSpan = TimeSpan.FromDays(30);
                // With sliding expiration the 30-day window is renewed when a request arrives
                // after more than half of it has passed.
                options.SlidingExpiration = true;

                // Return 401 for unauthorized API requests instead of redirecting to login page
                options.Events.OnRedirectToLogin = context =>
                {
                    // Without this the cookie handler answers a 302 to a login page, which API and
                    // SPA callers cannot use.
                    context.Response.StatusCode = 401;
                    return Task.CompletedTask;
                };
                options.Events.OnRedirectToAccessDenied = context =>
                {
                    context.Response.StatusCode = 403;
                    return Task.CompletedTask;
                };
            });

        builder.Services.AddAuthorization(options =>
        {
            // Each policy name matches the permission claim value it requires, so an
            // [Authorize(Policy = ...)] name and the stored claim must be spelled exactly the
            // same. SettingsWrite is the exception: the settings written through api/settings
            // belong to the LIS connection, backup and log pages, so any of their permissions
            // grants it.
            options.AddPolicy("Dashboard",              p => p.RequireClaim("permission", "Dashboard"));
            options.AddPolicy("SecurityUsers",          p => p.RequireClaim("permission", "SecurityUsers"));
            options.AddPolicy("SecurityUserPermissions",p => p.RequireClaim("permission", "SecurityUserPermissions"));
            options.AddPolicy("SettingsAnalyzers",      p => p.RequireClaim("permission", "SettingsAnalyzers"));
            options.AddPolicy("BackupManager",          p => p.RequireClaim("permission", "BackupManager"));
            options.AddPolicy("MonitorDevices",         p => p.RequireClaim("permission", "MonitorDevices"));
            options.AddPolicy("LogViewer",              p => p.RequireClaim("permission", "LogViewer"));
            options.AddPolicy("NameTranslation",        p => p.RequireClaim("permission", "NameTranslation"));
            options.AddPolicy("SettingsTestsData",      p => p.RequireClaim("permission", "SettingsTestsData"));
            options.AddPolicy("SettingsCopyTests",      p => p.RequireClaim("permission", "SettingsCopyTests"));
            options.AddPolicy("SettingsConnectionLis",  p => p.RequireClaim("permission", "SettingsConnectionLis"));
            options.AddPolicy("LISTest",                p => p.RequireClaim("permission", "LISTest"));
            options.AddPolicy("SettingsDeviceTestLists",p => p.RequireClaim("permission", "SettingsDeviceTestLists"));
            options.AddPolicy("UpdateLicense",          p => p.RequireClaim("permission", "UpdateLicense"));
            options.AddPolicy("ExtraOptions",           p => p.RequireClaim("permission", "ExtraOptions"));
            options.AddPolicy("FirewallDiagnostics",    p => p.RequireClaim("permission", "FirewallDiagnostics"));
            options.AddPolicy("TCPTest",                p => p.RequireClaim("permission", "TCPTest"));
            options.AddPolicy("CliAccess",              p => p.RequireClaim("permission", "CliAccess"));
            // RequireClaim with several values passes when the user holds any one of them, e.g. a
            // user with only LogViewer may write settings.
            options.AddPolicy("SettingsWrite",          p => p.RequireClaim("permission", "SettingsConnectionLis", "BackupManager", "LogViewer"));
        });

        _app = builder.Build();
        // Stopping the inner app (POST api/system/service/restart) stops the whole service, so its
        // supervisor (systemd, SCM) can start it again.
        _app.Lifetime.ApplicationStopping.Register(_lifetime.StopApplication);

        // Order matters: authentication runs before ApiKeyMiddleware and authorization, so the
        // user principal is already set when they run.
        _app.UseCors();
        _app.UseAuthentication();
        _app.UseMiddleware<SecurityHeadersMiddleware>();
        _app.UseMiddleware<ApiKeyMiddleware>();
        _app.UseAuthorization();

        // Placed after authorization, this middleware wraps only what follows it (static files,
        // controllers, hubs), not the middleware registered above.
        _app.UseMiddleware<GlobalExceptionMiddleware>();

        // The UI is on unless WebUi:Enabled is explicitly false.
        var webUiEnabled = _configuration.GetValue<bool>("WebUi:Enabled", true);
        var staticFilesPath = _configuration["WebUi:StaticFilesPath"] ?? "wwwroot";

        string? absoluteStaticPath = null;
        if (webUiEnabled)
        {
            var contentRoot = _configuration["ContentRoot"] ?? AppContext.BaseDirectory;
            // A relative path is joined to ContentRoot or the base directory, e.g. "wwwroot" under
            // "/opt/app" becomes "/opt/app/wwwroot".
            absoluteStaticPath = Path.IsPathRooted(staticFilesPath)
                ? staticFilesPath
                : Path.Combine(contentRoot, staticFilesPath);

            // If the folder is missing, no static file middleware is added and the fallback below
            // is skipped too, leaving an API-only server.
            if (Directory.Exists(absoluteStaticPath))
            {
                var wwwRootProvider = new PhysicalFileProvider(absoluteStaticPath);

                var contentTypeProvider = new FileExtensionContentTypeProvider();
                // Adds .md to the extension table so markdown files in the folder are served as
                // UTF-8 markdown text.
                contentTypeProvider.Mappings[".md"] = "text/markdown; charset=utf-8";

                var staticFileOptions = new StaticFileOptions
                {
                    FileProvider = wwwRootProvider,
                    ContentTypeProvider = contentTypeProvider
                };

                var defaultFilesOptions = new DefaultFilesOptions
                {
                    FileProvider = wwwRootProvider
                };

                // Disable caching for root and index.html to force SPA cache bust
                _app.Use(async (context, next) =>
                {
                    var path = context.Request.Path.Value ?? string.Empty;
                    if (path.Equals("/", StringComparison.OrdinalIgnoreCase) ||
                        path.Equals("/index.html", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                    }
                    await next();
                });

                // Default files middleware: intercepts root requests ("/" or empty path)
                // and serves index.html before the API endpoint routing layer.
                _app.UseDefaultFiles(defaultFilesOptions);

                // Serves files from the same provider and content-type table as above; matched
                // files end the pipeline before controller routing.
                _app.UseStaticFiles(staticFileOptions);
            }
        }

        _app.MapControllers();

        _app.MapHub<MonitorHub>("/hubs/monitor");

        _app.MapHub<SystemHub>("/hubs/system");
        _app.MapHub<TcpTestHub>("/hubs/tcp-test");

        // Returns 503 only when the overall status is Unhealthy; Degraded still answers 200 so
        // monitors can tell it apart.
        _app.MapGet("/health", (IServer server, IDeviceRuntimeFacade deviceRuntime) =>
        {
            var ts = DateTimeOffset.Now.ToUnixTimeSeconds();
            var tsLastCheck = deviceRuntime.GetLastAliveTimestamp();
            // Seconds since the last heartbeat, e.g. now 1000 and last alive 930 give 70, which
            // the background check treats as Unhealthy.
            var elapsedSeconds = ts - tsLastCheck;

            // The reported port comes from the WebApi:Url setting, not from the address the server
            // actually bound.
            var configuredPort = PortHelper.ExtractPortFromUrl(_configuration["WebApi:Url"]);
            var connectedDevices = deviceRuntime.GetRunningDevices().Count;

            var background = BuildBackgroundServiceComponent(elapsedSeconds, connectedDevices);
            var webApi = BuildWebApiComponent(server);
            var license = BuildLicenseComponent();

            // Any Unhealthy wins, then any Degraded or Stopped; e.g. a license pause (Stopped)
            // yields Degraded, not Unhealthy. The license component does not take part.
            var overall = new[] { background.Status, webApi.Status }
                .Any(s => s == "Unhealthy") ? "Unhealthy"
                : new[] { background.Status, webApi.Status }.Any(s => s is "Degraded" or "Stopped") ? "Degraded"
                : "Healthy";

            var components = new HealthCheckComponents(background, webApi, license);
            var response = new HealthCheckResponse(
                "PelreTo",
                Helper.GetApplicationVersion(),
                configuredPort,
                Environment.ProcessId,
                overall,
                tsLastCheck,
                connectedDevices,
                DateTime.UtcNow,
                components);

            return overall == "Unhealthy"
                ? Results.Json(response, statusCode: 503)
                : Results.Ok(response);
        });

        // Answers Ready whenever the pipeline is up; it checks no component.
        _app.MapGet("/health/ready", () => Results.Ok(new { status = "Ready", timestamp = DateTime.UtcNow }));

        // Same condition as the static files block, so the fallback only exists when that folder
        // was found at startup.
        if (webUiEnabled && absoluteStaticPath != null && Directory.Exists(absoluteStaticPath))
        {
            // Serve index.html with no-cache headers to force SPA cache bust on every page load.
            _app.MapFallbackToFile("index.html", new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(absoluteStaticPath),
                OnPrepareResponse = ctx =>
                    ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate"
            });
        }

        // Completes once the server is listening; bind errors surface here and fail the outer
        // host's start.
        await _app.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order: a license problem first (Stopped, device count forced to 0),
    /// then a heartbeat older than 60 seconds (Unhealthy), then zero devices (Degraded), else
    /// Healthy. Any exception becomes Unhealthy.
    /// </summary>
    private static BackgroundServiceComponentHealth BuildBackgroundServiceComponent(
        long elapsedSeconds, int deviceCount)
    {
        try
        {
            var licenseCheck = LicenseHealthChecker.Check();
            // A non-null ProblemState counts as a problem even when IsValid is true.
            if (licenseCheck.ProblemState != null || !licenseCheck.IsValid)
            {
                // The most specific text wins: the problem state message, then the check message,
                // then the fixed default.
                var licenseMessage = licenseCheck.ProblemState?.Message
                    ?? licenseCheck.Message
                    ?? "License expired or invalid";
                return new BackgroundServiceComponentHealth(
                    Status: "Stopped",
                    Message: "Background service paused — license issue: " + licenseMessage,
                    LastAliveSecondsAgo: (int)elapsedSeconds,
                    DeviceCount: 0);
            }

            // Exactly 60 seconds is still fine; 61 and above is Unhealthy.
            if (elapsedSeconds > 60)
            {
                return new BackgroundServiceComponentHealth(
                    Status: "Unhealthy",
                    Message: $"No heartbeat for {elapsedSeconds}s",
                    LastAliveSecondsAgo: (int)elapsedSeconds,
                    DeviceCount: deviceCount);
            }

            if (deviceCount == 0)
            {
                return new BackgroundServiceComponentHealth(
                    Status: "Degraded",
                    Message: "Service running, no devices connected",
                    LastAliveSecondsAgo: (int)elapsedSeconds,
                    DeviceCount: 0);
            }

            return new BackgroundServiceComponentHealth(
                Status: "Healthy",
                Message: $"Running, {deviceCount} device(s) connected",
                LastAliveSecondsAgo: (int)elapsedSeconds,
                DeviceCount: deviceCount);
        }
        catch (Exception ex)
        {
            return new BackgroundServiceComponentHealth(
                Status: "Unhealthy",
                Message: "Check failed: " + ex.Message,
                LastAliveSecondsAgo: (int)elapsedSeconds,
                DeviceCount: deviceCount);
        }
    }

    /// <summary>
    /// Unhealthy when the server reports no listening addresses, Degraded when worker thread usage
    /// exceeds 90 percent, Healthy otherwise; exceptions become Unhealthy.
    /// </summary>
    private static WebApiComponentHealth BuildWebApiComponent(IServer server)
    {
        try
        {
            var addressesFeature = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
            if (addressesFeature == null || !addressesFeature.Addresses.Any())
            {
                return new WebApiComponentHealth(
                    Status: "Unhealthy",
                    Message: "No active listening addresses",
                    ThreadPoolUtilization: 0);
            }

            ThreadPool.GetAvailableThreads(out var workerThreads, out var completionPortThreads);
            ThreadPool.GetMaxThreads(out var maxWorkerThreads, out var maxCompletionPortThreads);
            // Integer arithmetic on worker threads only, e.g. 30 available out of 300 gives 100 -
            // 10 = 90, which is not above 90 and stays Healthy; a zero maximum is reported as 0.
            var usagePercent = maxWorkerThreads > 0
                ? 100 - (workerThreads * 100 / maxWorkerThreads)
                : 0;

            if (usagePercent > 90)
            {
                return new WebApiComponentHealth(
                    Status: "Degraded",
                    Message: $"Thread pool under pressure: {usagePercent}% utilized",
                    ThreadPoolUtilization: usagePercent);
            }

            var addresses = string.Join(", ", addressesFeature.Addresses);
            return new WebApiComponentHealth(
                Status: "Healthy",
                Message: "Listening on " + addresses,
                ThreadPoolUtilization: usagePercent);
        }
        catch (Exception ex)
        {
            return new WebApiComponentHealth(
                Status: "Unhealthy",
                Message: "Check failed: " + ex.Message,
                ThreadPoolUtilization: 0);
        }
    }

    /// <summary>
    /// Uses License.CheckLicense, a different check from the one the background component uses.
    /// Invalid is Unhealthy, under 30 days left is Degraded, otherwise Healthy; exceptions become
    /// Unhealthy.
    /// </summary>
    private static LicenseComponentHealth BuildLicenseComponent()
    {
        try
        {
            var licenseCheck = License.CheckLicense();
            if (!licenseCheck.IsValid)
            {
                return new LicenseComponentHealth(
                    Status: "Unhealthy",
                    Message: licenseCheck.Message,
                    Expiry: null);
            }

            // Relies on CheckLicense returning a license object whenever IsValid is true.
            var license = licenseCheck.License!;
            var expirationString = license.ExpirationDate?.ToString("yyyy-MM-dd");

            if (license.ExpirationDate.HasValue)
            {
                // Measured from local now to the start of the expiry day, e.g. expiry ten days
                // ahead gives about 10 and "(10 days remaining)"; a date already past gives a
                // negative count and also reports Degraded.
                var daysRemaining = (license.ExpirationDate.Value.ToDateTime(TimeOnly.MinValue) - DateTime.Now).TotalDays;
                if (daysRemaining < 30)
                {
                    return new LicenseComponentHealth(
                        Status: "Degraded",
                        Message: $"Licensed until {expirationString} ({daysRemaining:F0} days remaining)",
                        Expiry: expirationString);
                }
            }

            // A license without expiration is always Healthy and reports a null Expiry.
            var message = license.ExpirationDate.HasValue
                ? "Licensed until " + expirationString
                : "License active (no expiration)";

            return new LicenseComponentHealth(
                Status: "Healthy",
                Message: message,
                Expiry: expirationString);
        }
        catch (Exception ex)
        {
            return new LicenseComponentHealth(
                Status: "Unhealthy",
                Message: "Check failed: " + ex.Message,
                Expiry: null);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // StartAsync may have failed before Build, in which case there is nothing to stop.
        if (_app != null)
        {
            await _app.StopAsync(cancellationToken);
        }
    }
}
