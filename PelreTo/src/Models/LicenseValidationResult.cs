using System.Collections.Generic;
using PelreTo.Enums.UI;

namespace PelreTo.Models;

/// <summary>
/// Outcome of a licence check, local or against the licence server. Message is in the local
/// language, MessageEn in English.
/// </summary>
public record LicenseValidationResult
{
    public bool Valid { get; init; }
    public LicenseErrorType? ErrorType { get; init; }
    public ReassignmentInfoDto? ReassignmentInfo { get; init; }
    public VersionInfoDto? VersionInfo { get; init; }
    public string? Message { get; init; }
    public string? MessageEn { get; init; }
    public LicenseInfoDto? LicenseInfo { get; init; }
    public bool HasStoredKey { get; init; }
    public bool OverflowDetected { get; init; }
    public List<OverflowDeviceInfo>? OverflowDevices { get; init; }
}

public record LicenseInfoDto
{
    /// <summary>
    /// Masked key (first and last four characters shown).
    /// </summary>
    public string? LicenseKey { get; init; }
    public string? ExpirationDate { get; init; }
}

public record ReassignmentInfoDto
{
    public int WaitHours { get; init; }
    public int RemainingSeconds { get; init; }
    public string? NextAllowedAt { get; init; }
    public string? Reason { get; init; }
}
