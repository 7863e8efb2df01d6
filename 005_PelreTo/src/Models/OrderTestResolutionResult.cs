using PelreTo.LisLayer.Models;

namespace PelreTo.Models;

/// <summary>
/// EmptyTestId is kept apart from Unmapped so that a blank ID in the order is not reported as a
/// missing mapping.
/// </summary>
public enum TestDiagnosticStatus
{
    Mapped,
    Unmapped,
    EmptyTestId
}

/// <summary>
/// Diagnostic output for a single LIS test ID → device test mapping.
/// </summary>
public sealed class TestDiagnostic
{
    /// <summary>
    /// The LIS test ID from the order.
    /// </summary>
    public string LisTestId { get; set; } = string.Empty;

    /// <summary>
    /// The device-specific test code (HostCode) it maps to, or null if unmapped.
    /// </summary>
    public string? MappedHostCode { get; set; }

    /// <summary>
    /// The display name of the mapped test, or null if unmapped.
    /// </summary>
    public string? MappedTestName { get; set; }

    /// <summary>
    /// Whether a mapping exists in the database.
    /// </summary>
    public TestDiagnosticStatus Status { get; set; }

    /// <summary>
    /// Returns display text for this test mapping.
    /// </summary>
    public override string ToString()
    {
        // Only Mapped prints the host code. Unmapped and empty IDs get bracketed markers, and any
        // other value falls back to the bare LIS test ID.
        return Status switch
        {
            TestDiagnosticStatus.Mapped => $"{LisTestId} → {MappedHostCode}",
            TestDiagnosticStatus.Unmapped => $"{LisTestId} → [UNMAPPED]",
            TestDiagnosticStatus.EmptyTestId => "[EMPTY TEST ID]",
            _ => LisTestId
        };
    }
}
