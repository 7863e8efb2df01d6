namespace PelreTo.Models.DeviceTypes;

/// <summary>
/// Runtime connection state of a device.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>
    /// NotConnected is the first member and therefore the default state.
    /// </summary>
    NotConnected,
    Connecting,
    Listening,
    Connected,
    Error,
    Parked
}
