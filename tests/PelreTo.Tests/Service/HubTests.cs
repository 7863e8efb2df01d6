/*
 * Connects SignalR clients to the running service's system, monitor and TCP-test hubs,
 * authenticating with the X-API-Key header, and checks what each hub pushes. Each test registers
 * its handlers before StartAsync and turns the first matching push into a TaskCompletionSource
 * result. That result is awaited with the shared 20-second limit. The monitor test triggers its
 * pushes through the REST verbose endpoint, and the TCP test acts as the analyzer with a loopback
 * listener. The last test shows the connection is refused with 401 when no key is sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace PelreTo.Tests.Service;

/// <summary>The SignalR hubs, with the CLI's API key as credentials.</summary>
[Collection("service")]
public class HubTests(ServiceHost host)
{
    /// <summary>
    /// Upper bound for every awaited push, accept and read; if a hub never sends, WaitAsync throws
    /// TimeoutException instead of letting the test hang.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Builds a connection that is not yet started; passing null for apiKey leaves the header out,
    /// which is how the refusal test connects without credentials.
    /// </summary>
    private HubConnection Hub(string path, string? apiKey = ServiceHost.ApiKey) => new HubConnectionBuilder()
        .WithUrl(host.Url + path, options =>
        {
            if (apiKey != null) options.Headers["X-API-Key"] = apiKey;
        })
        .Build();

    [Fact]
    public async Task TheSystemHubSendsTheHealthSnapshot()
    {
        await using var hub = Hub("/hubs/system");
        var health = new TaskCompletionSource<JsonElement>();
        // TrySetResult keeps only the first SystemHealth push, and any later snapshot is ignored.
        hub.On<JsonElement>("SystemHealth", h => health.TrySetResult(h));

        await hub.StartAsync();
        var snapshot = await health.Task.WaitAsync(Wait);

        Assert.Equal(0, snapshot.GetProperty("runningDevices").GetInt32());
    }

    [Fact]
    public async Task TheMonitorHubSendsMonitorMessagesAndVerboseChanges()
    {
        await using var hub = Hub("/hubs/monitor");
        var messages = new TaskCompletionSource<JsonElement>();
        var verbose = new TaskCompletionSource<JsonElement>();
        // MonitorMessages arrives as an array that may hold entries for other devices, so only a
        // batch mentioning Hub device completes the task, and the matching entry is picked out
        // again below.
        hub.On<JsonElement>("MonitorMessages", m => { if (m.GetRawText().Contains("Hub device")) messages.TrySetResult(m); });
        hub.On<JsonElement>("VerboseModeChanged", v => verbose.TrySetResult(v));
        await hub.StartAsync();
        using var client = host.WithApiKey();

        // Enabling verbose mode for the device Hub device (%20 is the encoded space) is the action
        // that should produce both the monitor message and the VerboseModeChanged event.
        await client.PutJson("/api/logs/verbose/Hub%20device?enabled=true", null);

        var message = (await messages.Task.WaitAsync(Wait)).EnumerateArray().First(m => m.GetProperty("deviceName").GetString() == "Hub device");
        Assert.Equal("Verbose mode enabled", message.GetProperty("message").GetString());
        Assert.True((await verbose.Task.WaitAsync(Wait)).GetProperty("enabled").GetBoolean());
        // Turns the flag off again so that later tests on the shared service find no verbose
        // device.
        await client.PutJson("/api/logs/verbose/Hub%20device?enabled=false", null);
    }

    [Fact]
    public async Task TheTcpTestHubTalksToAnAnalyzerOnLoopback()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back from LocalEndpoint; the
        // hub is told to dial this listener.
        using var analyzer = new TcpListener(IPAddress.Loopback, 0);
        analyzer.Start();
        var port = ((IPEndPoint)analyzer.LocalEndpoint).Port;
        await using var hub = Hub("/hubs/tcp-test");
        var connected = new TaskCompletionSource();
        var received = new TaskCompletionSource<string>();
        // StateChanged carries two strings and only the first, the state name, is used; the test
        // waits for Connected before it sends.
        hub.On<string, string>("StateChanged", (state, _) => { if (state == "Connected") connected.TrySetResult(); });
        hub.On<string>("DataReceived", text => received.TrySetResult(text));
        await hub.StartAsync();

        await hub.InvokeAsync("Connect", "127.0.0.1", port);
        using var peer = await analyzer.AcceptTcpClientAsync().WaitAsync(Wait);
        await connected.Task.WaitAsync(Wait);
        // The hub is given bracketed control names, while the analyzer side reads and writes raw
        // bytes, so the two assertions check the translation in both directions.
        await hub.InvokeAsync("Send", "<ENQ>hello<CR>");
        var buffer = new byte[64];
        // A single read of up to 64 bytes is expected to hold the whole short message.
        var read = await peer.GetStream().ReadAsync(buffer).AsTask().WaitAsync(Wait);
        await peer.GetStream().WriteAsync("\u0006world\r"u8.ToArray());

        Assert.Equal("\u0005hello\r", Encoding.ASCII.GetString(buffer, 0, read));
        Assert.Equal("<ACK>world<CR>", await received.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task AHubRefusesAClientWithoutCredentials()
    {
        await using var hub = Hub("/hubs/system", apiKey: null);

        // Without the X-API-Key header, StartAsync fails with an HttpRequestException that carries
        // the 401 status.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => hub.StartAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
