using System.Diagnostics;

namespace PelreTo.Operations;

/// <summary>
/// Builds the web front end with npm and copies its output to a site folder; a build reports the
/// output path of the source tree it built, which a deploy of the same tree then reads.
/// </summary>
public class WebUiManager : IWebUiManager
{
 private readonly string _defaultWebSourcePath;
 private readonly string _defaultWwwrootPath;

 public WebUiManager(string defaultWebSourcePath, string defaultWwwrootPath)
 {
  _defaultWebSourcePath = defaultWebSourcePath;
  _defaultWwwrootPath = defaultWwwrootPath;
 }

 /// <summary>
 /// Steps run in order and stop at the first failure, each with its own error code; a missing
 /// source folder or package.json fails before any process starts.
 /// </summary>
 public async Task<WebUiBuildResult> BuildAsync(string? sourcePath = null)
 {
  var webDir = ResolveWebSourcePath(sourcePath);
  if (!Directory.Exists(webDir))
   return new WebUiBuildResult(false, $"Web source directory not found: {webDir}", null, "source_not_found");

  // Check for package.json
  if (!File.Exists(Path.Combine(webDir, "package.json")))
   return new WebUiBuildResult(false, $"package.json not found in: {webDir}", null, "package_json_missing");

  // Check for Node.js
  var (nodeOk, _) = await RunProcessAsync("node", "--version", webDir, 30000);
  if (!nodeOk)
   return new WebUiBuildResult(false, "Node.js is not installed or not in PATH", null, "node_not_found");

  // npm ci
  var (ciOk, ciOut) = await RunProcessAsync("npm", "ci", webDir, 120000);
  if (!ciOk)
   return new WebUiBuildResult(false, $"npm ci failed: {ciOut}", null, "npm_ci_failed");

  // npm run build
  var (buildOk, buildOut) = await RunProcessAsync("npm", "run build", webDir, 180000);
  if (!buildOk)
   return new WebUiBuildResult(false, $"npm run build failed: {buildOut}", null, "build_failed");

  // The build output location is not read from the project: it is where the web project's own
  // build writes it, beside the source as the default layout places it.
  return new WebUiBuildResult(true, "WebUI build completed successfully", ResolveOutputPath(sourcePath));
 }

 /// <summary>
 /// Deploy only copies; it never builds, so it fails until the build output folder exists.
 /// </summary>
 public async Task<WebUiDeployResult> DeployAsync(string? targetPath = null, string? sourcePath = null)
 {
  var wwwrootSource = ResolveOutputPath(sourcePath);
  if (!Directory.Exists(wwwrootSource))
   return new WebUiDeployResult(false, $"Build output not found: {wwwrootSource}. Run 'webui build' first.", null, "build_output_missing");

  var target = ResolveTargetPath(targetPath);
  // Deploying the output onto itself would delete it before the copy.
  if (string.Equals(Path.GetFullPath(target).TrimEnd('/'), Path.GetFullPath(wwwrootSource).TrimEnd('/'), StringComparison.Ordinal))
   return new WebUiDeployResult(false, $"Target is the build output itself: {target}. Give --target-path.", null, "target_is_source");

  // Ensure target parent exists
  var parent = Path.GetDirectoryName(target);
  if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
   Directory.CreateDirectory(parent);

  // The target is deleted and recopied so files dropped from a newer build do not linger.
  await Task.Run(() =>
  {
   if (Directory.Exists(target))
    Directory.Delete(target, true);
   CopyDirectory(wwwrootSource, target);
  });

  var files = Directory.GetFiles(target, "*", SearchOption.AllDirectories);
  return new WebUiDeployResult(true, $"Deployed {files.Length} files to: {target}", target);
 }

 public WebUiStatusResult GetStatus(string? sourcePath = null)
 {
  var (nodeOk, nodeVer) = GetNodeJsInfo();
  var wwwroot = ResolveOutputPath(sourcePath);
  var wwwrootExists = Directory.Exists(wwwroot);
  var count = 0;
  if (wwwrootExists)
   count = Directory.GetFiles(wwwroot, "*", SearchOption.AllDirectories).Length;

  // Counts as built only when the folder exists and holds at least one file.
  return new WebUiStatusResult(wwwrootExists && count > 0, nodeOk, nodeVer, wwwroot, count);
 }

