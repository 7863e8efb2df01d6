namespace PelreTo.Operations;

/// <summary>
/// Result of an install operation.
/// </summary>
public record InstallResult(
    bool Success,
    string Message,
    string? Error = null,
    string? InstallPath = null,
    int ExitCode = 0,
    int? Port = null);
