/*
 * Immutable request and summary records for backups, password changes and order and test-mapping
 * diagnostics; every property is init-only, so values are fixed once an instance is built.
 */
using PelreTo.LisLayer.Models;
using PelreTo.Models;

namespace PelreTo.DTOs;

public record CreateBackupRequest
{
    /// <summary>
    /// Defaults to an empty string, so an omitted note is never null.
    /// </summary>
    public string Note { get; init; } = "";
}

public record RestoreBackupRequest
{
    public string FilePath { get; init; } = "";
}

public record DestinationRestoreRequest
{
    public string FileName { get; init; } = "";
}

public record ChangeOwnPasswordRequest
{
    public string CurrentPassword { get; init; } = "";
    public string NewPassword { get; init; } = "";
}

public record DiagnoseOrderFieldsRequest
{
    /// <summary>
    /// The null-forgiving default means an instance built without this property holds null despite
    /// the non-nullable type.
    /// </summary>
    public LisOrder Order { get; init; } = null!;
    public string RawResponseBody { get; init; } = null!;
}

public record DiagnoseTestMappingsRequest
{
    public List<string> LisTestIds { get; init; } = null!;
    /// <summary>
    /// Both ids are nullable, so either may be left unset.
    /// </summary>
    public int? SupportedDeviceId { get; init; }
    public int? TestListId { get; init; }
}

public record FieldDiagnosticsSummaryRequest
{
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<FieldDiagnostic> Diagnostics { get; init; } = [];
}

public record TestDiagnosticsSummaryRequest
{
    public List<TestDiagnostic> Diagnostics { get; init; } = [];
}

public record TestMappingSummary
{
    public int Total { get; init; }
    public int Mapped { get; init; }
    public int Unmapped { get; init; }
    public int EmptyIds { get; init; }
}

public record FieldMappingSummary
{
    public int TotalIssues { get; init; }
    public int NoMappings { get; init; }
    public int EmptyValues { get; init; }
    public int FieldNotFound { get; init; }
    public int RawUnavailable { get; init; }
    public string SummaryText { get; init; } = "";
}
