namespace PelreTo.Enums.Protocol;

/// <summary>
/// Explicit values. Server is 0 and therefore the default.
/// </summary>
public enum ConnectionMode
{
    /// <summary>
    /// PelreTo listens on a port; LIS initiates TCP connection
    /// </summary>
    Server = 0,

    /// <summary>
    /// PelreTo initiates TCP connection to LIS (reverse direction)
    /// </summary>
    Client = 1
}
