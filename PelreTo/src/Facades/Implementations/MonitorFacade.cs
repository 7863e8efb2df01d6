using PelreTo.Services;
using System;
using System.Collections.Generic;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Facade implementation for MonitorService.
/// </summary>
public sealed class MonitorFacade : IMonitorFacade, IDisposable
{
    /// <inheritdoc />
    public event EventHandler<MonitorMessageBatchEventArgs>? OnMonitorMessageBatch;

    /// <summary>
    /// Constructor - subscribes to MonitorService static events.
    /// </summary>
    public MonitorFacade()
    {
        // The static MonitorService event holds this instance until Dispose is called.
        MonitorService.OnMonitorMessageBatch += ForwardMonitorMessageBatch;
    }

    private void ForwardMonitorMessageBatch(object? sender, MonitorMessageBatchEventArgs e)
    {
        // Messages arrive in batches, so one invocation can carry several monitor messages.
        OnMonitorMessageBatch?.Invoke(this, e);
    }

    #region Method Implementations

    /// <inheritdoc />
    public void LogInfo(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogInfo(deviceName, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogSuccess(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogSuccess(deviceName, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogError(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogError(deviceName, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogWarning(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogWarning(deviceName, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogDevice(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogDevice(deviceName, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogLIS(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogLIS(deviceName, message, sessionId, metadata);
    }

    /// <inheritdoc />
    public void LogSession(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        MonitorService.LogSession(deviceName, message, sessionId, metadata);
    }
    #endregion

    /// <summary>
    /// Disposes the facade and unsubscribes from events.
    /// </summary>
    public void Dispose()
    {
        // After Dispose, batches are no longer forwarded, although the log methods still reach
        // MonitorService.
        MonitorService.OnMonitorMessageBatch -= ForwardMonitorMessageBatch;
    }
}

/// <summary>
/// Null Object Pattern implementation for NullMonitorFacade.
/// Used when facade is not available.
/// All methods are no-ops.
/// </summary>
internal sealed class NullMonitorFacade : IMonitorFacade
{
    /// <summary>
    /// Singleton instance for usage across the application.
    /// </summary>
    public static readonly NullMonitorFacade Instance = new();

    /// <summary>
    /// Adding a handler does nothing, so subscribers of the null facade never receive a batch and
    /// need not unsubscribe.
    /// </summary>
    public event EventHandler<MonitorMessageBatchEventArgs>? OnMonitorMessageBatch
    {
        add { }    // No-op: never subscribed
        remove { } // No-op: never unsubscribed
    }

#region Method Implementations

    public void LogInfo(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }

    public void LogSuccess(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }

    public void LogError(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }

    public void LogWarning(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }

    public void LogDevice(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }

    public void LogLIS(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }

    public void LogSession(string deviceName, string message, string sessionId = "", Dictionary<string, string>? metadata = null)
    {
        // No-op: Monitor messaging is optional
    }
#endregion
}
