namespace PelreTo.Operations;

/// <summary>
/// Options for PelreTo Server installation.
/// </summary>
public record InstallOptions(
    int? Port = null,
    string? InstallDir = null,
    string? SourcePath = null,
    string? ServiceName = null,
    string? Version = null,
    bool DesktopShortcut = true,
    bool StartMenuShortcut = true);
