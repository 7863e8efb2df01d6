namespace PelreTo.Models.Monitoring;

/// <summary>
/// Monitor message types for different severity levels.
/// </summary>
public enum MonitorMessageType
{
    /// <summary>
    /// INFO is the first member and therefore the default value.
    /// </summary>
    INFO,
    WARNING,
    ERROR
}
