using System.Net;
using System.Net.Sockets;
using PelreTo.Helpers.Logging;
using PelreTo.Models.AppEventArgs;
using PelreTo.Enums.Logging;
using PelreTo.Models.Extensions;
using System.Runtime.InteropServices;
using PelreTo.Services;

namespace PelreTo.Models.DeviceTypes
{
    /// <summary>
    /// TCP transport for one analyzer: "Server" in TcpIPType means this side dials out to the
    /// instrument, anything else means this side listens and accepts one instrument connection.
    /// </summary>
    public class TCPDevice : DeviceBase
    {
        #region Variables (Private & Protected)

        private IPAddress IPAddr;
        private Socket TCPIPSocket;
        private Socket? Listener;
        private CancellationTokenSource? _heartbeatCts;
        private readonly SemaphoreSlim _socketLock = new(1, 1);
        private readonly object _runLock = new object(); // Synchronizes Run() so multiple callers can't double-assign connections
        private volatile bool _isProcessing; // Track if we're currently processing data
        private DateTime _lastVerboseLogTime = DateTime.MinValue; // Throttle verbose logging
        private int _verboseByteCount; // Accumulate bytes between verbose log flushes
        private int _keepAliveLevel; // 0 = normal probes, 1 = slower probes, 2 = much slower
        private DateTime _connectedSince = DateTime.MinValue; // When the device connected, for keepalive reset
        private DateTime _nextConnectAttemptAfter = DateTime.MinValue; // Backoff gate so we don't hammer a dead endpoint

        // Cap on how often we retry a connect that just failed. Index 0 is the wait after the first consecutive
        // failure (5s), and each subsequent failure walks down this array; the final entry is a ceiling so a
        // permanently-dead endpoint only gets a handful of attempts per minute instead of many per second.
        private static readonly int[] ConnectBackoffSeconds = { 5, 10, 20, 30, 60 };
        private int _connectFailureStreak;

        // Park state: after enough time continuously unreachable, the device stops doing full connect
        // attempts (which flood the UI log) and drops to a slow silent probe until the device responds.
        private DateTime _firstConsecutiveFailureAt = DateTime.MinValue;
        private const int ParkAfterFailureMinutes = 30;
        private const int ParkProbeIntervalMinutes = 15;
        private volatile bool _isParked;
        private volatile bool _parkProbeRunning;
        private int _parkProbeGeneration;           // Incremented on each new park session to prevent stale loops chaining
        private DateTime _parkedSince = DateTime.MinValue; // When park mode started, for the restored-notification duration
        private CancellationTokenSource? _parkProbeCts; // Cancellable so a problem fix can retry without waiting out the interval

        // Test-only: exposes internal state so the parked lifecycle can be verified without a live TCP stack.
        internal bool IsParked => _isParked;
        /// <summary>
        /// Sets the first-failure time and streak directly so a test can reach the park threshold
        /// without waiting thirty real minutes.
        /// </summary>
        internal void TestSeedFailureStreak(DateTime startedAt, int streakCount)
        {
            _firstConsecutiveFailureAt = startedAt;
            _connectFailureStreak = streakCount;
        }

        /// <summary>
        /// Records one failed connect, arms the backoff gate for the next Run() and parks the
        /// device once failures have lasted ParkAfterFailureMinutes.
        /// </summary>
        internal void RegisterConnectFailure()
        {
            // Only the first failure of a streak stamps the start time; ResetConnectBackoff sets
            // it back to MinValue on success.
            if (_firstConsecutiveFailureAt == DateTime.MinValue)
                _firstConsecutiveFailureAt = DateTime.Now;
            _connectFailureStreak++;
            // The streak is at least 1 here, so the index runs 0..4 and clamps to the last entry:
            // streak 1 waits 5s, streak 3 waits 20s, streak 9 still waits 60s.
            int waitSeconds = ConnectBackoffSeconds[Math.Min(_connectFailureStreak, ConnectBackoffSeconds.Length) - 1];
            _nextConnectAttemptAfter = DateTime.Now.AddSeconds(waitSeconds);
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                $"Connect failure streak {_connectFailureStreak}; next attempt in {waitSeconds}s");
            // Measured from the first failure, not the streak count, so a device failing every 60s
            // parks after about 30 minutes regardless of attempt count.
            if ((DateTime.Now - _firstConsecutiveFailureAt).TotalMinutes >= ParkAfterFailureMinutes)
                EnterParkedMode();
        }

