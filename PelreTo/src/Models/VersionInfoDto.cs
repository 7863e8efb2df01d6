/*
 * Immutable record pairing an installed version string with a required one; either may be null.
 */
namespace PelreTo.Models;

public record VersionInfoDto
{
    public string? InstalledVersion { get; init; }
    public string? RequiredVersion { get; init; }
}
