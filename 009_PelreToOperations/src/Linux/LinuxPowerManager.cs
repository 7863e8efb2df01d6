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
    /// Holds the running systemd-inhibit child; the sleep lock lasts exactly as long as this
    /// process lives.
    /// </summary>
    private Process? _inhibitProcess;

    /// <summary>
    /// Prevents sleep by starting a systemd-inhibit process that blocks sleep.
    /// Uses --what=sleep (only sleep, not shutdown/idle) with --mode=block.
    /// </summary>
    public bool PreventSleep()
    {
        try
        {
            // "sleep infinity" keeps the inhibitor alive until it is killed, so the lock is
            // released only by AllowSleep or Dispose.
            var psi = new ProcessStartInfo("systemd-inhibit",
                "--what=sleep --who=PelreTo --why=Prevent sleep during operation --mode=block sleep infinity")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Calling this again overwrites the field without stopping the earlier child, whose
            // lock then stays held.
            _inhibitProcess = Process.Start(psi);
            return _inhibitProcess != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Allows sleep by terminating the systemd-inhibit process.
    /// </summary>
    public bool AllowSleep()
    {
        try
        {
            if (_inhibitProcess != null && !_inhibitProcess.HasExited)
            {
                // Kill(true) takes down the whole tree, including the child sleep, so the
                // inhibitor lock is freed.
                _inhibitProcess.Kill(true);
                _inhibitProcess.Dispose();
            }
            _inhibitProcess = null;
            return true;
        }
        catch
        {
            // The field is cleared even on failure, so a later call never retries killing that
            // process.
            _inhibitProcess = null;
            return false;
        }
    }

    /// <summary>
    /// Gets the current sleep status by checking if any sleep targets are masked.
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

            // Any "masked" or "inactive" text in the combined status of both targets counts as
            // sleep disabled.
            var sleepDisabled = output.Contains("masked", StringComparison.OrdinalIgnoreCase)
                || output.Contains("inactive", StringComparison.OrdinalIgnoreCase);

            return new PowerStatusInfo(sleepDisabled,
                sleepDisabled ? "Sleep is inhibited" : "Sleep is allowed");
        }
        catch
        {
            return new PowerStatusInfo(false, "Unable to check power status");
        }
    }

    /// <summary>
    /// Disposes the inhibit process if running.
    /// </summary>
    public void Dispose()
    {
        // Errors while killing are swallowed so disposal never throws.
        if (_inhibitProcess != null)
        {
            try
            {
                if (!_inhibitProcess.HasExited)
                {
                    _inhibitProcess.Kill(true);
                }
                _inhibitProcess.Dispose();
            }
            catch { }
            _inhibitProcess = null;
        }
    }
}
