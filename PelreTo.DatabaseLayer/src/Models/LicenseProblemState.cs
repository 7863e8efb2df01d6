/*
 * Mutable description of a license problem: type defaults to "none", optional message and
 * metadata, creation time in UTC.
 */
namespace PelreTo.DatabaseLayer.Models;

public class LicenseProblemState
{
    public string ProblemType { get; set; } = "none";
    public string? Message { get; set; }
    public Dictionary<string, string?>? Metadata { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
