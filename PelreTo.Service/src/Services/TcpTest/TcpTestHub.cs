using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace PelreTo.Services.TcpTest;

/// <summary>
/// Interactive "Device Communication" test (/hubs/tcp-test): listen for or connect to an analyzer
/// over TCP and exchange text. Each hub connection has its own TCP session in TcpTestService,
/// which reports back with StateChanged, DataReceived, DataSent and Error.
/// </summary>
[Authorize(Policy = "TCPTest")]
public class TcpTestHub : Hub
{
    private readonly TcpTestService _service;

    public TcpTestHub(TcpTestService service)
    {
        _service = service;
    }

    public Task StartListening(int port) => _service.StartListeningAsync(Context.ConnectionId, port);

    public Task Connect(string host, int port) => _service.ConnectAsync(Context.ConnectionId, host, port);

    /// <summary>Control characters are written as &lt;STX&gt;, &lt;CR&gt;, ... in the text.</summary>
    public Task Send(string text) => _service.SendAsync(Context.ConnectionId, text);

    public Task Disconnect() => _service.DisconnectAsync(Context.ConnectionId);

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await _service.DisconnectAsync(Context.ConnectionId, notify: false);
        await base.OnDisconnectedAsync(exception);
    }
}
