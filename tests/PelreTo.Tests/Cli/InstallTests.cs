/*
 * Runs one install life cycle against the real host as a single test, with the steps in a fixed
 * order: install, service control, sync, upgrade, then uninstall. Each step relies on what the one
 * before left installed. The checks compare the CLI's stdout and its --result-file JSON with the
 * host itself: the unit file, the shared config, iptables, the desktop entry and an HTTP probe of
 * /health. If the unit file still exists at the end, finally runs uninstall again so a failed
 * assertion doesn't leave the service installed.
 */
using System.Text.Json.Nodes;
using static PelreTo.Tests.Cli.CliRunner;

namespace PelreTo.Tests.Cli;

/// <summary>
/// The install life cycle as root against the built service (PelreTo.Service/bin), with the
/// stubs/systemctl stand-in first on PATH and the real iptables. The unit goes to
/// /etc/systemd/system/pelreto.service and the user pelreto is created; uninstall takes both away.
/// </summary>
public class InstallTests
{
    private const string Unit = "/etc/systemd/system/pelreto.service";

    [Fact]
    public void InstallRunsTheServiceAndServiceSyncUpgradeAndUninstallOperateIt()
    {
        TestEnv.FreshDataDir();
        // The same free port is expected in the result file, the shared config, the firewall rule
        // and the /health probe.
        var port = LocalServer.FreePort();
        var installDir = Path.Combine(DataDir, "opt", "pelreto");
        var home = Path.Combine(DataDir, "home");
        var env = new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = Path.Combine(home, "share") };
        var result = Path.Combine(DataDir, "result.json");
        try
        {
            var install = Run(env, "install", "--source-path", ServiceBuildOutput(), "--port", port.ToString(),
                "--install-dir", installDir, "--result-file", result);
            Assert.True(install.ExitCode == 0, install.Out + install.Err);
            // install writes its outcome as JSON to the --result-file path, and data.port must
            // echo the requested port.
            Assert.Equal(port, (int)ResultFile(result)["data"]!["port"]!);
            // The health check answers; behind the licence check the background service stays paused.
            Assert.Contains("\"step\":\"health_check\",\"status\":\"warning\"", install.Out);
            Assert.Contains($"WorkingDirectory={installDir}", File.ReadAllText(Unit));
            Assert.Contains($"\"Url\": \"http://0.0.0.0:{port}\"", File.ReadAllText(SharedConfig));
            Assert.Contains($"PelreTo - Port {port}", LocalServer.Tool("iptables", "-S", "INPUT").Out);
            Assert.True(File.Exists(Path.Combine(home, "share", "applications", "pelreto.desktop")));
            Assert.True(Health(port));

            var status = Run("service", "status").Json["data"]!;
            Assert.Equal("active", (string?)status["status"]);
            Assert.True((int)status["processId"]! > 0);
            Assert.Equal(0, Run("service", "stop").ExitCode);
            Assert.Equal("inactive", (string?)Run("service", "status").Json["data"]!["status"]);
            Assert.Equal(0, Run("service", "start").ExitCode);
            Assert.Equal(0, Run("service", "restart").ExitCode);
            Assert.Equal("active", (string?)Run("service", "status").Json["data"]!["status"]);

            // sync writes the given version string to .version in the install folder.
            Assert.Equal(0, Run("sync", "--install-dir", installDir, "--version", "2.0.1").ExitCode);
            Assert.Equal("2.0.1", File.ReadAllText(Path.Combine(installDir, ".version")));

            var upgrade = Run(env, "upgrade", "--source-path", ServiceBuildOutput(), "--install-dir", installDir, "--result-file", result);
            Assert.True(upgrade.ExitCode == 0, upgrade.Out + upgrade.Err);
            // upgrade rewrites .version with the build's own version, replacing the 2.0.1 that
            // sync left, and keeps the port in the install folder's appsettings.json.
            Assert.Equal(TestEnv.AppVersion.ToString(), File.ReadAllText(Path.Combine(installDir, ".version")));
            Assert.Contains($"http://0.0.0.0:{port}", File.ReadAllText(Path.Combine(installDir, "appsettings.json")));
            Assert.True(Health(port));

            var uninstall = Run(env, "uninstall", "--install-dir", installDir);
            Assert.True(uninstall.ExitCode == 0, uninstall.Out + uninstall.Err);
            Assert.False(File.Exists(Unit));
            Assert.False(Directory.Exists(installDir));
            Assert.DoesNotContain($"PelreTo - Port {port}", LocalServer.Tool("iptables", "-S", "INPUT").Out);
            // id exits nonzero once the pelreto account is gone.
            Assert.NotEqual(0, LocalServer.Tool("id", "pelreto").ExitCode);
            Assert.False(Health(port));
        }
        finally
        {
            if (File.Exists(Unit))
                Run(env, "uninstall", "--install-dir", installDir);
        }
    }

    private static JsonNode ResultFile(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    private static bool Health(int port)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            // .Result wraps connection errors and the 10-second timeout in AggregateException,
            // which Health turns into false; a non-success status also gives false.
            return client.GetAsync($"http://127.0.0.1:{port}/health").Result.IsSuccessStatusCode;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    /// <summary>The service's build output (the tests build PelreTo.Service beside them).</summary>
    private static string ServiceBuildOutput()
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory);
        // The test output folder is bin/<configuration>/<framework>, and its parent's name and its
        // own name pick the matching folder under PelreTo.Service/bin.
        return Path.Combine(LocalServer.RepoRoot, "PelreTo.Service", "bin", testOutput.Parent!.Name, testOutput.Name);
    }
}
