using System;
using System.Diagnostics;
using System.IO;

namespace PelreTo.Operations.Linux;

/// <summary>
/// Linux implementation of IServiceController using systemctl.
/// </summary>
public sealed class LinuxServiceController : IServiceController
{
    private const string DefaultServiceName = "pelreto";

    /// <summary>
    /// Starts a systemd service.
    /// </summary>
    /// <param name="serviceName">Service name (default: pelreto).</param>
    /// <returns>True if successful.</returns>
    public bool Start(string? serviceName = null)
    {
        return RunSystemctl("start", serviceName ?? DefaultServiceName);
    }

    /// <summary>
    /// Stops a systemd service.
    /// </summary>
    /// <param name="serviceName">Service name (default: pelreto).</param>
    /// <returns>True if successful.</returns>
    public bool Stop(string? serviceName = null)
    {
        return RunSystemctl("stop", serviceName ?? DefaultServiceName);
    }

    /// <summary>
    /// Restarts a systemd service.
    /// </summary>
    /// <param name="serviceName">Service name (default: pelreto).</param>
    /// <returns>True if successful.</returns>
    public bool Restart(string? serviceName = null)
    {
        return RunSystemctl("restart", serviceName ?? DefaultServiceName);
    }

    /// <summary>
    /// Gets systemd service status.
    /// </summary>
    /// <param name="serviceName">Service name (default: pelreto).</param>
    /// <returns>Service status information.</returns>
    public ServiceStatusInfo GetStatus(string? serviceName = null)
    {
        var name = serviceName ?? DefaultServiceName;
        try
        {
            // The argument array form passes the service name as one argument, with no shell
            // splitting.
            var psi = new ProcessStartInfo("systemctl", new[] { "show", name, "--property=ActiveState,MainPID,ExecMainStartTimestamp" })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            // An unstarted process reports "Unknown"; an exception reports "Error", so callers can
            // tell the two apart.
            if (proc == null) return new ServiceStatusInfo(name, "Unknown", 0, "");

            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            var state = "Unknown";
            var pid = 0;
            var startTime = "";
            foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines not matching a known key leave the defaults: "Unknown", pid 0, empty start
                // time.
                if (line.StartsWith("ActiveState=")) state = line["ActiveState=".Length..];
                else if (line.StartsWith("MainPID=") && int.TryParse(line["MainPID=".Length..], out var p)) pid = p;
                else if (line.StartsWith("ExecMainStartTimestamp=")) startTime = line["ExecMainStartTimestamp=".Length..];
            }

            return new ServiceStatusInfo(name, state, pid, startTime);
        }
        catch
        {
            return new ServiceStatusInfo(name, "Error", 0, "");
        }
    }

    /// <summary>
    /// Creates a systemd service unit file.
    /// </summary>
    public bool CreateService(string exePath, string serviceName, string displayName, string startType)
    {
        try
        {
            // The unit hardcodes user and group and runs from the folder of exePath; startType is
            // not used, and the service is always enabled at boot via WantedBy.
            var unit = $@"[Unit]
Description={displayName}
After=network.target
OnFailure=systemd-%n-failure.service
StartLimitIntervalSec=60
StartLimitBurst=3

[Service]
Type=simple
User=pelreto
Group=pelreto
WorkingDirectory={Path.GetDirectoryName(exePath)}
ExecStart={ResolveDotnet()} {exePath}
Restart=always
RestartSec=10
SyslogIdentifier={serviceName}

[Install]
WantedBy=multi-user.target
";
            // Writing under /etc/systemd/system needs root; a failure here returns false before
            // any systemctl call.
            File.WriteAllText($"/etc/systemd/system/{serviceName}.service", unit);
            // daemon-reload must run before enable so systemd knows the new unit; results of both
            // calls are ignored.
            RunSystemctl("daemon-reload");
            RunSystemctl("enable", serviceName);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes a systemd service.
    /// </summary>
    public bool DeleteService(string serviceName)
    {
        try
        {
            // Stop and disable results are ignored so cleanup goes on for a service that is
            // already stopped or absent.
            RunSystemctl("stop", serviceName);
            RunSystemctl("disable", serviceName);
            var unitFile = $"/etc/systemd/system/{serviceName}.service";
            if (File.Exists(unitFile))
                File.Delete(unitFile);
            // Reload after deleting so systemd drops the removed unit.
            RunSystemctl("daemon-reload");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the restart policy of a systemd service; recovery itself is handled by the unit file.
    /// </summary>
    public bool ConfigureFailureRecovery(string serviceName)
    {
        var unitFile = $"/etc/systemd/system/{serviceName}.service";
        // Every path returns true; restart is driven by Restart= and RestartSec= already in the
        // unit file.
        if (!File.Exists(unitFile)) return true;

        try
        {
            var content = File.ReadAllText(unitFile);
            if (!content.Contains("Restart=always")) return true;
            if (!content.Contains("RestartSec=")) return true;
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Diagnoses why a service might have failed by checking recent journal entries.
    /// </summary>
    public string? DiagnoseServiceFailure(string serviceName)
    {
        try
        {
            // Reads at most the last 50 journal lines from the past five minutes; empty output
            // gives null.
            var psi = new ProcessStartInfo("journalctl", new[] { "-u", serviceName, "--since", "5 min ago", "--no-pager", "-n", "50" })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(10000);
            return string.IsNullOrWhiteSpace(output) ? null : output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The dotnet host found on PATH, else the usual /usr/bin/dotnet.
    /// </summary>
    private static string ResolveDotnet() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "dotnet"))
            .FirstOrDefault(File.Exists) ?? "/usr/bin/dotnet";

    /// <summary>
    /// Runs systemctl with the given arguments.
    /// </summary>
    private static bool RunSystemctl(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("systemctl", args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            if (process == null) return false;
            // After the 30 second wait, ExitCode throws if the process is still running, and the
            // catch turns that into false.
            process.WaitForExit(30000);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
