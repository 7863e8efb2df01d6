namespace PelreTo.LisLayer.Exceptions;

/// <summary>
/// Base for LIS errors, giving one detailed and one short rendering.
/// </summary>
public abstract class LISConnectionException : Exception
{
    protected LISConnectionException(string message) : base(message) { }
    protected LISConnectionException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// Returns a log-friendly message with technical details
    /// </summary>
    public abstract string ToLogString();

    /// <summary>
    /// Returns a monitor-message (live log)-friendly message with technical details
    /// </summary>
    public abstract string ToMonitorMessage();
}
