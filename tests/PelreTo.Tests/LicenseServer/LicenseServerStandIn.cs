namespace PelreTo.Tests.LicenseServer;

/// <summary>Runs stubs/license_server.py on a free 127.0.0.1 port for the tests of a class.</summary>
public sealed class LicenseServerStandIn : IDisposable
{
    private readonly LocalServer _server = new LocalServer().StartStub("license_server.py");

    public string Url => $"http://127.0.0.1:{_server.Port}";

    public void Dispose() => _server.Dispose();
}
