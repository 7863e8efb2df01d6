namespace PelreTo.Operations;

/// <summary>
/// Web UI build and deployment management.
/// </summary>
public interface IWebUiManager
{
    /// <summary>
    /// A null path leaves the choice of source or target location to the implementation.
    /// </summary>
    Task<WebUiBuildResult> BuildAsync(string? sourcePath = null);
    Task<WebUiDeployResult> DeployAsync(string? targetPath = null, string? sourcePath = null);
    WebUiStatusResult GetStatus(string? sourcePath = null);
}
