/*
 * Carries one health alert: its severity, the metric checked, the measured value and threshold as
 * strings with a unit, and a message.
 */
namespace PelreTo.Logging.Health
{
    public class AlertResult
    {
        public AlertSeverity Severity { get; init; }
        public string Metric { get; init; } = "";
        public string Value { get; init; } = "";
        public string Threshold { get; init; } = "";
        public string Unit { get; init; } = "";
        public string Message { get; init; } = "";
    }
}
