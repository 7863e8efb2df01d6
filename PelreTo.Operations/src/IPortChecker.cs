namespace PelreTo.Operations;

/// <summary>
/// Availability status for a port.
/// </summary>
public enum PortAvailability
{
    /// <summary>Port is not in use.</summary>
    Available,
    /// <summary>Port is in use by an instance of our application.</summary>
    OwnedByUs,
    /// <summary>Port is in use by another program.</summary>
    OwnedByOther
}

/// <summary>
/// Checks port availability with process-level detail.
/// </summary>
public interface IPortChecker
{
    /// <summary>
    /// Checks if a port is available and returns detailed information.
    /// </summary>
    /// <param name="port">The port number to check.</param>
    /// <returns>Port check result with availability status and owner info.</returns>
    PortCheckResult CheckPortAvailability(int port, int? serviceProcessId = null);

    /// <summary>
    /// Checks if a port is available for use (simple boolean check).
    /// </summary>
    /// <param name="port">The port number to check.</param>
    /// <returns>True if port is available, false otherwise.</returns>
    bool IsPortAvailable(int port);

    /// <summary>
    /// Checks if a port is available (excluding a specific process, e.g., the PelreTo service).
    /// </summary>
    bool IsPortAvailableForService(int port, int serviceProcessId);

    /// <summary>
    /// Scans a range of ports and returns availability for each.
    /// </summary>
    Dictionary<int, bool> ScanPortRange(int startPort, int endPort);

    /// <summary>
    /// Finds the first available port starting from preferredPort,
    /// trying preferredPort+1, preferredPort+2, etc.
    /// </summary>
    int FindFreePort(int preferredPort = 0);
}
