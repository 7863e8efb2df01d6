using PelreTo.Services;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for device monitor message logging and event tracking.
    /// Monitor tracks session state changes without logging to permanent storage.
    /// </summary>
    public interface IMonitorFacade
    {
        /// <summary>
        /// Event raised when a batch of monitor messages is ready to be displayed.
        /// </summary>
        event EventHandler<MonitorMessageBatchEventArgs> OnMonitorMessageBatch;

        /// <summary>
        /// Logs an informational monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogInfo(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs a success monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogSuccess(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs an error monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogError(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs a warning monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogWarning(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs a device communication monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogDevice(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs a LIS-related monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogLIS(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);

        /// <summary>
        /// Logs a session lifecycle monitor event.
        /// </summary>
        /// <param name="deviceName">Device name generating the event.</param>
        /// <param name="message">Monitor event message.</param>
        /// <param name="sessionId">Optional session identifier.</param>
        /// <param name="metadata">Optional metadata dictionary.</param>
        void LogSession(string deviceName, string message, string sessionId = "",
            Dictionary<string, string>? metadata = null);
    }
}
