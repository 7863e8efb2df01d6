/*
 * Runs at most one raw TCP test session per hub connection, stored in _sessions under the
 * connection id. StartListeningAsync and ConnectAsync first tear down any earlier session for that
 * id, then create and store a new one and start ReadLoopAsync in the background. Incoming and
 * outgoing bytes reach the client through Display, and text from the client becomes bytes through
 * Encode. DisconnectAsync cancels the session and disposes it. When the peer ends the connection,
 * the read loop removes its own session.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using PelreTo.Facades;

namespace PelreTo.Services.TcpTest;

/// <summary>
/// One TCP session per TcpTestHub connection: a listener that takes one peer ("Listening") or a
/// client ("Connecting"), then "Connected" with a read loop. Data goes both ways as text in which
/// the ASCII control characters of ASTM and HL7 (STX, ETX, ENQ, ACK, CR, VT, FS ...) are written
/// as &lt;NAME&gt;.
/// </summary>
public class TcpTestService
{
    /// <summary>
    /// A name's index equals its byte value, NUL 0 through US 31, and Display and Encode both rely
    /// on this order.
    /// </summary>
    private static readonly string[] ControlNames =
        "NUL SOH STX ETX EOT ENQ ACK BEL BS HT LF VT FF CR SO SI DLE DC1 DC2 DC3 DC4 NAK SYN ETB CAN EM SUB ESC FS GS RS US".Split(' ');
    /// <summary>
    /// Matches tokens such as "&lt;STX&gt;" or "&lt;DC1&gt;". A match that is not in ControlNames,
    /// such as "&lt;ABC&gt;", stays as literal text.
    /// </summary>
    private static readonly Regex ControlToken = new("<([A-Z]{2,3}[1-4]?)>");

    private readonly IHubContext<TcpTestHub> _hub;
    private readonly ISystemToolsFacade _systemTools;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public TcpTestService(IHubContext<TcpTestHub> hub, ISystemToolsFacade systemTools)
    {
        _hub = hub;
        _systemTools = systemTools;
    }

    /// <summary>
    /// Cts stops both the accept and the read loop. Listener is set only in listen mode, and Client
    /// is set once a peer is accepted or a connect begins.
    /// </summary>
    private sealed class Session
    {
        public CancellationTokenSource Cts { get; } = new();
        public TcpListener? Listener { get; set; }
        public TcpClient? Client { get; set; }
    }

    public async Task StartListeningAsync(string connectionId, int port)
    {
        // Any earlier session for this connection is removed without notifying the client, so each
        // connection holds at most one session.
        await DisconnectAsync(connectionId, notify: false);
        if (_systemTools.IsPortInUse(port))
        {
            await SendStateAsync(connectionId, TcpConnectionState.Error, $"Port {port} is already in use");
            return;
        }

        // The session is stored before the listener starts, so a Disconnect during the wait can
        // find it and cancel the accept.
        var session = _sessions[connectionId] = new Session();
        try
        {
            session.Listener = new TcpListener(IPAddress.Any, port);
            session.Listener.Start();
        }
        catch (Exception ex)
        {
            // The session is removed when binding fails, so no session without a listener is left
            // behind.
            _sessions.TryRemove(connectionId, out _);
            await SendStateAsync(connectionId, TcpConnectionState.Error, ex.Message);
            return;
        }

        await SendStateAsync(connectionId, TcpConnectionState.Listening, $"Listening on port {port}");
        // The accept runs in the background, so the hub call returns as soon as "Listening" has
        // been sent.
        _ = Task.Run(async () =>
        {
            try
            {
                session.Client = await session.Listener.AcceptTcpClientAsync(session.Cts.Token);
                // Only the first peer is accepted. Stopping the listener refuses any later peers.
                session.Listener.Stop();
                await SendStateAsync(connectionId, TcpConnectionState.Connected, $"Connected from {session.Client.Client.RemoteEndPoint}");
                await ReadLoopAsync(connectionId, session);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { await SendStateAsync(connectionId, TcpConnectionState.Error, ex.Message); }
        });
    }

    public async Task ConnectAsync(string connectionId, string host, int port)
    {
        await DisconnectAsync(connectionId, notify: false);
        // The client is created before connecting, so a Disconnect during the attempt can dispose
        // it.
        var session = _sessions[connectionId] = new Session { Client = new TcpClient() };
        await SendStateAsync(connectionId, TcpConnectionState.Connecting, $"Connecting to {host}:{port}");
        try
        {
            // The connect is abandoned when 10 seconds pass or the session is cancelled, and
            // either case lands in the catch below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session.Cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await session.Client.ConnectAsync(host, port, timeout.Token);
        }
        catch (Exception ex)
        {
            await DisconnectAsync(connectionId, notify: false);
            await SendStateAsync(connectionId, TcpConnectionState.Error, $"Connection to {host}:{port} failed: {ex.Message}");
            return;
        }

        await SendStateAsync(connectionId, TcpConnectionState.Connected, $"Connected to {host}:{port}");
        _ = Task.Run(() => ReadLoopAsync(connectionId, session));
    }

    public async Task SendAsync(string connectionId, string text)
    {
        // The pattern rejects a null Client, as in listen mode before a peer arrives, and a socket
        // that is no longer connected.
        if (!_sessions.TryGetValue(connectionId, out var session) || session.Client is not { Connected: true })
        {
            await _hub.Clients.Client(connectionId).SendAsync("Error", "Not connected");
            return;
        }

        var bytes = Encode(text);
        await session.Client.GetStream().WriteAsync(bytes, session.Cts.Token);
        // The written bytes are echoed back through Display, so "<STX>A" comes back as "<STX>A".
        await _hub.Clients.Client(connectionId).SendAsync("DataSent", Display(bytes, bytes.Length));
    }

    public async Task DisconnectAsync(string connectionId, bool notify = true)
    {
        if (_sessions.TryRemove(connectionId, out var session))
        {
            // Cancelling first lets the accept and read loops see IsCancellationRequested and exit
            // without reporting an error.
            session.Cts.Cancel();
            session.Listener?.Stop();
            session.Client?.Dispose();
        }
        if (notify)
            await SendStateAsync(connectionId, TcpConnectionState.Idle, "Disconnected");
    }

    private async Task ReadLoopAsync(string connectionId, Session session)
    {
        var buffer = new byte[4096];
        try
        {
            var stream = session.Client!.GetStream();
            int read;
            // A read that returns 0 means the peer has closed the connection, and control moves on
            // to the cleanup below.
            while ((read = await stream.ReadAsync(buffer, session.Cts.Token)) > 0)
                await _hub.Clients.Client(connectionId).SendAsync("DataReceived", Display(buffer, read));
        }
        catch (Exception) when (session.Cts.IsCancellationRequested)
        {
            // The cancellation came from DisconnectAsync, which has already removed and disposed
            // the session.
            return;
        }
        catch (Exception ex)
        {
            await _hub.Clients.Client(connectionId).SendAsync("Error", ex.Message);
        }

        // The pair overload removes the entry only if it is still this session, so a session that
        // has since replaced it is left alone.
        if (_sessions.TryRemove(new KeyValuePair<string, Session>(connectionId, session)))
        {
            session.Client?.Dispose();
            await SendStateAsync(connectionId, TcpConnectionState.Idle, "Connection closed by the peer");
        }
    }

    private Task SendStateAsync(string connectionId, TcpConnectionState state, string message)
        => _hub.Clients.Client(connectionId).SendAsync("StateChanged", state.ToString(), message);

    /// <summary>
    /// Bytes 0x02 0x41 0x0D become "&lt;STX&gt;A&lt;CR&gt;", and byte 127 becomes "&lt;DEL&gt;".
    /// </summary>
    private static string Display(byte[] bytes, int count)
    {
        var sb = new StringBuilder();
        foreach (var b in bytes.AsSpan(0, count))
            sb.Append(b < 32 ? $"<{ControlNames[b]}>" : b == 127 ? "<DEL>" : ((char)b).ToString());
        return sb.ToString();
    }

    private static byte[] Encode(string text)
        => Encoding.Latin1.GetBytes(ControlToken.Replace(text, m =>
        {
            // For "<CR>" the index is 13, which becomes char 13, and Latin1 writes it as the
            // single byte 0x0D.
            var index = Array.IndexOf(ControlNames, m.Groups[1].Value);
            return index >= 0 ? ((char)index).ToString() : m.Value;
        }));
}
