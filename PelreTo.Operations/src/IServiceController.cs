namespace PelreTo.Operations;

/// <summary>
/// Platform-specific service control operations.
/// </summary>
public interface IServiceController
{
    /// <summary>
    /// Starts the specified service.
    /// </summary>
    /// <param name="serviceName">Service name (optional, uses default if not provided).</param>
    /// <returns>True if successful.</returns>
    bool Start(string? serviceName = null);

    /// <summary>
    /// Stops the specified service.
    /// </summary>
    /// <param name="serviceName">Service name (optional, uses default if not provided).</param>
    /// <returns>True if successful.</returns>
    bool Stop(string? serviceName = null);

    /// <summary>
    /// Restarts the specified service.
    /// </summary>
    /// <param name="serviceName">Service name (optional, uses default if not provided).</param>
    /// <returns>True if successful.</returns>
    bool Restart(string? serviceName = null);

    /// <summary>
    /// Gets the status of the specified service.
    /// </summary>
    /// <param name="serviceName">Service name (optional, uses default if not provided).</param>
    /// <returns>Service status information.</returns>
    ServiceStatusInfo GetStatus(string? serviceName = null);

    /// <summary>
    /// Creates a Windows/Linux service.
    /// </summary>
    bool CreateService(string exePath, string serviceName, string displayName, string startType);

    /// <summary>
    /// Deletes a Windows/Linux service.
    /// </summary>
    bool DeleteService(string serviceName);

    /// <summary>
    /// Configures failure recovery options for a service.
    /// On Linux: relies on the restart policy of the systemd unit.
    /// </summary>
    /// <param name="serviceName">Service name to configure.</param>
    /// <returns>True if recovery options were configured successfully.</returns>
    bool ConfigureFailureRecovery(string serviceName);
}
