/*
 * Immutable record holding two optional strings, install directory and version, each null by
 * default.
 */
namespace PelreTo.Operations;

public record SyncOptions(
    string? InstallDir = null,
    string? Version    = null);