        /// <summary>
        /// Switches to the slow probe; calling it again while parked only restores the status and
        /// makes sure a probe loop exists.
        /// </summary>
        private void EnterParkedMode()
        {
            if (_isParked)
            {
                // Already parked: restore the park status and make sure the probe loop is running.
                _status = ConnectionStatus.Parked;
                StartParkProbeLoop();
                return;
            }

            // The message and the system log entry are written only on the first transition, so
            // repeated failures while parked do not flood the log.
            _isParked = true;
            _parkedSince = DateTime.Now;
            _status = ConnectionStatus.Parked;
            string msg = $"Device '{DeviceAnalyzer.Name}' has been unreachable for over {ParkAfterFailureMinutes} minutes " +
                         $"({_connectFailureStreak} attempts). Entering slow reconnect mode: a silent probe runs every {ParkProbeIntervalMinutes} minutes until the device responds. " +
                         $"Verify the device is powered on and reachable at {DeviceAnalyzer.IPAddress}:{DeviceAnalyzer.Port}.";
            SendLogMessage(msg);
            PelreTo.Helpers.Logging.Logger.LogSystem(LogComponent.CONNECTION, msg, "", LogLevel.WARN, "");
            StartParkProbeLoop();
        }

        private void StartParkProbeLoop()
        {
            // At most one probe loop runs at a time; the flag is cleared only by the loop of the
            // current generation.
            if (_parkProbeRunning) return;
            _parkProbeRunning = true;

            // Each loop instance gets a unique generation number, so a loop that finishes after a newer one
            // has started does not reset the running flag or chain another loop.
            int generation = ++_parkProbeGeneration;

            // A fresh token source per loop; CancelParkProbe cancels whichever one is current.
            _parkProbeCts = new CancellationTokenSource();
            var ct = _parkProbeCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    while (!ct.IsCancellationRequested && _status == ConnectionStatus.Parked)
                    {
                        // Cancellation during the wait throws OperationCanceledException, which
                        // ends the loop quietly.
                        await Task.Delay(TimeSpan.FromMinutes(ParkProbeIntervalMinutes), ct);
                        if (ct.IsCancellationRequested || _status != ConnectionStatus.Parked)
                            break;

                        // Clearing the gate makes the probe's Run() connect at once instead of
                        // sleeping out the leftover backoff.
                        _nextConnectAttemptAfter = DateTime.MinValue;
                        // Run() only proceeds from NotConnected, Error or Parked; a failed probe
                        // re-enters RegisterConnectFailure, which keeps the status Parked.
                        Run();
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery, $"Park probe error: {ex.Message}");
                }
                finally
                {
                    // Only reset the flag if this instance is still the current generation.
                    if (generation == _parkProbeGeneration)
                    {
                        // Cleared before the restart check so the recursive StartParkProbeLoop
                        // call is not rejected by its own guard.
                        _parkProbeRunning = false;
                        // If we're still parked after the loop exits, restart the probe
                        // so the device resumes slow reconnect instead of silently stopping.
                        if (_status == ConnectionStatus.Parked)
                            StartParkProbeLoop();
                    }
                }
            });
        }

        private void CancelParkProbe()
        {
            try { _parkProbeCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Called after a successful connect; also ends park mode, reports how long the device was
        /// parked and stops the probe loop.
        /// </summary>
        private void ResetConnectBackoff()
        {
            _connectFailureStreak = 0;
            _nextConnectAttemptAfter = DateTime.MinValue;
            if (_isParked)
            {
                _isParked = false;
                // Computed before _parkedSince is reset below, otherwise the duration would be
                // measured from MinValue.
                var parkedFor = DateTime.Now - _parkedSince;
                var parkedMsg = $"Device '{DeviceAnalyzer.Name}' connection restored after being parked for {(int)parkedFor.TotalMinutes} minutes.";
                SendLogMessage("Device reachable again after sustained outage; connection restored.");
                PelreTo.Helpers.Logging.Logger.LogSystem(
                    PelreTo.Enums.Logging.LogComponent.CONNECTION,
                    parkedMsg, "", PelreTo.Enums.Logging.LogLevel.INFO, "");
                CancelParkProbe();
            }
            _firstConsecutiveFailureAt = DateTime.MinValue;
            _parkedSince = DateTime.MinValue;
        }

        /// <summary>
        /// Zero when no gate is set; can be negative once the gate time has passed, which Run()
        /// treats as no wait.
        /// </summary>
        internal TimeSpan ConnectBackoffRemaining
        {
            get
            {
                if (_nextConnectAttemptAfter == DateTime.MinValue) return TimeSpan.Zero;
                return _nextConnectAttemptAfter - DateTime.Now;
            }
        }

        // Called after the user fixes the root problem (simulator restart, IP correction) to retry
        // immediately instead of waiting out the current backoff window.
        public void RequestImmediateRetry()
        {
            // Stops a pending park probe so it cannot run a second Run() alongside this one.
            CancelParkProbe();
            _nextConnectAttemptAfter = DateTime.MinValue;
            // Runs off the caller's thread because Run() can block in Sleep, Connect or Accept.
            Task.Run(() => Run());
        }

        /// <summary>
        /// Cancels without disposing or clearing, so CloseConnection can dispose the source later
        /// in its finally block.
        /// </summary>
        private void CancelHeartbeatSafely()
        {
            var cts = _heartbeatCts;
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Detaches the field before cancelling so a later reader never sees a source that is being
        /// disposed.
        /// </summary>
        private void CancelAndDisposeHeartbeat()
        {
            var cts = _heartbeatCts;
            _heartbeatCts = null;
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { }
            try { cts?.Dispose(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Higher levels stretch the keepalive time and interval (level 2: 5000/3000 versus
        /// 2000/1000 at level 0); values are passed to the SetKeepAlive extension as given.
        /// </summary>
        private void ApplyKeepAlive()
        {
            (uint keepAlive, uint keepAliveInterval) = _keepAliveLevel switch
            {
                1 => (3000u, 2000u),
                2 => (5000u, 3000u),
                _ => (2000u, 1000u) // Level 0: default
            };

            // Null-safe because the level can change before any socket exists; the new values only
            // reach a socket created later or the current one.
            TCPIPSocket?.SetKeepAlive(keepAlive, keepAliveInterval);
        }

        #endregion

        #region Constructor

        public TCPDevice(PelreTo.DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connects or listens once per call; blocks the calling thread during backoff, Connect
        /// and, in listen mode, Accept until an instrument calls in.
        /// </summary>
        public override void Run()
        {
            // Guard is evaluated+claimed atomically so concurrent Run() calls (auto-connect, UI click, retry loop)
            // can't both win and overwrite TCPIPSocket/Listener/TCPIPHeartbeatAsync for the same device.
            lock (_runLock)
            {
                // Any other status, including Connecting, Listening and Connected, means another
                // call already owns the socket, so this call does nothing.
                if (_status != ConnectionStatus.NotConnected && _status != ConnectionStatus.Error && _status != ConnectionStatus.Parked)
                    return;
                _status = ConnectionStatus.Connecting;
            }

            var backoff = ConnectBackoffRemaining;
            // Sleeps after leaving the lock, so the status stays Connecting for the whole wait and
            // other callers return immediately.
            if (backoff > TimeSpan.Zero)
                Thread.Sleep(backoff);

            SendLogMessage("Trying to connect to TCP/IP device ...");
            try
            {
                _status = ConnectionStatus.Connecting;
                if (DeviceAnalyzer.TcpIPType == "Server")
                {
                    if (!int.TryParse(DeviceAnalyzer.Port, out int port))
                    {
                        var portError = $"Invalid port '{DeviceAnalyzer.Port}' for device '{DeviceAnalyzer.Name}'. Please configure a valid numeric port in settings.";
                        SendLogMessage(portError);
                        WriteMessageToFile(portError);
                        FireDeviceDisconnected();
                        DisconnectDevice();
                        _status = ConnectionStatus.Error;
                        return;
                    }

                    // Parse throws FormatException on a malformed address, which lands in the
                    // general catch and counts as a connect failure.
                    IPAddr = IPAddress.Parse(DeviceAnalyzer.IPAddress.Trim());

                    IPEndPoint ipEndPoint = new IPEndPoint(IPAddr, port);
                    TCPIPSocket = new Socket(IPAddr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    // Keepalive is applied before Connect so it covers the connection from the
                    // first packet.
                    ApplyKeepAlive();
                    TCPIPSocket.Connect(ipEndPoint);

                    var state = new StateObject { workSocket = TCPIPSocket };
                    ConnectDevice();
                    _connectedSince = DateTime.Now;
                    // Backoff and park state are cleared only after the socket is connected and
                    // receiving.
                    ResetConnectBackoff();
                    VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived, $"TCPIPDataReceived: Setup complete, ConnectDevice called, _status={_status}");
                    SendLogMessage(string.Format("Connected to server device {0}", this.DeviceAnalyzer.IPAddress));

                    // Clear the pending buffer when a complete message finishes mid-batch so the next batch start
                    // doesn't prepend stale leftover bytes.
                    DeviceEvaluator.OnMessageComplete += (sender, e) =>
                    {
                        if (sender == DeviceEvaluator) state.sb.Clear();
                    };
                    // Receive starts once ConnectDevice has reset the evaluator and the handler above is
                    // in place; bytes sent right after the handshake wait in the socket meanwhile.
                    TCPIPSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(TCPIPDataReceived), state);

                    CancelAndDisposeHeartbeat();
                    _heartbeatCts = new CancellationTokenSource();
                    // Any previous heartbeat is cancelled first so only one loop watches this
                    // socket.
                    _ = TCPIPHeartbeatAsync(_heartbeatCts.Token);
                }
                else
                {
                    if (!int.TryParse(DeviceAnalyzer.Port, out int port))
                    {
                        var portError = $"Invalid port '{DeviceAnalyzer.Port}' for device '{DeviceAnalyzer.Name}'. Please configure a valid numeric port in settings.";
                        SendLogMessage(portError);
                        WriteMessageToFile(portError);
                        FireDeviceDisconnected();
                        DisconnectDevice();
                        _status = ConnectionStatus.Error;
                        return;
                    }

                    Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    Listener.Bind(new IPEndPoint(IPAddress.Any, port));
                    // Backlog of 1: only one instrument connection is expected per device.
                    Listener.Listen(1);
                    _status = ConnectionStatus.Listening;
                    // Signals disconnected while waiting, because the status is Listening rather
                    // than Connected until Accept returns.
                    FireDeviceDisconnected();
                    SendLogMessage("Server ready to accept connections on port: " + this.DeviceAnalyzer.Port);

                    var localPort = port; // Capture for lambda
                    // Runs in the background so the firewall check cannot delay the blocking
                    // Accept below.
                    _ = Task.Run(() => CheckFirewallRuleAfterListen(localPort));

                    // Blocks until the instrument connects; closing Listener from another thread
                    // is what ends the wait early.
                    TCPIPSocket = Listener.Accept();
                    ApplyKeepAlive();
                    var state = new StateObject { workSocket = TCPIPSocket };

                    SendLogMessage($"Client device {((IPEndPoint)TCPIPSocket.RemoteEndPoint).Address} Connected ...");
                    ConnectDevice();
                    _connectedSince = DateTime.Now;
                    ResetConnectBackoff();

                    // Clear the pending buffer when a complete message finishes mid-batch so the next batch start
                    // doesn't prepend stale leftover bytes.
                    DeviceEvaluator.OnMessageComplete += (sender, e) =>
                    {
                        if (sender == DeviceEvaluator) state.sb.Clear();
                    };
                    VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived, $"TCPIPDataReceived: Listener setup complete, calling BeginReceive");
                    TCPIPSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(TCPIPDataReceived), state);

                    CancelAndDisposeHeartbeat();
                    _heartbeatCts = new CancellationTokenSource();
                    _ = TCPIPHeartbeatAsync(_heartbeatCts.Token);
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressNotAvailable)
            {
                _status = ConnectionStatus.Error;
                var message = $"Failed to bind to IP address {DeviceAnalyzer.IPAddress}:{DeviceAnalyzer.Port}. " +
                              $"The IP address is not valid or not available on this machine. " +
                              $"Please verify the device IP address in settings.";
                SendLogMessage(message);
                WriteMessageToFile($"{message}\n\nFull exception:\n{ex}");
                FireDeviceDisconnected();
                DisconnectDevice();
                _status = ConnectionStatus.Error;
                RegisterConnectFailure();
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                // A bound Listener means this device already holds the port, so the bind clash
                // is not treated as a failure.
                if (Listener != null && Listener.IsBound)
                {
                    // Benign race: a Server-mode thread is already bound and listening on this port (either in this
                    // call or a prior one), so this second bind attempt hit WSAEADDRINUSE against our own socket.
                    // The listener is healthy; don't report it as an error or demand the user change the port.
                    if (_status == ConnectionStatus.Connecting)
                        _status = ConnectionStatus.Listening;
                    SendLogMessage("Port " + DeviceAnalyzer.Port + " is already bound by this device's active listener - ignoring duplicate connect attempt.");
                    return;
                }

                var message = "Failed to bind to port " + DeviceAnalyzer.Port + ": the port is already in use by another process. Please verify the device port in settings.";
                SendLogMessage(message);
                WriteMessageToFile($"{message}\n\nFull exception:\n{ex}");
                FireDeviceDisconnected();
                DisconnectDevice();
                _status = ConnectionStatus.Error;
                RegisterConnectFailure();
            }
            catch (Exception ex)
            {
                // Any other exception is logged only to file and counted as a failure, with no
                // user-facing message.
                WriteMessageToFile(ex.ToString());
                DisconnectDevice();
                _status = ConnectionStatus.Error;
                RegisterConnectFailure();
            }
        }

        /// <summary>
        /// Every disconnect raises the keepalive level by one, capped at 2; a stable connection
        /// resets it in the heartbeat.
        /// </summary>
        public override void DisconnectDevice()
        {
            CancelParkProbe(); // Manual disconnect or park-probe transition: don't leave a stale timer running
            _keepAliveLevel = Math.Min(_keepAliveLevel + 1, 2); // Escalate on disconnect
            base.DisconnectDevice();
        }

        #endregion

        #region Firewall

        // Test hook: replaces the firewall-rule check.
        internal Func<int, bool>? FirewallRuleExistsOverride;

        private bool _firewallRuleMissingWarned; // Only warn once per device session; drift doesn't need repeated alerts

        /// <summary>
        /// Runs once per listen; without an override it checks only on Windows or Linux with the
        /// firewall on, and any exception is swallowed.
        /// </summary>
        private void CheckFirewallRuleAfterListen(int port)
        {
            try
            {
                bool ruleExists;
                if (FirewallRuleExistsOverride != null)
                {
                    ruleExists = FirewallRuleExistsOverride(port);
                }
                else
                {
                    if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
                        return;
                    if (!FirewallService.IsFirewallEnabled())
                        return; // Firewall off = nothing to drift

                    ruleExists = FirewallService.RuleExists(FirewallService.GetAnalyzerRuleName(DeviceAnalyzer.Name, port));
                }

                if (!ruleExists)
                {
                    // Warns once until a later check finds the rule again.
                    if (_firewallRuleMissingWarned) return;
                    _firewallRuleMissingWarned = true;

                    string ruleName = FirewallService.GetAnalyzerRuleName(DeviceAnalyzer.Name, port);
                    SendLogMessage($"WARNING: firewall is active but the inbound allow rule for TCP port {port} is missing " +
                                  $"(device '{DeviceAnalyzer.Name}', expected rule '{ruleName}'). Connections from the instrument over the network may be blocked. " +
                                  $"Fix: add the rule via System Diagnostics > Firewall Rules, or run 'pelreto-cli firewall add-rule --port {port}', then reconnect the device.");
                }
                else
                {
                    _firewallRuleMissingWarned = false; // Rule restored, allow a future drift warning again
                }
            }
            catch
            {
                // Best-effort logging only; never let this affect connection flow
            }
        }

        #endregion

        #region Asynchronous TCPIP Receive / Send

        /// <summary>
        /// Receive callback: hands each chunk to the evaluator, then re-arms itself while the
        /// socket stays connected.
        /// </summary>
        protected void TCPIPDataReceived(IAsyncResult ar)
        {
            try
            {
                var state = (StateObject)ar.AsyncState!;
                var read = state.workSocket.EndReceive(ar);

                if (read > 0)
                {
                    // Mark that we're processing data - prevents heartbeat false disconnect
                    _isProcessing = true;

                    // Get data as bytes for device's encoding
                    byte[] dataAsBytes = state.buffer[..read];

                    // Also get message string for accumulation
                    string receivedChunk = DeviceEvaluator.MessageEncoding.GetString(state.buffer, 0, read);
                    // Always appended; for evaluators that don't accumulate, the builder is
                    // cleared again after GetMessage, so it holds one chunk at most.
                    state.sb.Append(receivedChunk);

                    string messageContentString = DeviceEvaluator.RequiresMessageAccumulation
                        ? state.sb.ToString()
                        : receivedChunk;

                    // Verbose logging with throttling (1 second)
                    _verboseByteCount += read;
                    var now = DateTime.Now;
                    // Byte counts add up between flushes, so one line reports everything since the
                    // last one, at most about once a second.
                    if ((now - _lastVerboseLogTime).TotalMilliseconds >= 1000)
                    {
                        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived, $"TCPIPDataReceived: {_verboseByteCount} bytes received in last second, current messageLength={messageContentString.Length}, RequiresAccumulation={DeviceEvaluator.RequiresMessageAccumulation}");
                        _verboseByteCount = 0;
                        _lastVerboseLogTime = now;
                    }

                    // Pass both bytes and string to GetMessage
                    DeviceEvaluator.GetMessage(messageContentString, receivedChunk, dataAsBytes);

                    if (!DeviceEvaluator.RequiresMessageAccumulation)
                    {
                        state.sb.Clear();
                    }

                    // If the socket is gone or disconnected, receiving stops here and the
                    // heartbeat or a later Run() must notice the drop.
                    if (TCPIPSocket != null && (TCPIPSocket?.Connected ?? false))
                    {
                        TCPIPSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(TCPIPDataReceived), state);
                    }
                }
                else
                {
                    // Zero bytes means the peer closed; receive is not re-armed and
                    // DisconnectDevice is left to the heartbeat.
                    VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived, "TCPIPDataReceived: bytesRead=0, connection may be closed");
                }
            }
            catch (ObjectDisposedException)
            {
                // Socket was disposed as part of a normal disconnect; not an error.
            }
            catch (Exception ex)
            {
                WriteMessageToFile(ex.ToString());
                DisconnectDevice();
            }
            finally
            {
                // Cleared on every path so CloseConnection and the heartbeat don't wait out their
                // full timeout.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Shares the lock with close and the heartbeat check so a send never hits a socket being
        /// disposed; when not connected the message is dropped without notice.
        /// </summary>
        protected void TCPIPDataSend(string message)
        {
            _socketLock.Wait();
            try
            {
                if (TCPIPSocket != null && TCPIPSocket.Connected)
                {
                    byte[] byteData = DeviceEvaluator.MessageEncoding.GetBytes(message);
                    TCPIPSocket.Send(byteData);
                }
            }
            finally
            {
                _socketLock.Release();
            }
        }

        protected override void SendMessageToDevice(object? sender, EvaluatorMessageEventArgs e)
        {
            string dataMessage = e.Message;
            TCPIPDataSend(dataMessage);
        }

        /// <summary>
        /// Order matters: stop the heartbeat, let an in-flight receive finish for up to 5s, then
        /// close under the socket lock.
        /// </summary>
        protected override void CloseConnection()
        {
            CancelHeartbeatSafely();

            // Give the async receive callback a chance to finish before tearing the socket down
            var start = DateTime.Now;
            while (_isProcessing && (DateTime.Now - start).TotalSeconds < 5)
            {
                Thread.Sleep(100);
            }

            _socketLock.Wait();
            try
            {
                if (DeviceAnalyzer.TcpIPType == "Server")
                {
                    try
                    {
                        if (TCPIPSocket != null && TCPIPSocket.Connected)
                        {
                            TCPIPSocket.Shutdown(SocketShutdown.Both);
                        }
                    }
                    catch (SocketException)
                    {
                        // Socket already disconnected - this is normal during cleanup
                    }
                    catch (Exception ex)
                    {
                        this.SendLogMessage("Can't close connection to server, tying again....");
                        WriteMessageToFile(ex.ToString());
                    }
                    finally
                    {
                        if (TCPIPSocket != null)
                        {
                            TCPIPSocket.Close();
                            TCPIPSocket.Dispose();
                            TCPIPSocket = null;
                        }
                    }
                }
                else
                {
                    try
                    {
                        if (TCPIPSocket != null && TCPIPSocket.Connected)
                        {
                            TCPIPSocket.Shutdown(SocketShutdown.Both);
                        }
                    }
                    catch (SocketException)
                    {
                        // Socket already disconnected - this is normal during cleanup
                    }
                    catch (Exception ex)
                    {
                        this.SendLogMessage("Can't close connection to local port, trying again....");
                        WriteMessageToFile(ex.ToString());
                    }
                    finally
                    {
                        // In listen mode the listener is closed too, so a later Run() can bind the
                        // port again.
                        if (Listener != null)
                        {
                            Listener.Close();
                            Listener.Dispose();
                            Listener = null;
                        }

                        if (TCPIPSocket != null)
                        {
                            TCPIPSocket.Close();
                            TCPIPSocket.Dispose();
                            TCPIPSocket = null;
                        }
                    }
                }
            }
            finally
            {
                _socketLock.Release();
                // Dispose the heartbeat token source; it was already cancelled above.
                var cts = _heartbeatCts;
                _heartbeatCts = null;
                try { cts?.Dispose(); }
                catch (ObjectDisposedException) { }
            }
        }

        #endregion

        #region Async Helpers

        /// <summary>
        /// Polls every 3s while Connected; ends the connection when the socket reports dead and
        /// lowers keepalive after a stable minute.
        /// </summary>
        private async Task TCPIPHeartbeatAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && _status == ConnectionStatus.Connected)
                {
                    bool isConnected = false;
                    // Takes the same lock as send and close so the check never runs against a
                    // socket being torn down.
                    await _socketLock.WaitAsync(ct);
                    try
                    {
                        isConnected = TCPIPSocket?.IsConnected() ?? false;
                    }
                    finally
                    {
                        _socketLock.Release();
                    }

                    if (!isConnected)
                    {
                        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.SessionLifecycle, $"Heartbeat: Connection detected as dead, TCPIPSocket={TCPIPSocket != null}, _status={_status}");
                        // Wait for any in-flight message processing to complete before cleanup
                        var waitStart = DateTime.Now;
                        // Waits up to 10s for an in-flight receive so its message is not cut off
                        // during cleanup.
                        while (_isProcessing && (DateTime.Now - waitStart).TotalSeconds < 10)
                        {
                            await Task.Delay(100, ct);
                        }
                        // Another path may already have disconnected during the wait; leaving
                        // avoids a second DisconnectDevice.
                        if (_status != ConnectionStatus.Connected)
                            break;
                        SendLogMessage("Heartbeat: Connection disconnected...");
                        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.SessionLifecycle, "Heartbeat: Calling DisconnectDevice due to dead connection");
                        DisconnectDevice();
                        return;
                    }
                    // Measured from the connect time, so a connection older than 60s resets the
                    // level on the first poll.
                    if (isConnected && _keepAliveLevel > 0)
                    {
                        // Connection stable for 60s at current level - reset to normal
                        if ((DateTime.Now - _connectedSince).TotalSeconds > 60)
                        {
                            _keepAliveLevel = 0;
                            ApplyKeepAlive();
                        }
                    }
                    await Task.Delay(3000, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation, exit silently
            }
            catch (ObjectDisposedException)
            {
                // Socket was disposed, exit silently
            }
            catch (Exception ex)
            {
                WriteMessageToFile($"Heartbeat error: {ex}");
            }
        }

        #endregion
    }
}
