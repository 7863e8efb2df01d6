/*
 * Covers the runtime and system endpoints on the shared service, plus a restart test that starts a
 * service of its own because the request ends the process. The runtime test adds an active
 * analyzer and restarts the runtime. It then shows that no device runs while the licence check
 * keeps the service paused. The system test reads version, health and log-metric alerts. The
 * firewall test holds a loopback listener open so the port checks have a known busy port.
 */
using System.Net;
using System.Net.Sockets;

namespace PelreTo.Tests.Service;

/// <summary>The device runtime and system endpoints.</summary>
[Collection("service")]
public class RuntimeAndSystemTests(ServiceHost host)
{
    [Fact]
    public async Task NoDeviceStartsWithoutALicenceEvenAfterARuntimeRestart()
    {
        using var client = await host.LoginAsync();
        var list = await ConfigurationEndpointTests.TestList(client, "Runtime tests");
        // The new analyzer is marked active, so the runtime would start it if it ran devices at
        // all.
        var id = (int)(await client.PostJson("/api/analyzers", ConfigurationEndpointTests.Analyzer("LabPro runtime", "41030", list, active: true), HttpStatusCode.Created))["id"];

        await client.PostJson("/api/runtime/restart", null);
        // A fixed two-second pause gives the restarted runtime time before the reads below.
        await Task.Delay(2000);
        var devices = await client.GetJson("/api/runtime/devices");
        var health = await client.GetJson("/api/runtime/health");
        var status = await client.GetAsync($"/api/runtime/status/{id}");

        Assert.Empty(devices["devices"].AsArray());
        Assert.Equal(0, (int)health["deviceCount"]);
        // Asking for the status of an analyzer the runtime does not run gives 404, not an empty
        // status.
        Assert.Equal(HttpStatusCode.NotFound, status.StatusCode);
        // A manual send is fire-and-forget: the runtime ignores an analyzer it does not run.
        await client.PostJson("/api/runtime/send-message", new { device = 999, sampleNumber = new[] { "S1001" } });
        Assert.Empty((await client.GetJson("/api/runtime/devices"))["devices"].AsArray());
        // The analyzer is deleted so that later tests on the shared service do not see it.
        await client.DeleteJson($"/api/analyzers/{id}");
    }

    [Fact]
    public async Task SystemInformationHealthAndLogMetrics()
    {
        using var client = await host.LoginAsync();

        var info = await client.GetJson("/api/system/info");
        // Health is read with an anonymous client, so this endpoint must answer without
        // credentials.
        var health = await host.Anonymous().GetJson("/api/system/health");
        var metrics = await client.GetJson("/api/system/log-metrics");

        Assert.Equal("2.0.2", (string)info["version"]);
        // The overall status is Error even though the database check is OK; the background service
        // check reports Stopped.
        Assert.Equal("Error", (string)health["overallStatus"]);
        Assert.Equal("OK", (string)health["checks"]["database"]["status"]);
        Assert.Equal("Stopped", (string)health["checks"]["backgroundService"]["status"]);
        // Exactly three alerts, in this order.
        Assert.Equal(["logDbSize", "diskSpace", "logRate"], metrics["alerts"].AsArray().Select(a => (string)a["metric"]));
    }

    [Fact]
    public async Task FirewallAndPowerEndpointsReportThisMachine()
    {
        using var client = await host.LoginAsync();
        // The listener stays open through every read, so its port counts as in use and shows up
        // among the TCP listeners; it is stopped only afterwards.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var inUse = (bool)await client.GetJson($"/api/system/firewall/port-in-use/{port}");
        var listeners = await client.GetJson("/api/system/firewall/tcp-listeners");
        var enabled = (bool)await client.GetJson("/api/system/firewall/status");
        var diagnostics = await client.GetJson("/api/system/firewall/diagnostics");
        var power = await client.GetJson("/api/system/power");
        listener.Stop();

        Assert.True(inUse);
        Assert.Contains(port, listeners.AsArray().Select(l => (int)l["port"]));
        Assert.True(enabled);
        // The diagnostics and power assertions require a Linux host with iptables active.
        Assert.Equal("Firewall provider: iptables (Active: True)", (string)diagnostics[0]);
        Assert.Equal("Linux", (string)power["platform"]);
    }
}

/// <summary>POST api/system/service/restart ends the process, so its supervisor can start it again.</summary>
public class ServiceRestartTests
{
    [Fact]
    public async Task ARestartRequestEndsTheServiceProcess()
    {
        // A private host, not the shared collection one, because this test ends the service
        // process.
        using var host = new ServiceHost();
        using var client = await host.LoginAsync();

        await client.PostJson("/api/system/service/restart", null);

        // Waits up to 30 s for the exit and shows the captured output if it does not come; the
        // exit code must then be 0.
        Assert.True(host.Process.WaitForExit(30_000), host.Output);
        Assert.Equal(0, host.Process.ExitCode);
    }
}
