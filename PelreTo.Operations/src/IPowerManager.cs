namespace PelreTo.Operations;

/// <summary>
/// Platform-specific power management operations.
/// </summary>
public interface IPowerManager
{
    /// <summary>
    /// Prevents the system from sleeping by inhibiting power management.
    /// </summary>
    /// <returns>True if successful.</returns>
    bool PreventSleep();

    /// <summary>
    /// Allows the system to sleep by removing sleep inhibition.
    /// </summary>
    /// <returns>True if successful.</returns>
    bool AllowSleep();

    /// <summary>
    /// Gets the current power management status.
    /// </summary>
    /// <returns>Power status information.</returns>
    PowerStatusInfo GetStatus();
}
