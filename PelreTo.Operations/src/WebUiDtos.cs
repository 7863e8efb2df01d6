/*
 * Result records for web UI build, deploy and status checks; omitted optional fields default to
 * null or zero.
 */
namespace PelreTo.Operations;

public record WebUiBuildResult(bool Success, string Message, string OutputPath = null, string Error = null);
public record WebUiDeployResult(bool Success, string Message, string TargetPath = null, string Error = null);
public record WebUiStatusResult(bool IsDeployed, bool NodeJsAvailable, string NodeJsVersion = null, string WwwrootPath = null, int FileCount = 0);
