using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelreTo.Tests.Backup;

/// <summary>
/// A stand-in server (sshd, rclone, s3rver, azurite, the Google stub) run by a test on a free
/// 127.0.0.1 port, in its own temporary folder; stopped on Dispose.
/// </summary>
public sealed class LocalServer : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();

    public int Port { get; } = FreePort();
    public string Dir { get; } = Directory.CreateTempSubdirectory("pelreto-server-").FullName;
    private Process? _process;
    private readonly StringBuilder _output = new();

    /// <summary>A tool `.ci/run` installs with npm into .ci/node_modules.</summary>
    public static string NpmTool(string name) => Path.Combine(RepoRoot, ".ci", "node_modules", ".bin", name);

    /// <summary>Starts the program and waits (30 s at most) until its port accepts connections.</summary>
    public LocalServer Start(string file, string arguments, Dictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir,
        };
        foreach (var (key, value) in environment ?? []) info.Environment[key] = value;
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline && !_process.HasExited)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return this;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
        lock (_output) throw new InvalidOperationException($"{file} did not start on port {Port}: {_output}");
    }

    /// <summary>Runs a helper command to its end (ssh-keygen and the like).</summary>
    public static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        if (!process.WaitForExit(30_000) || process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {arguments} failed: {process.StandardError.ReadToEnd()}");
    }

    public void Dispose()
    {
        try { _process?.Kill(entireProcessTree: true); _process?.WaitForExit(5_000); } catch { }
        _process?.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "PelreTo.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("PelreTo.sln not found above the test folder.");
    }
}
