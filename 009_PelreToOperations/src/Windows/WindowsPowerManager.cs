using System.Diagnostics;

namespace PelreTo.Operations.Windows;

/// <summary>
/// Windows power management through powercfg, so the setting outlasts the CLI process: sleep is
/// prevented by setting the standby timeouts of the active power scheme to never.
/// </summary>
public sealed class WindowsPowerManager : IPowerManager
{
    /// <summary>Standby timeouts (minutes) that AllowSleep sets back: the Windows defaults.</summary>
    private const int DefaultAcMinutes = 30;
    private const int DefaultDcMinutes = 15;

    public bool PreventSleep() =>
        RunPowercfg("/change standby-timeout-ac 0").ExitCode == 0 &&
        RunPowercfg("/change standby-timeout-dc 0").ExitCode == 0;

    public bool AllowSleep() =>
        RunPowercfg($"/change standby-timeout-ac {DefaultAcMinutes}").ExitCode == 0 &&
        RunPowercfg($"/change standby-timeout-dc {DefaultDcMinutes}").ExitCode == 0;

    public PowerStatusInfo GetStatus()
    {
        // "Current AC Power Setting Index: 0x00000000" means the machine never goes to standby.
        var (exitCode, output) = RunPowercfg("/query SCHEME_CURRENT SUB_SLEEP STANDBYIDLE");
        if (exitCode != 0)
            return new PowerStatusInfo(false, "Unable to check power status");
        var prevented = output.Contains("Current AC Power Setting Index: 0x00000000", StringComparison.OrdinalIgnoreCase);
        return new PowerStatusInfo(prevented, prevented ? "Sleep is inhibited" : "Sleep is allowed");
    }

    private static (int ExitCode, string Output) RunPowercfg(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("powercfg.exe", args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            if (process == null) return (-1, "");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10000);
            return (process.ExitCode, output);
        }
        catch
        {
            return (-1, "");
        }
    }
}