 private string ResolveWebSourcePath(string? sourcePath) =>
  !string.IsNullOrWhiteSpace(sourcePath) ? sourcePath : _defaultWebSourcePath;

 /// <summary>
 /// The build output of a source tree: placed relative to it as the default output is to the
 /// default source (Web and the service's wwwroot in one tree).
 /// </summary>
 private string ResolveOutputPath(string? sourcePath) =>
  string.IsNullOrWhiteSpace(sourcePath)
   ? _defaultWwwrootPath
   : Path.GetFullPath(Path.Combine(sourcePath, Path.GetRelativePath(_defaultWebSourcePath, _defaultWwwrootPath)));

 private string ResolveTargetPath(string? targetPath) =>
  !string.IsNullOrWhiteSpace(targetPath) ? targetPath : _defaultWwwrootPath;

 private (bool available, string? version) GetNodeJsInfo()
 {
  try
  {
   var psi = new ProcessStartInfo
   {
    FileName = "node",
    Arguments = "--version",
    RedirectStandardOutput = true,
    RedirectStandardError = true,
    UseShellExecute = false,
    CreateNoWindow = true
   };
   using var p = Process.Start(psi);
   if (p is null) return (false, null);
   var ver = p.StandardOutput.ReadToEnd();
   // The wait is bounded at 5000 ms; reading ExitCode of a process still running throws, which the
   // catch turns into unavailable.
   p.WaitForExit(5000);
   return p.ExitCode == 0 ? (true, ver.Trim()) : (false, null);
  }
  catch { return (false, null); }
 }

 private static async Task<(bool success, string? output)> RunProcessAsync(string fileName, string arguments, string workingDir, int timeoutMs = 30000)
 {
  try
  {
   var psi = new ProcessStartInfo
   {
    FileName = fileName,
    Arguments = arguments,
    WorkingDirectory = workingDir,
    RedirectStandardOutput = true,
    RedirectStandardError = true,
    UseShellExecute = false,
    CreateNoWindow = true
   };
   using var process = Process.Start(psi);
   if (process is null) return (false, "Failed to start process");

   // Both streams are read before waiting so a full pipe buffer cannot stall the child while it
   // waits to exit.
   var stdoutTask = process.StandardOutput.ReadToEndAsync();
   var stderrTask = process.StandardError.ReadToEndAsync();

   using var cts = new CancellationTokenSource(timeoutMs);
   // On timeout the child and its children (npm runs its scripts in a shell) are killed.
   try { await process.WaitForExitAsync(cts.Token); }
   catch (OperationCanceledException)
   {
    try { process.Kill(entireProcessTree: true); } catch { }
    return (false, $"Process timed out after {timeoutMs}ms");
   }

   await stdoutTask;
   var stderr = await stderrTask;

   // Success returns no output; failure returns stderr, or the exit code when stderr is blank.
   return process.ExitCode == 0 ? (true, null) : (false, string.IsNullOrWhiteSpace(stderr) ? $"Exit code: {process.ExitCode}" : stderr);
  }
  catch (TimeoutException) { return (false, $"Process timed out after {timeoutMs}ms"); }
  catch (Exception ex) { return (false, ex.Message); }
 }

 /// <summary>
 /// Recursive copy that overwrites existing files; an empty source still creates the destination
 /// folder.
 /// </summary>
 private static void CopyDirectory(string sourceDir, string destinationDir)
 {
  Directory.CreateDirectory(destinationDir);
  foreach (var file in Directory.GetFiles(sourceDir))
  {
   var destFile = Path.Combine(destinationDir, Path.GetFileName(file));
   File.Copy(file, destFile, overwrite: true);
  }
  foreach (var dir in Directory.GetDirectories(sourceDir))
  {
   var destDir = Path.Combine(destinationDir, Path.GetFileName(dir));
   CopyDirectory(dir, destDir);
  }
 }
}
