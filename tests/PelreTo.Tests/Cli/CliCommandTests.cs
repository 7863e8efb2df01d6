/*
 * Drives the built pelreto-cli end to end through CliRunner.Run, one child process per command,
 * and checks exit codes, JSON on stdout or stderr, and what the command left on disk, in iptables,
 * in user accounts or in running processes. Each test begins with TestEnv.FreshDataDir or
 * FreshDatabase, so the shared config and database in the data folder start anew. Some tests
 * prepare state in-process through facades such as BackupFacade before invoking the CLI, so both
 * sides must work on the same files. Tests that change the host, such as iptables rules or a
 * service user, undo it in a finally block. Across these tests, exit 0 means success, 1 a negative
 * check or a rejected input, 4 a refused config set and 5 missing permissions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Facades.Implementations;
using PelreTo.Models;
using static PelreTo.Tests.Cli.CliRunner;

namespace PelreTo.Tests.Cli;

public class CliCommandTests
{
    [Fact]
    public void ConfigSetGetAndListWorkOnTheSharedConfig()
    {
        TestEnv.FreshDataDir();

        // set takes a dotted path. The value is then read back three ways: through get
        // (data.value), through list in text form, and straight from the file, which shows that
        // set writes SharedConfig itself.
        Assert.Equal(0, Run("config", "set", "WebApi.Url", "http://0.0.0.0:3344").ExitCode);

        Assert.Equal("http://0.0.0.0:3344", (string?)Run("config", "get", "WebApi.Url").Json["data"]!["value"]);
        var list = Run("config", "list", "--format", "text");
        Assert.Contains("WebApi.Url = http://0.0.0.0:3344", list.Out);
        // Default = Information is listed although this test never set it, so list reports keys
        // the config already holds besides the one just written.
        Assert.Contains("Logging.LogLevel.Default = Information", list.Out);
        Assert.Contains("3344", File.ReadAllText(SharedConfig));
    }

    [Fact]
    public void ConfigRefusesAKeyWithoutParentAndColonKeysReachNestedNames()
    {
        TestEnv.FreshDataDir();

        // NoSuchSection is not in the config, so the dotted form has no parent to put Key under;
        // the CLI exits 4 with set_failed as a JSON error on stderr.
        var missing = Run("config", "set", "NoSuchSection.Key", "x");
        Assert.Equal(4, missing.ExitCode);
        Assert.Equal("set_failed", (string?)missing.ErrJson["error"]);

        // The IConfiguration form reaches a name with dots, and the file stays loadable by the
        // service's configuration (no duplicate flat key).
        Assert.Equal(0, Run("config", "set", "Logging:LogLevel:Microsoft.AspNetCore", "Debug").ExitCode);
        // Reading the file back with ConfigurationBuilder rather than the CLI checks two things:
        // Microsoft.AspNetCore landed as one name under Logging:LogLevel, and its sibling Default
        // survived the write.
        var configuration = new ConfigurationBuilder().AddJsonFile(SharedConfig).Build();
        Assert.Equal("Debug", configuration["Logging:LogLevel:Microsoft.AspNetCore"]);
        Assert.Equal("Information", configuration["Logging:LogLevel:Default"]);
    }

    [Fact]
    public void PortCommandsSeeAPortTheTestHoldsOpen()
    {
        TestEnv.FreshDataDir();
        // Port 0 lets the OS pick a free loopback port. Holding the listener open keeps that port
        // busy for all three CLI runs, and using closes it at the end.
        using var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        var port = ((IPEndPoint)held.LocalEndpoint).Port;

        // check answers exit 1 together with available false when the port is taken.
        var check = Run("port", "check", port.ToString());
        Assert.Equal(1, check.ExitCode);
        Assert.False((bool)check.Json["data"]!["available"]!);

        // scan takes start-end, so a held port 40000 gives the argument 40000-40001, and 40000
        // must be missing from availablePorts.
        var scan = Run("port", "scan", $"{port}-{port + 1}").Json["data"]!;
        Assert.DoesNotContain(port, scan["availablePorts"]!.AsArray().Select(p => (int)p!));

        // find-free passes over the busy preferred port and returns a higher one, so free > port
        // holds even if port+1 is taken too.
        var free = (int)Run("port", "find-free", "--preferred", port.ToString()).Json["data"]!["port"]!;
        Assert.True(free > port);
    }

    [Fact]
    public void BackupValidateJudgesBackupsAndRestorePutsTheDatabaseBack()
    {
        // FreshDatabase rather than FreshDataDir, since both the Marker setting and the backup
        // need a database.
        TestEnv.FreshDatabase();
        var backups = new BackupFacade();
        backups.InitializeBackupSettings();
        // Marker is written as before, captured in the backup, then changed to after, so reading
        // before after the restore proves the database was replaced.
        TestEnv.SetSetting("Marker", "before");
        var backup = backups.CreateBackup(BackupType.Manual, "cli");
        Assert.True(backup.Success, backup.ErrorMessage);
        TestEnv.SetSetting("Marker", "after");
        // A .zip name with plain-text content makes validate judge the archive's content, not its
        // extension.
        var broken = Path.Combine(DataDir, "broken.zip");
        File.WriteAllText(broken, "not a backup");

        var good = Run("backup", "validate", "--path", backup.BackupPath);
        Assert.Equal(0, good.ExitCode);
        Assert.True((bool)good.Json["data"]!["valid"]!);
        var bad = Run("backup", "validate", "--path", broken);
        Assert.Equal(1, bad.ExitCode);
        Assert.Equal("invalid_zip", (string?)bad.ErrJson["error"]);

        var restore = Run("restore", "--from", backup.BackupPath);
        Assert.Equal(0, restore.ExitCode);
        // Clears Microsoft.Data.Sqlite's pooled connections so the next Setting read opens a new
        // connection to the restored file.
        SqliteConnection.ClearAllPools();
        Assert.Equal("before", Setting.GetSettingsByName("Marker").Value);
        // Restore leaves the replaced database beside the new one as database.db.pre-restore.
        Assert.True(File.Exists(Path.Combine(DataDir, "PelreTo", "database.db.pre-restore")));
    }

    [Fact]
    public void FirewallRulesAreAddedListedAndRemovedWithIptables()
    {
        TestEnv.FreshDataDir();
        // name is the PelreTo-prefixed form that add-rule gives by default and that list-rules
        // matches on.
        var port = LocalServer.FreePort();
        var name = $"PelreTo - Port {port}";
        try
        {
            var added = Run("firewall", "add-rule", "--port", port.ToString());
            Assert.Equal(0, added.ExitCode);
            var rules = Run("firewall", "list-rules").Json["data"]!["rules"]!.AsArray();
            Assert.Contains(rules, r => (string?)r!["name"] == name && (int)r["port"]! == port && (bool)r["enabled"]!);
            // Reads the live INPUT chain with iptables -S, so the rule must exist in iptables and
            // not only in the CLI's report.
            Assert.Contains($"--dport {port}", Iptables("-S", "INPUT"));

            // cleanup --force, enable and restart must each exit 0 while a PelreTo rule exists.
            Assert.Equal(0, Run("firewall", "cleanup", "--force").ExitCode);
            Assert.Equal(0, Run("firewall", "enable").ExitCode);
            Assert.Equal(0, Run("firewall", "restart").ExitCode);

            Assert.Equal(0, Run("firewall", "remove-rule", "--name", name).ExitCode);
            Assert.DoesNotContain(Run("firewall", "list-rules").Json["data"]!["rules"]!.AsArray(), r => (string?)r!["name"] == name);
            Assert.DoesNotContain($"--dport {port}", Iptables("-S", "INPUT"));

            // A rule without the PelreTo prefix is not listed, but removed by its own name.
            Assert.Equal(0, Run("firewall", "add-rule", "--port", port.ToString(), "--name", $"Lab {port}").ExitCode);
            Assert.Equal(0, Run("firewall", "remove-rule", "--name", $"Lab {port}").ExitCode);
            Assert.DoesNotContain($"--dport {port}", Iptables("-S", "INPUT"));

            // Inactive rules: a DROP goes with its own target; a REJECT with a match of its own
            // (--syn) can't be removed, and the JSON answer exits 1 too.
            Iptables("-I", "INPUT", "-p", "tcp", "--dport", port.ToString(), "-m", "comment", "--comment", name, "-j", "DROP");
            Iptables("-I", "INPUT", "-p", "tcp", "--dport", port.ToString(), "--syn", "-m", "comment", "--comment", name + " syn", "-j", "REJECT");
            var cleanup = Run("firewall", "cleanup", "--force");
            Assert.Equal(1, cleanup.ExitCode);
            // removed 1 is the DROP rule and failed 1 the --syn REJECT rule; a nonzero failed
            // count turns the exit code into 1.
            Assert.Equal((1, 1), ((int)cleanup.Json["data"]!["removed"]!, (int)cleanup.Json["data"]!["failed"]!));
            Assert.DoesNotContain($"--comment \"{name}\" -j DROP", Iptables("-S", "INPUT"));
        }
        finally
        {
            // Each -S line for this port is turned into a delete: line[2..] drops the leading -A,
            // so "-A INPUT ..." becomes "iptables -D INPUT ...". The trailing space in the filter
            // keeps port 3000 from matching a rule for 30000.
            foreach (var line in Iptables("-S", "INPUT").Split('\n').Where(l => l.Contains($"--dport {port} ")))
                LocalServer.Tool("bash", "-c", "iptables -D" + line[2..]);
        }
    }

    [Fact]
    public void WithNoFirewallToolRootStillRunsTheFirewallCommands()
    {
        TestEnv.FreshDataDir();

        // No ufw, firewall-cmd or iptables on this PATH (they lie in /usr/sbin).
        var list = Run(new Dictionary<string, string> { ["PATH"] = "/usr/bin:/bin" }, "firewall", "list-rules");
        // The env dictionary is applied after StartInfo prepends stubs/, so this PATH drops the
        // stubs as well. With no tool found, list-rules still exits 0 with an empty rules array.
        Assert.Equal(0, list.ExitCode);
        Assert.Empty(list.Json["data"]!["rules"]!.AsArray());
    }

    [Fact]
    public void ServiceUserIsCreatedAndPermissionsChecked()
    {
        TestEnv.FreshDataDir();
        // A random five-digit suffix gives each run its own account name, so an account left by an
        // earlier run doesn't clash; finally removes it with userdel.
        var user = "pelreto-t" + Random.Shared.Next(10000, 99999);
        try
        {
            var created = Run("user", "create-service-user", "--username", user);
            Assert.Equal(0, created.ExitCode);
            Assert.Equal(user, (string?)created.Json["data"]!["username"]);
            // id exits 0 only when the account exists on the host.
            Assert.Equal(0, LocalServer.Tool("id", user).ExitCode);

            var permissions = Run("user", "check-permissions");
            Assert.Equal(0, permissions.ExitCode);
            Assert.True((bool)permissions.Json["data"]!["hasPermissions"]!);

            // Run as nobody (still able to read the checkout wherever it lies), USER and SUDO_USER
            // do not make it root.
            var nobody = LocalServer.Tool("setpriv", "--reuid=nobody", "--regid=nogroup", "--clear-groups", "--inh-caps=+dac_read_search",
                "--ambient-caps=+dac_read_search", "env", "USER=root", "SUDO_USER=root", "dotnet", Path.Combine(AppContext.BaseDirectory, "pelreto-cli.dll"), "user", "check-permissions");
            // setpriv keeps only dac_read_search so dotnet can still read the DLL. Exit 5 and
            // currentUser nobody show the check went by the process's own user while both
            // variables named root.
            Assert.Equal(5, nobody.ExitCode);
            Assert.Contains("\"currentUser\": \"nobody\"", nobody.Out);
        }
        finally
        {
            LocalServer.Tool("userdel", user);
        }
    }

    [Fact]
    public void TheSleepLockOutlivesTheCliUntilAllowSleep()
    {
        TestEnv.FreshDataDir();
        // stubs/systemd-inhibit holds the lock while its command (sleep infinity) runs.
        Assert.Equal(0, Run("power", "prevent-sleep").ExitCode);
        // prevent-sleep stores the inhibitor's process id in sleep-inhibitor.pid. The CLI has
        // already exited here, so a live process at that id shows the lock outlives it.
        var pid = int.Parse(File.ReadAllText(Path.Combine(DataDir, "PelreTo", "sleep-inhibitor.pid")));
        using var inhibitor = Process.GetProcessById(pid);
        Assert.False(inhibitor.HasExited);

        Assert.Equal(0, Run("power", "allow-sleep").ExitCode);
        // allow-sleep must end that process; WaitForExit returns false if it is still running
        // after 10_000 ms.
        Assert.True(inhibitor.WaitForExit(10_000));
    }

    [Fact]
    public void ShortcutsCarryTheConfiguredPort()
    {
        TestEnv.FreshDataDir();
        var home = Directory.CreateDirectory(Path.Combine(DataDir, "home")).FullName;
        // HOME and XDG_DATA_HOME point into the data folder, so the shortcut files are written
        // there and not in the real user's home.
        var env = new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share") };
        var menu = Path.Combine(home, ".local", "share", "applications", "pelreto.desktop");
        var desktop = Path.Combine(home, "Desktop", "pelreto.desktop");
        Assert.Equal(0, Run(env, "config", "set", "WebApi.Url", "http://0.0.0.0:3101").ExitCode);

        Assert.Equal(0, Run(env, "shortcut", "create").ExitCode);
        Assert.Contains("Exec=xdg-open http://localhost:3101", File.ReadAllText(menu));
        Assert.Contains("Exec=xdg-open http://localhost:3101", File.ReadAllText(desktop));

        var installDir = Directory.CreateDirectory(Path.Combine(DataDir, "install")).FullName;
        // The install folder's file keeps 3101, so the 3102 that rebuild writes can only come from
        // the shared config.
        File.WriteAllText(Path.Combine(installDir, "appsettings.json"), """{ "WebApi": { "Url": "http://0.0.0.0:3101" } }""");
        // The shared config wins over the install folder's file, as in the service.
        Assert.Equal(0, Run(env, "config", "set", "WebApi.Url", "http://0.0.0.0:3102").ExitCode);
        Assert.Equal(0, Run(env, "shortcut", "rebuild", "--install-dir", installDir).ExitCode);
        Assert.Contains("Exec=xdg-open http://localhost:3102", File.ReadAllText(menu));
        Assert.Contains("Exec=xdg-open http://localhost:3102", File.ReadAllText(desktop));
    }

    [Fact]
    public void WebUiIsBuiltDeployedAndReportedFromASourceTree()
    {
        TestEnv.FreshDataDir();
        // The source lies at tree/PelreTo/Web so that build.js's ../../PelreTo.Service/wwwroot
        // resolves to tree/PelreTo.Service/wwwroot, the path held in output.
        var source = Directory.CreateDirectory(Path.Combine(DataDir, "tree", "PelreTo", "Web")).FullName;
        // The package has no dependencies, so its build runs nothing but build.js, which writes
        // two files: index.html and assets/app.js.
        File.WriteAllText(Path.Combine(source, "package.json"), """{"name":"web","version":"1.0.0","private":true,"scripts":{"build":"node build.js"}}""");
        File.WriteAllText(Path.Combine(source, "package-lock.json"), """{"name":"web","version":"1.0.0","lockfileVersion":3,"requires":true,"packages":{"":{"name":"web","version":"1.0.0"}}}""");
        File.WriteAllText(Path.Combine(source, "build.js"),
            "const fs=require('fs');const out='../../PelreTo.Service/wwwroot';fs.mkdirSync(out+'/assets',{recursive:true});" +
            "fs.writeFileSync(out+'/index.html','<html></html>');fs.writeFileSync(out+'/assets/app.js','1');");
        var output = Path.Combine(DataDir, "tree", "PelreTo.Service", "wwwroot");
        var site = Path.Combine(DataDir, "site");

        var build = Run("webui", "build", "--source-path", source);
        // Passing build.Err as the message shows the CLI's stderr if the build fails.
        Assert.True(build.ExitCode == 0, build.Err);
        Assert.Equal(output, (string?)build.Json["data"]!["outputPath"]);

        var deploy = Run("webui", "deploy", "--source-path", source, "--target-path", site);
        Assert.Equal(0, deploy.ExitCode);
        Assert.True(File.Exists(Path.Combine(site, "assets", "app.js")));
        // Deploying onto the build output itself is refused with exit 1, and index.html still
        // exists afterwards, so the refusal deleted nothing.
        var onto = Run("webui", "deploy", "--source-path", source, "--target-path", output);
        Assert.Equal(1, onto.ExitCode);
        Assert.True(File.Exists(Path.Combine(output, "index.html")));

        var status = Run("webui", "status", "--source-path", source).Json["data"]!;
        Assert.True((bool)status["isDeployed"]!);
        // fileCount 2 matches the two files build.js writes.
        Assert.Equal(2, (int)status["fileCount"]!);
    }

    [Fact]
    public void JsonFormatGivesJsonResultsAndStructuredErrors()
    {
        TestEnv.FreshDataDir();

        // With --format json, a successful result carries a top-level success flag on stdout.
        Assert.True((bool)Run("port", "find-free", "--format", "json").Json["success"]!);

        // 8000to9000 has no start-end dash, so scan fails with invalid_range. In json format the
        // error goes to stderr as a flat object with error and exitCode.
        var wrong = Run("port", "scan", "8000to9000", "--format", "json");
        Assert.Equal(1, wrong.ExitCode);
        Assert.Equal("invalid_range", (string?)wrong.ErrJson["error"]);
        Assert.Equal(1, (int)wrong.ErrJson["exitCode"]!);

        // Installer mode (the flag may stand before the command) answers in the structured shape.
        var installer = Run("--silent", "port", "scan", "8000to9000");
        Assert.Equal(1, installer.ExitCode);
        Assert.Equal("INVALID_RANGE", (string?)installer.ErrJson["error"]!["code"]);
        Assert.Equal("General", (string?)installer.ErrJson["error"]!["category"]);
    }

    [Fact]
    public void InstallWithoutTheSourceFilesFailsBeforeTouchingTheSystem()
    {
        TestEnv.FreshDataDir();

        // The source path doesn't exist. Exit 1 with opt never created shows the check runs before
        // anything is written to the install directory.
        var install = Run("install", "--source-path", Path.Combine(DataDir, "missing"), "--install-dir", Path.Combine(DataDir, "opt"));

        Assert.Equal(1, install.ExitCode);
        Assert.Contains("source_not_found", install.Err);
        Assert.False(Directory.Exists(Path.Combine(DataDir, "opt")));
    }

    /// <summary>
    /// Runs the real iptables through LocalServer.Tool and returns only its stdout, which callers
    /// search for rule text.
    /// </summary>
    private static string Iptables(params string[] args) => LocalServer.Tool("iptables", args).Out;
}
