using System.Diagnostics;

namespace PelreTo.Services;

/// <summary>
/// Runs an OS tool (iptables, ufw, firewall-cmd, systemctl, powercfg; the Windows operations' sc,
/// net and secedit) found on PATH and returns its exit code and output; a tool that cannot be
/// started or does not finish in time gives -1.
/// </summary>
public static class SystemCommand
{
    private const int TimeoutMs = 30000;

    public static bool IsInstalled(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, tool)));

    public static (int ExitCode, string Output, string Error) Run(string fileName, params string[] arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }

            using var process = Process.Start(psi);
            if (process is null)
            {
                return (-1, "", $"{fileName} could not be started.");
            }

            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(TimeoutMs))
            {
                process.Kill(true);
                return (-1, "", $"{fileName} did not finish within {TimeoutMs / 1000} s.");
            }

            return (process.ExitCode, output.Result, error.Result);
        }
        catch (Exception ex)
        {
            return (-1, "", ex.Message);
        }
    }
}
