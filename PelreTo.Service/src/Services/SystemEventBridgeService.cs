/*
 * Forwards events raised by the LIS, logging and device-runtime facades to SignalR clients as
 * named messages in the "system" or "lis-debug" groups, and pushes a health snapshot every five
 * seconds. StartAsync subscribes the handlers and starts a background loop, and StopAsync removes
 * the same handlers and cancels and disposes that loop's timer. Each handler builds an anonymous
 * payload from its event args, adds a UTC timestamp in round-trip "O" format, and sends it. Any
 * exception while sending is swallowed, so a failed push never reaches the code that raised the
 * event.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using PelreTo.Facades;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace PelreTo.Services;

internal class SystemEventBridgeService : IHostedService
{
    private readonly IHubContext<SystemHub> _hubContext;
    private readonly ILISFacade _lisFacade;
    private readonly ILoggingFacade _loggingFacade;
    private readonly IDeviceRuntimeFacade _deviceRuntimeFacade;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Both are created in StartAsync and set to null in StopAsync, so they exist only while the
    /// service is started.
    /// </summary>
    private System.Threading.PeriodicTimer? _healthTimer;
    private System.Threading.CancellationTokenSource? _healthCts;

    public SystemEventBridgeService(
        IHubContext<SystemHub> hubContext,
        ILISFacade lisFacade,
        ILoggingFacade loggingFacade,
        IDeviceRuntimeFacade deviceRuntimeFacade,
        IConfiguration configuration)
    {
        _hubContext = hubContext;
        _lisFacade = lisFacade;
        _loggingFacade = loggingFacade;
        _deviceRuntimeFacade = deviceRuntimeFacade;
        _configuration = configuration;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // These subscriptions must mirror the removals in StopAsync exactly, or a handler left
        // attached would keep sending through the hub after stop.
        _lisFacade.OnLISActionNeeded += OnLISActionNeeded;
        _lisFacade.OnApiCallCompleted += OnApiCallCompleted;
        _lisFacade.OnLISLogMessage += OnLISLogMessage;
        _lisFacade.OnLISAutomaticOrderMessage += OnLISAutomaticOrderMessage;
        _loggingFacade.OnLogServiceError += OnLogServiceError;
        _deviceRuntimeFacade.OnManualMessageSent += OnManualMessageSent;

        _healthCts = new System.Threading.CancellationTokenSource();
        _healthTimer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(5));
        // The loop is started without being awaited, so StartAsync returns at once; nothing
        // observes the returned task, which is why the loop catches its own exceptions.
        _ = RunHealthLoopAsync(_healthCts.Token);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _lisFacade.OnLISActionNeeded -= OnLISActionNeeded;
        _lisFacade.OnApiCallCompleted -= OnApiCallCompleted;
        _lisFacade.OnLISLogMessage -= OnLISLogMessage;
        _lisFacade.OnLISAutomaticOrderMessage -= OnLISAutomaticOrderMessage;
        _loggingFacade.OnLogServiceError -= OnLogServiceError;
        _deviceRuntimeFacade.OnManualMessageSent -= OnManualMessageSent;

        // Cancelling first ends a pending WaitForNextTickAsync with OperationCanceledException,
        // which the loop catches; after the timer is disposed any later wait returns false, and
        // nulling the field fails the loop condition before another wait.
        _healthCts?.Cancel();
        _healthTimer?.Dispose();
        _healthTimer = null;
        _healthCts?.Dispose();
        _healthCts = null;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Event handlers must match a void-returning delegate, so this is async void; an exception
    /// escaping it would be rethrown with no caller to catch it, so the empty catch discards send
    /// failures.
    /// </summary>
    private async void OnLISActionNeeded(object? sender, LISActionNeededEventArgs e)
    {
        try
        {
            await _hubContext.Clients.Group("system").SendAsync("LISStatusChanged", new
            {
                action = e.Action,
                timestamp = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }

    private async void OnApiCallCompleted(object? sender, ApiCallDetailsEventArgs e)
    {
        try
        {
            var d = e.Details;
            // API call details go to "lis-debug" rather than "system"; response timestamp and
            // duration are nullable and are sent as null when absent.
            await _hubContext.Clients.Group("lis-debug").SendAsync("ApiCallCompleted", new
            {
                method = d.Method,
                url = d.Url,
                statusCode = d.StatusCode,
                statusText = d.StatusText,
                isSuccess = d.IsSuccess,
                errorCategory = d.ErrorCategory.ToString(),
                errorMessage = d.ErrorMessage,
                requestTimestamp = d.RequestTimestamp.ToString("O"),
                responseTimestamp = d.ResponseTimestamp?.ToString("O"),
                durationMs = d.Duration?.TotalMilliseconds,
                receivedAt = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }

    private async void OnLISLogMessage(object? sender, LISLogMessageEventArgs e)
    {
        try
        {
            await _hubContext.Clients.Group("lis-debug").SendAsync("LISLogMessage", new
            {
                httpMethod = e.HttpMethod,
                url = e.Url,
                httpStatusCode = e.HttpStatusCode,
                statusText = e.StatusText,
                barCode = e.BarCode,
                deviceName = e.DeviceName,
                sessionId = e.SessionId,
                isOut = e.IsOut,
                attemptNumber = e.AttemptNumber,
                receivedAt = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }

    private async void OnLISAutomaticOrderMessage(object? sender, LISAutomaticOrderMessageEventArgs e)
    {
        try
        {
            // Only the order's sample number is forwarded, together with the device name from the
            // event.
            await _hubContext.Clients.Group("system").SendAsync("LISAutomaticOrder", new
            {
                sampleNumber = e.Order.SampleNumber,
                deviceName = e.DeviceName,
                timestamp = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }

    private async void OnLogServiceError(object? sender, LogServiceEventArgs e)
    {
        try
        {
            await _hubContext.Clients.Group("system").SendAsync("LogServiceError", new
            {
                message = e.Message,
                timestamp = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }

    private async void OnManualMessageSent(object? sender, ManualMessageEventArgs e)
    {
        try
        {
            await _hubContext.Clients.Group("system").SendAsync("ManualMessageSent", new
            {
                device = e.Device,
                sampleNumber = e.SampleNumber,
                timestamp = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }

    private async Task RunHealthLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The null check covers StopAsync having cleared the field between ticks, and a false
            // result from the wait also ends the loop.
            while (_healthTimer is not null
                && await _healthTimer.WaitForNextTickAsync(cancellationToken))
            {
                // The per-tick try means a failed read or send skips only that tick and the loop
                // keeps running.
                try
                {
                    var lastAlive = _deviceRuntimeFacade.GetLastAliveTimestamp();
                    var runningDevices = _deviceRuntimeFacade.GetRunningDevices().Count;
                    // Alive means the last alive timestamp is less than 30 Unix seconds old: with
                    // lastAlive 1000, now 1025 gives 25 and alive is true, while now 1030 gives 30
                    // and alive is false.
                    var isAlive = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lastAlive < 30;

                    await _hubContext.Clients.Group("system").SendAsync("SystemHealth", new
                    {
                        lastAliveTimestamp = lastAlive,
                        runningDevices,
                        isAlive,
                        timestamp = DateTime.UtcNow.ToString("O")
                    });
                }
                catch { }
            }
        }
        catch (OperationCanceledException) { }
    }
}
