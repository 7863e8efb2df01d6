/*
 * Event argument types for evaluator text, manual sample requests, monitor messages and
 * name-translation upload counts.
 */
namespace PelreTo.Models.AppEventArgs
{
    /// <summary>
    /// The file name defaults to an empty string when it is omitted.
    /// </summary>
    public class EvaluatorMessageEventArgs(string message, string fileName = "") : EventArgs
    {
        public string Message { get; set; } = message;
        public string FileName { get; set; } = fileName;
    }

    public class ManualMessageEventArgs : EventArgs
    {
        public int Device { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public string[] SampleNumber { get; set; } = [];
    }

    public class MonitorMessageEventArgs : EventArgs
    {
        public PelreTo.Models.Monitoring.MonitorMessage Message { get; set; }

        /// <summary>
        /// Wraps plain text in an INFO MonitorMessage stamped with local time, leaving the device
        /// name and session id empty.
        /// </summary>
        public MonitorMessageEventArgs(string message)
        {
            Message = new PelreTo.Models.Monitoring.MonitorMessage
            {
                Type = PelreTo.Models.Monitoring.MonitorMessageType.INFO,
                Message = message,
                DeviceName = "",
                SessionId = "",
                Timestamp = DateTime.Now
            };
        }

        public MonitorMessageEventArgs(PelreTo.Models.Monitoring.MonitorMessage message)
        {
            Message = message;
        }
    }

    public class NameTranslationUploadEventArgs(int totalUploaded) : EventArgs
    {
        public int TotalUploaded { get; set; } = totalUploaded;
    }
}
