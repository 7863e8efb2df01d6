namespace PelreTo.Models.DeviceTypes;

/// <summary>
/// Kind of file picked up by a file-based device monitor.
/// </summary>
public enum FileMonitorMessageType
{
    /// <summary>
    /// Result is the first member and therefore the default kind.
    /// </summary>
    Result,
    Query
}
