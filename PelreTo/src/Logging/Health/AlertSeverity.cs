using PelreTo.Enums.Logging;

namespace PelreTo.Logging.Health;

/// <summary>
/// Severity levels for log health alerts.
/// </summary>
public enum AlertSeverity
{
    /// <summary>
    /// Healthy is the first member and therefore the default value.
    /// </summary>
    Healthy,
    Warning,
    Critical,
    Unknown
}
