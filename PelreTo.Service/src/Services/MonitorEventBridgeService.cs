/*
 * Links monitor and device-runtime events to the SignalR clients in MonitorHub's "dashboard"
 * group. StartAsync subscribes the three handlers and StopAsync removes them, so no events are
 * pushed outside the host's lifetime. Each handler turns its event data into an anonymous object
 * with camelCase fields and sends it to every client in the group. A failed send is swallowed, so
 * the affected update is lost and nothing is retried.
 */
using Microsoft.AspNetCore.SignalR;
using PelreTo.Facades;

namespace PelreTo.Services;

/// <summary>
/// Forwards the monitor batches and the device-connection events to the "dashboard" group of
/// MonitorHub. Only the batches are forwarded (MonitorService also raises each message singly).
/// Sends are best-effort, as in SystemEventBridgeService.
/// </summary>
internal class MonitorEventBridgeService : IHostedService
{
    private readonly IHubContext<MonitorHub> _hubContext;
    private readonly IMonitorFacade _monitor;
    private readonly IDeviceRuntimeFacade _deviceRuntime;

    public MonitorEventBridgeService(IHubContext<MonitorHub> hubContext, IMonitorFacade monitor, IDeviceRuntimeFacade deviceRuntime)
    {
        _hubContext = hubContext;
        _monitor = monitor;
        _deviceRuntime = deviceRuntime;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Each handler subscribed here must be removed in StopAsync, or the long-lived facades
        // would keep this instance alive and go on calling it.
        _monitor.OnMonitorMessageBatch += OnMonitorMessageBatch;
        _deviceRuntime.OnRunningDevicesUpdated += OnRunningDevicesUpdated;
        _deviceRuntime.OnDeviceConnectionChanged += OnDeviceConnectionChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Each -= removes the delegate added in StartAsync, because delegates made from the same
        // instance method compare equal.
        _monitor.OnMonitorMessageBatch -= OnMonitorMessageBatch;
        _deviceRuntime.OnRunningDevicesUpdated -= OnRunningDevicesUpdated;
        _deviceRuntime.OnDeviceConnectionChanged -= OnDeviceConnectionChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// async void is needed to match the event signature, and an exception escaping it could not
    /// reach the code raising the event, so the try/catch must stay.
    /// </summary>
    private async void OnMonitorMessageBatch(object? sender, MonitorMessageBatchEventArgs e)
    {
        try
        {
            // ToList runs the projection before the send. Type is sent as its enum name, and the
            // "O" format gives a round-trip ISO 8601 timestamp.
            await _hubContext.Clients.Group("dashboard").SendAsync("MonitorMessages", e.Messages.Select(m => new
            {
                deviceName = m.DeviceName,
                sessionId = m.SessionId,
                type = m.Type.ToString(),
                message = m.Message,
                timestamp = m.Timestamp.ToString("O"),
                metadata = m.Metadata
            }).ToList());
        }
        catch { }
    }

    private async void OnRunningDevicesUpdated(object? sender, EventArgs e)
    {
        try
        {
            // The event itself carries no data, so every update re-reads GetRunningDevices and
            // sends the whole current list.
            await _hubContext.Clients.Group("dashboard").SendAsync("RunningDevicesUpdated", _deviceRuntime.GetRunningDevices().Select(d => new
            {
                analyzerId = d.DeviceAnalyzer.ID,
                name = d.DeviceAnalyzer.Name,
                status = d.Status.ToString()
            }).ToList());
        }
        catch { }
    }

    private async void OnDeviceConnectionChanged(object? sender, DeviceConnectionChangedEventArgs e)
    {
        try
        {
            // The timestamp is the UTC time of this send, not a time carried by the event.
            await _hubContext.Clients.Group("dashboard").SendAsync("DeviceConnectionChanged", new
            {
                deviceId = e.DeviceId,
                deviceName = e.DeviceName,
                state = e.State.ToString(),
                timestamp = DateTime.UtcNow.ToString("O")
            });
        }
        catch { }
    }
}
