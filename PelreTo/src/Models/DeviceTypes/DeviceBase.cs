/*
 * Holds the state and lifecycle shared by every connection type. The constructor looks up the
 * analyzer's supported device, builds its evaluator by reflection and wires the evaluator's
 * outgoing messages to the subclass's SendMessageToDevice. Subclasses call ConnectDevice once
 * their link is up. DisconnectDevice tears the link down through their CloseConnection, then
 * raises events, monitor logs and evaluator callbacks in a fixed order. CreateDevice picks the
 * subclass from the analyzer's connection type string.
 */
using PelreTo.Evaluators;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Helpers.Logging;
using PelreTo.Models.AppEventArgs;
using PelreTo.Services;

namespace PelreTo.Models.DeviceTypes;

/// <summary>
/// Base device. Holds common device state (analyzer, evaluator), events, and logging helpers.
/// Subclasses implement Run(), CloseConnection(), and SendMessageToDevice().
/// </summary>
public abstract class DeviceBase
{
    public event EventHandler? OnLog;
    public event EventHandler? OnDeviceDisconnected;
    public event EventHandler? OnDeviceConnected;

    protected ConnectionStatus _status;
    public ConnectionStatus Status => _status;
    /// <summary>
    /// Re-entry guard for DisconnectDevice. It is true only while CloseConnection runs, so a
    /// disconnect triggered from inside the close returns at once.
    /// </summary>
    protected bool DeviceClosing = false;

    public Analyzer DeviceAnalyzer { get; set; }
    /// <summary>
    /// The constructor either assigns this or throws, so a constructed device starts with an
    /// evaluator.
    /// </summary>
    public Evaluator DeviceEvaluator { get; set; }

    public DeviceBase(Analyzer analyzer)
    {
        DeviceAnalyzer = analyzer;
        var deviceType = SupportedDevice.GetDeviceByID(DeviceAnalyzer.SupportedDeviceID);

        if (deviceType == null)
        {
            throw new Exception($"Device with ID {DeviceAnalyzer.SupportedDeviceID} not found");
        }

        var evaluatorType = SupportedDevice.ResolveEvaluatorType(deviceType.Class);
        if (evaluatorType is not null)
        {
            // The resolved evaluator type needs a constructor taking the Analyzer, and the same
            // analyzer object is passed in.
            var instance = Activator.CreateInstance(evaluatorType, analyzer);
            if (instance is not null)
            {
                DeviceEvaluator = (Evaluator)instance;
                DeviceEvaluator.OnMessage += SendMessageToDevice;
                DeviceEvaluator.OnLogMessage += DeviceEvaluator_OnLogMessage;
                // Status becomes NotConnected only on this success path, and that is the state
                // each subclass's Run requires before connecting.
                _status = ConnectionStatus.NotConnected;
            }
            else
            {
                throw new Exception("Create analyzer instance error");
            }
        }
        else
        {
            throw new Exception("Create analyzer instance error");
        }
    }

    protected void DeviceEvaluator_OnLogMessage(object sender, EventArgs e)
    {
        // Expects MonitorMessageEventArgs; any other EventArgs type throws on this cast.
        var message = (MonitorMessageEventArgs)e;
        MonitorService.PublishMessage(message.Message);
        OnLog?.Invoke(this, message);
    }

    public void SendLogMessage(string message)
    {
        MonitorService.LogInfo(DeviceAnalyzer.Name, message);

        var logEvent = new MonitorMessageEventArgs(message);
        OnLog?.Invoke(this, logEvent);
    }
    protected virtual void ConnectDevice()
    {
        _status = ConnectionStatus.Connected;

        // Notify listeners that device is connected
        var connectedEvent = new DeviceConnectedEventArgs
        {
            Device = this
        };
        OnDeviceConnected?.Invoke(this, connectedEvent);
        MonitorService.LogSession(DeviceAnalyzer.Name, "Device connected");

        // The evaluator is told last, after listeners and the session log have seen the
        // connection.
        DeviceEvaluator.OnDeviceConnected();
    }
    public virtual void DisconnectDevice()
    {
        if (DeviceClosing)
            return;
        DeviceClosing = true;
        // Captured before closing because the finally block resets the status. Only a device that
        // was Connected raises the disconnected event and session log.
        bool wasConnected = _status == ConnectionStatus.Connected;
        try
        {
            CloseConnection();
        }
        catch (Exception exception)
        {
            // A failing close is logged at ERROR and swallowed, so the status reset and
            // notifications below still run.
            WriteMessageToFile($"CloseConnection failed during disconnect: {exception}");
        }
        finally
        {
            DeviceClosing = false;
            _status = ConnectionStatus.NotConnected;
        }

        if (wasConnected)
        {
            var disconnectedEvent = new DeviceDisconnectedEventArgs
            {
                Device = this
            };
            OnDeviceDisconnected?.Invoke(this, disconnectedEvent);
            MonitorService.LogSession(DeviceAnalyzer.Name, "Device disconnected");
        }

        // Runs even when the device never connected, for example after a failed Run.
        DeviceEvaluator.OnDeviceDisconnected();
    }
    /// <summary>
    /// Raises the disconnected event alone, without changing status, logging or telling the
    /// evaluator.
    /// </summary>
    protected void FireDeviceDisconnected()
    {
        var disconnectedEvent = new DeviceDisconnectedEventArgs
        {
            Device = this
        };
        OnDeviceDisconnected?.Invoke(this, disconnectedEvent);
    }

    public abstract void Run();
    protected abstract void CloseConnection();
    protected abstract void SendMessageToDevice(object sender, EvaluatorMessageEventArgs e);
    protected virtual void WriteMessageToFile(string message)
    {
        // With no evaluator the log entry carries an empty session id.
        string sessionId = DeviceEvaluator?.SessionId ?? "";

        Logger.LogSystem(Enums.Logging.LogComponent.CONNECTION, message, sessionId, Enums.Logging.LogLevel.ERROR);
    }
    public static DeviceBase CreateDevice(Analyzer analyzer)
    {
        // Exact, case-sensitive match. Any other value, including null, yields a FileMonitor.
        if (analyzer.ConnectionType == "TCP/IP")
        {
            return new TCPDevice(analyzer);
        }
        else if (analyzer.ConnectionType == "Serial Port")
        {
            return new SerialDevice(analyzer);
        }
        else
        {
            // Default to FileMonitor for File Monitor and any unknown types
            return new FileMonitor(analyzer);
        }
    }
}
