using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelreTo.LisLayer.Models.LabDataStructure;

namespace PelreTo.Tests;

/// <summary>
/// A stand-in server (sshd, rclone, s3rver, azurite, the stubs/ python servers) run by a test on a
/// free 127.0.0.1 port, in its own temporary folder; stopped on Dispose. Also the tests' shared
/// helpers for a free port and the repository root.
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

    /// <summary>The LabDataStructure that reads the orders and tests of stubs/lis_http.py (its column names).</summary>
    public static LabDataStructure LisHttpStructure() => new()
    {
        Order = new Order
        {
            UseStructure = true,
            Columns = new OrderColumns
            {
                SampleNumber = "sample_no", DeviceName = "device", Patient = "patient", TransactionDate = "received_at",
                SampleType = "sample_type", Priority = "priority", Tests = "tests",
            },
        },
        Patient = new LabPatient
        {
            Columns = new PatientColumns { Id = "patient_id", Name = "full_name", Sex = "sex", DateOfBirth = "birth_date", Age = "age", AgeUnit = "age_unit" },
        },
        Tests = new PelreTo.LisLayer.Models.LabDataStructure.Tests
        {
            UseStructure = true,
            Columns = new TestsColumns { Id = "test_id", Name = "test_name", Code = "test_code", Type = "test_type" },
        },
    };

    /// <summary>A stand-in of the stubs/ folder run with python3, e.g. StartStub("lis_http.py", dataFile).</summary>
    public LocalServer StartStub(string script, params string[] arguments) =>
        Start("python3", string.Join(' ', [Path.Combine(RepoRoot, "stubs", script), Port.ToString(), .. arguments]));

    /// <summary>
    /// Debian's sshd with its own host key and config in Dir; the client logs in with the key
    /// Dir/client_key or a password.
    /// </summary>
    public LocalServer StartSshd()
    {
        foreach (var key in new[] { "host_key", "client_key" })
            Assert.Equal(0, Tool("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", $"{Dir}/{key}").ExitCode);
        File.Copy($"{Dir}/client_key.pub", $"{Dir}/authorized_keys");
        File.WriteAllText($"{Dir}/sshd_config", $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {Dir}/host_key
            PidFile {Dir}/sshd.pid
            AuthorizedKeysFile {Dir}/authorized_keys
            StrictModes no
            UsePAM no
            PasswordAuthentication yes
            Subsystem sftp internal-sftp
            """);
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
        return Start("/usr/sbin/sshd", $"-D -e -f {Dir}/sshd_config");
    }

    /// <summary>Runs a tool to its end (30 s at most); a tool that is not installed gives -1.</summary>
    public static (int ExitCode, string Out, string Err) Tool(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            process.WaitForExit(30_000);
            return (process.ExitCode, stdout.Result, stderr.Result);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (-1, "", fileName + " not found");
        }
    }

    public void Dispose()
    {
        try { _process?.Kill(entireProcessTree: true); _process?.WaitForExit(5_000); } catch { }
        _process?.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }

    public static int FreePort()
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
