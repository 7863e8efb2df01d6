using PelreTo.Models;

namespace PelreTo.DTOs;

/// <summary>
/// Response for test mapping diagnostics (Phase 1.5)
/// </summary>
public record DiagnoseTestMappingsResponse
{
    /// <summary>
    /// Diagnostic information for each test
    /// </summary>
    public List<TestDiagnostic> Diagnostics { get; init; } = new();

    /// <summary>
    /// Summary statistics
    /// </summary>
    public TestMappingSummary Summary { get; init; } = new();
}

/// <summary>
/// Response for order field mapping diagnostics (Phase 1.5)
/// </summary>
public record DiagnoseOrderFieldsResponse
{
    /// <summary>
    /// Diagnostic information for each order field
    /// </summary>
    public List<FieldDiagnostic> Diagnostics { get; init; } = new();

    /// <summary>
    /// Summary statistics
    /// </summary>
    public FieldMappingSummary Summary { get; init; } = new();
}

/// <summary>
/// Test data with mapping status for UI display
/// </summary>
public record TestDisplayRowDto
{
    /// <summary>
    /// LIS Test ID (primary identifier)
    /// </summary>
    public string LisTestId { get; init; } = "";

    /// <summary>
    /// LIS NUMBER - Used to identify device test from LIS
    /// </summary>
    public string LisCode { get; init; } = "";

    /// <summary>
    /// LIS test name
    /// </summary>
    public string LisTestName { get; init; } = "";

    /// <summary>
    /// Host code (if mapped)
    /// </summary>
    public string HostCode { get; init; } = "";

    /// <summary>
    /// Device name from TEST_LIST (if mapped)
    /// </summary>
    public string TestListName { get; init; } = "";

    /// <summary>
    /// Device name from DEVICE_LIST (if mapped)
    /// </summary>
    public string DeviceName { get; init; } = "";

    /// <summary>
    /// Whether test is mapped
    /// </summary>
    public bool IsMapped { get; init; }

    /// <summary>
    /// Mapping status: Mapped, NotMapped, DeviceNotConfigured
    /// </summary>
    public string MappingStatus { get; init; } = "";
}
