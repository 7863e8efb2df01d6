/*
 * Carries the id, name and connection status of a device whose connection changed; DeviceName
 * defaults to empty.
 */
using PelreTo.Models.DeviceTypes;

namespace PelreTo.Facades;

/// <summary>
/// Event args for DeviceConnectionManager.ConnectionChanged.
/// </summary>
public class DeviceConnectionChangedEventArgs : EventArgs
{
    public int DeviceId { get; init; }
    public ConnectionStatus State { get; init; }
    public string DeviceName { get; init; } = "";
}
