namespace PelreTo.Operations;

#region Public Records

/// <summary>
/// Represents the health status of the BackgroundService component.
/// </summary>
/// <param name="Status">The health status.</param>
/// <param name="Message">A descriptive message about the BackgroundService state.</param>
/// <param name="LastAliveSecondsAgo">How many seconds ago the BackgroundService was last seen alive.</param>
/// <param name="DeviceCount">The number of devices.</param>
public record BackgroundServiceComponentHealth(
    string Status,
    string Message,
    int LastAliveSecondsAgo,
    int DeviceCount);

/// <summary>
/// Represents the health status of the Web API component.
/// </summary>
/// <param name="Status">The health status.</param>
/// <param name="Message">A descriptive message about the Web API state.</param>
/// <param name="ThreadPoolUtilization">The thread pool utilization.</param>
public record WebApiComponentHealth(
    string Status,
    string Message,
    int ThreadPoolUtilization);

/// <summary>
/// Represents the health status of the license.
/// </summary>
/// <param name="Status">The health status.</param>
/// <param name="Message">A descriptive message about the license state.</param>
/// <param name="Expiry">The license expiry date as text.</param>
public record LicenseComponentHealth(
    string Status,
    string Message,
    string Expiry);

/// <summary>
/// Represents the health status of all system components.
/// </summary>
/// <param name="BackgroundService">The health status of the BackgroundService component.</param>
/// <param name="WebApi">The health status of the Web API component.</param>
/// <param name="License">The health status of the license.</param>
public record HealthCheckComponents(
    BackgroundServiceComponentHealth BackgroundService,
    WebApiComponentHealth WebApi,
    LicenseComponentHealth License);

#endregion Public Records
