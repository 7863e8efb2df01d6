using PelreTo.Models.AppEventArgs;
using PelreTo.Models.DeviceTypes;
using PelreTo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Implementation of IDeviceRuntimeFacade that wraps MainTask.
/// Uses static event subscription to forward MainTask events.
/// Subscribes to individual device events for connection status changes.
/// </summary>
public sealed class DeviceRuntimeFacade : IDeviceRuntimeFacade, IDisposable
{
    /// <summary>
    /// Keyed by analyzer ID, so a device is subscribed at most once even if its instance is
    /// replaced; the stored reference is the one later unsubscribed.
    /// </summary>
    private readonly Dictionary<int, DeviceBase> _trackedDevices = new();
    /// <summary>
    /// Guards the tracking map, because sync can run from the constructor, from the static
    /// running-devices event and from Dispose on different threads.
    /// </summary>
    private readonly object _trackingLock = new();

    /// <inheritdoc />
    public event EventHandler? OnRunningDevicesUpdated;

    /// <inheritdoc />
    public event EventHandler<DeviceConnectionChangedEventArgs>? OnDeviceConnectionChanged;

    /// <inheritdoc />
    public event EventHandler<ManualMessageEventArgs>? OnManualMessageSent;

    /// <summary>
    /// The static MainTask events hold a reference to this instance until Dispose runs, so an
    /// undisposed facade stays alive and keeps forwarding.
    /// </summary>
    public DeviceRuntimeFacade()
    {
        // Subscribe to static MainTask events and forward them
        MainTask.OnRunningDevicesUpdated += ForwardRunningDevicesUpdated;
        MainTask.OnManualMessageSent += ForwardManualMessageSent;

        // Subscribe to connection status events for currently running devices
        SyncDeviceSubscriptions();
    }

    /// <summary>
    /// Subscriptions are synced before forwarding, so a handler reacting to the update already
    /// receives connection events for newly added devices.
    /// </summary>
    private void ForwardRunningDevicesUpdated(object? sender, EventArgs e)
    {
        // When running devices are updated, sync our device subscriptions
        SyncDeviceSubscriptions();

        // Forward the event
        OnRunningDevicesUpdated?.Invoke(this, e);
    }

    private void ForwardManualMessageSent(object? sender, ManualMessageEventArgs e)
    {
        OnManualMessageSent?.Invoke(this, e);
    }

    /// <summary>
    /// Synchronizes our device event subscriptions with the current running devices list.
    /// This ensures we track connection events for all devices, including newly added ones.
    /// </summary>
    private void SyncDeviceSubscriptions()
    {
        // Read outside the lock; the snapshot may already be stale when the loop runs, but the
        // next update event syncs again.
        var currentDevices = MainTask.RunningDevices;

        lock (_trackingLock)
        {
            // Find new devices to subscribe to
            var currentIds = new HashSet<int>();
            foreach (var device in currentDevices)
            {
                // Devices with the same ID collapse into one entry, and only the last one seen in
                // a sync keeps handlers attached.
                var id = device.DeviceAnalyzer.ID;
                currentIds.Add(id);

                // If we're not tracking this device, subscribe to its events
                if (!_trackedDevices.ContainsKey(id))
                {
                    device.OnDeviceConnected += HandleDeviceConnected;
                    device.OnDeviceDisconnected += HandleDeviceDisconnected;
                    _trackedDevices[id] = device;
                }
                else
                {
                    // When an ID is already tracked with a different instance, handlers move from
                    // the stored instance to the new one.
                    // Update reference in case device instance changed
                    var previous = _trackedDevices[id];
                    if (!ReferenceEquals(previous, device))
                    {
                        previous.OnDeviceConnected -= HandleDeviceConnected;
                        previous.OnDeviceDisconnected -= HandleDeviceDisconnected;
                        device.OnDeviceConnected += HandleDeviceConnected;
                        device.OnDeviceDisconnected += HandleDeviceDisconnected;
                    }
                    _trackedDevices[id] = device;
                }
            }

            // Find removed devices to unsubscribe from
            var removedIds = _trackedDevices.Keys.Where(id => !currentIds.Contains(id)).ToList();
            // Removal uses the stored reference, so handlers are detached from the instance that
            // was last recorded under that ID.
            foreach (var id in removedIds)
            {
                if (_trackedDevices.TryGetValue(id, out var oldDevice))
                {
                    // Unsubscribe from old device events
                    oldDevice.OnDeviceConnected -= HandleDeviceConnected;
                    oldDevice.OnDeviceDisconnected -= HandleDeviceDisconnected;
                }
                // The ID is removed even if the lookup failed, so the map never keeps a key for a
                // device that is no longer running.
                _trackedDevices.Remove(id);
            }
        }
    }

