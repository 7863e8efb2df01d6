namespace PelreTo.BackupLayer.Drivers;

/// <summary>State of the device flow's poll phase.</summary>
public enum GoogleDeviceFlowStatus
{
    Pending,

    /// <summary>
    /// The server asked for a longer interval between polls.
    /// </summary>
    SlowDown,

    Completed,

    AccessDenied,

    Expired,

    Error
}
