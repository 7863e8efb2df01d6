using System.Diagnostics;

namespace PelreTo.Operations.Linux;

/// <summary>
/// Linux implementation of port checking.
/// Uses 'ss -tlnp' first (full scan), falls back to the base implementation.
/// </summary>
public class LinuxPortChecker : PortCheckerBase
{
    /// <summary>
    /// Linux: Uses 'ss -tlnp' first (full scan), falls back to the base implementation.
    /// </summary>
    protected override List<(int, int)> GetAllListeningConnections()
    {
        // Any failure running or parsing ss, such as the tool being absent, drops to the base
        // implementation instead of surfacing an error.
        try
        {
            return GetListeningConnectionsFromSs();
        }
        catch
        {
            return GetListeningConnectionsFallback();
        }
    }

    /// <summary>
    /// Returns (port, pid) pairs; pid is 0 when ss shows no owning process, which it only does for
    /// sockets the caller may inspect.
    /// </summary>
    private static List<(int, int)> GetListeningConnectionsFromSs()
    {
        var result = new List<(int, int)>();

        var psi = new ProcessStartInfo("ss", "-tlnp")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        if (process == null) return result;

        var output = process.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full stdout pipe cannot stall the child
        // while this waits.
        process.WaitForExit(5000);

        // ss -tlnp output format:
        // LISTEN     0      128       0.0.0.0:5000      0.0.0.0:*    users:(("dotnet",pid=1234,fd=12))
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Skip header
        foreach (var line in lines.Skip(1))
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than five columns cannot hold a local address in the fourth column
            // and are skipped.
            if (parts.Length < 5) continue;

            // Local address is parts[3], e.g. "0.0.0.0:5000" or "[::]:5000" or "*:5000"
            var localAddr = parts[3];
            // The last colon is used so IPv6 forms like "[::]:5000" still yield the port after the
            // final colon.
            var lastColon = localAddr.LastIndexOf(':');
            if (lastColon < 0) continue;

            if (!int.TryParse(localAddr.AsSpan(lastColon + 1), out var port)) continue;

            // Extract PID from "users:((...",pid=1234,..."
            var pid = 0;
            // The first "pid=" on the line wins; a socket shared by several processes reports only
            // that one.
            var pidMatch = System.Text.RegularExpressions.Regex.Match(line, @"pid=(\d+)");
            if (pidMatch.Success && int.TryParse(pidMatch.Groups[1].Value, out var p))
                pid = p;

            result.Add((port, pid));
        }

        return result;
    }
}
