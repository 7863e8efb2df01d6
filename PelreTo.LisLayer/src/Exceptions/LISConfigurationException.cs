/*
 * Exception for LIS configuration failures, such as a failed settings save; the log form adds the
 * inner exception's message and stack trace, while the monitor form shows only the message.
 */
namespace PelreTo.LisLayer.Exceptions;

public class LISConfigurationException : LISConnectionException
{
    public LISConfigurationException(string message) : base(message) { }
    public LISConfigurationException(string message, Exception innerException) : base(message, innerException) { }

    public override string ToLogString()
    {
        var logMessage = $"LIS Configuration Error: {Message}";

        if (InnerException != null)
        {
            logMessage += $"\nInner Exception: {InnerException.Message}";
            logMessage += $"\nStack Trace: {InnerException.StackTrace}";
        }

        return logMessage;
    }

    public override string ToMonitorMessage()
    {
        return $"LIS Configuration Error: {Message}";
    }
}
