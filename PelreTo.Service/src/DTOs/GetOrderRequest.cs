/*
 * Immutable request record with sample number, device and session identifiers, and two flags that
 * default to false.
 */
namespace PelreTo.DTOs
{
    public record GetOrderRequest
    {
        public string SampleNumber { get; init; } = "";
        public bool AllTests { get; init; } = false;
        public string DeviceName { get; init; } = "";
        public string SessionId { get; init; } = "";
        public bool RunFieldDiagnostics { get; init; } = false;
    }
}
