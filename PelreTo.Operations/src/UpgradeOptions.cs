namespace PelreTo.Operations;

/// <summary>
/// Options for PelreTo Server upgrade.
/// </summary>
public record UpgradeOptions(
    string? SourcePath = null,
    string? InstallDir = null,
    string? ServiceName = null,
    string? Version = null,
    bool DesktopShortcut = true,
    bool StartMenuShortcut = true);
