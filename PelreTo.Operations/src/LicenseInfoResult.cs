namespace PelreTo.Operations;

/// <summary>
/// License information result.
/// </summary>
public record LicenseInfoResult(
    string? LicenseKey,
    string? ExpirationDate);
