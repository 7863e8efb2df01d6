namespace PelreTo.Operations;

/// <summary>
/// Options for PelreTo Server uninstallation.
/// </summary>
public record UninstallOptions(
    string? InstallDir = null,
    string? ServiceName = null);
