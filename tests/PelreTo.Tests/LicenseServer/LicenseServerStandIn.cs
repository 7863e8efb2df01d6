using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PelreTo.Tests.LicenseServer;

/// <summary>Runs stubs/license_server.py on a free 127.0.0.1 port for the tests of a class.</summary>
public sealed class LicenseServerStandIn : IDisposable
{
    private readonly Process _process;
    public string Url { get; }

    public LicenseServerStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "license_server.py")))
            root = root.Parent ?? throw new FileNotFoundException("stubs/license_server.py");

        var port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        _process = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(root.FullName, "stubs", "license_server.py"), port.ToString() },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.BeginErrorReadLine(); // drains the request log
        // The stand-in prints one line once it listens.
        if (!_process.StandardOutput.ReadLineAsync().Wait(TimeSpan.FromSeconds(10)))
            throw new TimeoutException("licence-server stand-in did not start");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
