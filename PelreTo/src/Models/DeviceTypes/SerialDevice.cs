/*
 * Connects an analyzer over a serial port. Run builds the port from the analyzer's text settings,
 * opens it and reports the connection. Incoming bytes are decoded and passed to the evaluator
 * together with their raw form, and evaluator messages are written back to the port as text. A
 * failure while starting disconnects the device instead of throwing.
 */
using System.IO.Ports;
using PelreTo.Helpers.Logging;
using PelreTo.Enums.Logging;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Models.DeviceTypes;

/// <summary>
/// Serial port device type for RS-232 communication
/// </summary>
public class SerialDevice : DeviceBase
{
    public SerialDevice(Analyzer analyzer) : base(analyzer)
    {

    }

    /// <summary>
    /// Starts as an unconfigured port so CloseConnection can run before any Run; each Run replaces
    /// it.
    /// </summary>
    protected SerialPort SerialPort = new();
    public override void Run()
    {
        if (_status != ConnectionStatus.NotConnected)
        {
            return;
        }

        SendLogMessage("Trying to connect serial device ...");

        try
        {
            // Parity and StopBits are parsed from enum text such as "None" or "One". A bad number
            // or name throws into the catch below.
            SerialPort = new SerialPort(DeviceAnalyzer.Port, int.Parse(DeviceAnalyzer.BaudRate), (Parity)Enum.Parse(typeof(Parity), DeviceAnalyzer.Parity), Int32.Parse(DeviceAnalyzer.DataBits), (StopBits)Enum.Parse(typeof(StopBits), DeviceAnalyzer.StopBits));
            // Uses the evaluator's encoding so received text decodes, and sent text encodes, the
            // way the evaluator expects.
            SerialPort.Encoding = DeviceEvaluator.MessageEncoding;
            SerialPort.DataReceived += SerialDataReceived;
            SerialPort.Open();
            // ConnectDevice runs only after Open succeeds, so a port that fails to open never
            // reports Connected.
            ConnectDevice();
            SendLogMessage("Connected to com port " + DeviceAnalyzer.Port);
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.SessionLifecycle,
                $"Serial port connected: {DeviceAnalyzer.Port} ({DeviceAnalyzer.BaudRate} baud)");
        }
        catch (Exception exception)
        {
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                $"Serial connection failed: {exception.Message}");
            // The device is not yet Connected, so this closes the port without raising the
            // disconnected event.
            DisconnectDevice();
        }
    }

    protected void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Each event hands over only what has arrived so far, so one message can span several
            // calls.
            int bytesToRead = SerialPort.BytesToRead;
            if (bytesToRead <= 0)
            {
                return;
            }

            byte[] buffer = new byte[bytesToRead];
            int bytesRead = SerialPort.Read(buffer, 0, bytesToRead);
            if (bytesRead <= 0)
            {
                return;
            }

            // Read may return fewer bytes than the count taken first; for example, 10 available
            // but 7 read gives buffer[..7].
            byte[] rawBytes = bytesRead == bytesToRead ? buffer : buffer[..bytesRead];
            string data = SerialPort.Encoding.GetString(rawBytes);
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataReceived,
                $"Serial received: {bytesRead} bytes");
            DeviceEvaluator.GetMessage(data, rawBytes);
        }
        catch (Exception exception)
        {
            // Receive errors are only logged; nothing is rethrown.
            VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.ErrorRecovery,
                $"Serial receive failed: {exception.Message}");
        }
    }

    protected void SerialDataSend(string message)
    {
        // Exceptions here, such as writing to a closed port, propagate to the evaluator that
        // raised OnMessage.
        SerialPort.Write(message);
        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.DataSending,
            $"Serial sent: {message.Length} bytes");
    }

    protected override void SendMessageToDevice(object sender, EvaluatorMessageEventArgs e)
    {
        string message = e.Message;
        SerialDataSend(message);
    }

    protected override void CloseConnection()
    {
        SerialPort.Close();
        VerboseLogger.Log(DeviceAnalyzer.Name, VerboseCategory.SessionLifecycle, "Serial port closed");
    }
}
