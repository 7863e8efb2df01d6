using System;
using System.Diagnostics;

namespace PelreTo.Operations.Linux;

/// <summary>
/// Linux power management for sleep inhibition.
/// Uses systemd-inhibit to prevent sleep during critical operations.
/// </summary>
public sealed class LinuxPowerManager : IPowerManager, IDisposable
{
    /// <summary>
    /// The systemd-inhibit child started by this process, if any. The lock it holds outlives the
    /// CLI: its PID is kept in the data folder so a later AllowSleep can end it.
    /// </summary>
    private Process? _inhibitProcess;

    private static string PidFile => Path.Combine(PelreTo.DatabaseLayer.Helpers.Database.GetAppDataFolder(), "sleep-inhibitor.pid");

    /// <summary>
    /// Prevents sleep by starting a systemd-inhibit process that blocks sleep.
    /// Uses --what=sleep (only sleep, not shutdown/idle) with --mode=block.
    /// </summary>
    public bool PreventSleep()
    {
        try
        {
            // An inhibitor left by an earlier call still holds the lock.
            if (FindInhibitor() != null)
                return true;

            // "sleep infinity" keeps the inhibitor alive until it is killed, so the lock is
            // released only by AllowSleep.
            var psi = new ProcessStartInfo("systemd-inhibit",
                "--what=sleep --who=PelreTo \"--why=Prevent sleep during operation\" --mode=block sleep infinity")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            _inhibitProcess = Process.Start(psi);
            if (_inhibitProcess == null)
                return false;
            // A refused inhibitor (no logind, no rights) exits at once.
            if (_inhibitProcess.WaitForExit(1000))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(PidFile)!);
            File.WriteAllText(PidFile, _inhibitProcess.Id.ToString());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Allows sleep by terminating the systemd-inhibit process recorded in the data folder.
    /// </summary>
    public bool AllowSleep()
    {
        try
        {
            // Kill(true) takes down the whole tree, including the child sleep, so the inhibitor
            // lock is freed.
            FindInhibitor()?.Kill(true);
            File.Delete(PidFile);
            _inhibitProcess = null;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The recorded inhibitor while it still runs; null when none was recorded or it has ended.
    /// </summary>
    private static Process? FindInhibitor()
    {
        if (!File.Exists(PidFile) || !int.TryParse(File.ReadAllText(PidFile).Trim(), out var pid))
            return null;
        try
        {
            var process = Process.GetProcessById(pid);
            return !process.HasExited && process.ProcessName == "systemd-inhibit" ? process : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the current sleep status by checking if any sleep targets are masked or the
    /// inhibitor runs.
    /// </summary>
    public PowerStatusInfo GetStatus()
    {
        try
        {
            // Check if sleep targets are masked (meaning sleep is blocked)
            var psi = new ProcessStartInfo("systemctl", "status sleep.target suspend.target")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return new PowerStatusInfo(false, "Unable to check status");

            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);

            // Masked sleep targets, or the inhibitor that PreventSleep started, count as sleep
            // disabled.
            var sleepDisabled = output.Contains("masked", StringComparison.OrdinalIgnoreCase)
                || FindInhibitor() != null;

            return new PowerStatusInfo(sleepDisabled,
                sleepDisabled ? "Sleep is inhibited" : "Sleep is allowed");
        }
        catch
        {
            return new PowerStatusInfo(false, "Unable to check power status");
        }
    }

    /// <summary>
    /// Releases the process handle; the inhibitor itself keeps running until AllowSleep.
    /// </summary>
    public void Dispose()
    {
        _inhibitProcess?.Dispose();
        _inhibitProcess = null;
    }
}