    private void HandleDeviceConnected(object? sender, EventArgs e)
    {
        // A sender that is not a DeviceBase is ignored, so no connection event is raised for it.
        if (sender is DeviceBase device)
        {
            OnDeviceConnectionChanged?.Invoke(this, new DeviceConnectionChangedEventArgs
            {
                DeviceId = device.DeviceAnalyzer.ID,
                DeviceName = device.DeviceAnalyzer.Name,
                State = ConnectionStatus.Connected
            });
        }
    }

    /// <summary>
    /// Reports the device's own Status instead of a fixed Disconnected, so a state other than
    /// disconnected can pass through here.
    /// </summary>
    private void HandleDeviceDisconnected(object? sender, EventArgs e)
    {
        if (sender is DeviceBase device)
        {
            OnDeviceConnectionChanged?.Invoke(this, new DeviceConnectionChangedEventArgs
            {
                DeviceId = device.DeviceAnalyzer.ID,
                DeviceName = device.DeviceAnalyzer.Name,
                State = device.Status
            });
        }
    }

    /// <inheritdoc />
    public List<DeviceBase> GetRunningDevices()
    {
        // Returns a copy, so callers can change the list without touching MainTask's collection.
        return MainTask.RunningDevices.ToList();
    }

    /// <inheritdoc />
    public void RemoveDeviceFromRuntime(int analyzerId)
    {
        var device = MainTask.RunningDevices.FirstOrDefault(d => d.DeviceAnalyzer.ID == analyzerId);
        if (device is not null)
        {
            // An unknown ID is a silent no-op, both here and in the status, disconnect and retry
            // methods below.
            MainTask.RemoveFromRunningDevices(device.DeviceAnalyzer);
        }
    }

    /// <inheritdoc />
    public ConnectionStatus? GetDeviceStatus(int analyzerId)
    {
        var device = MainTask.RunningDevices.FirstOrDefault(d => d.DeviceAnalyzer.ID == analyzerId);
        // Null means no running device has this ID, not that it is disconnected.
        return device?.Status;
    }

    /// <inheritdoc />
    public void DisconnectDevice(int analyzerId)
    {
        var device = MainTask.RunningDevices.FirstOrDefault(d => d.DeviceAnalyzer.ID == analyzerId);
        device?.DisconnectDevice();
    }

    /// <inheritdoc />
    public void RequestDeviceRetry(int analyzerId)
    {
        var device = MainTask.RunningDevices.FirstOrDefault(d => d.DeviceAnalyzer.ID == analyzerId);

        // For TCP devices, request an immediate retry
        if (device is TCPDevice tcpDevice)
        {
            // TCP devices get a retry request in place; other types are restarted on a pool thread
            // by calling Run again, and any failure there is not observed.
            tcpDevice.RequestImmediateRetry();
        }
        else if (device is not null)
        {
            // For other device types, run the device again
            Task.Run(() => device.Run());
        }
    }

    /// <inheritdoc />
    public long GetLastAliveTimestamp()
    {
        return MainTask.LastAliveTimestamp;
    }

    /// <inheritdoc />
    public void RestartRuntime()
    {
        // Fire-and-forget: returns at once, and exceptions from the restarted run are not seen by
        // the caller.
        Task.Run(() => MainTask.Run());
    }

    /// <inheritdoc />
    public void SendManualMessage(int device, string[] sampleNumber)
    {
        MainTask.SendManualMessage(device, sampleNumber);
    }

    /// <summary>
    /// Disposes the facade and unsubscribes from events.
    /// </summary>
    public void Dispose()
    {
        // Unhooks from the static events first, so no new sync can add subscriptions while tracked
        // devices are being released.
        MainTask.OnRunningDevicesUpdated -= ForwardRunningDevicesUpdated;
        MainTask.OnManualMessageSent -= ForwardManualMessageSent;

        lock (_trackingLock)
        {
            // Unsubscribe from all tracked device events
            foreach (var device in _trackedDevices.Values)
            {
                // Detaches from the stored references, which are the instances the handlers were
                // attached to or last recorded.
                device.OnDeviceConnected -= HandleDeviceConnected;
                device.OnDeviceDisconnected -= HandleDeviceDisconnected;
            }
            _trackedDevices.Clear();
        }
    }
}
